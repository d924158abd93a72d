// Stand-in for the game's players and physics objects: PlayerAvatar with PlayerHealth, PlayerTumble
// (while tumbling the avatar follows the tumble body), PhysGrabber, PhysGrabObject (override timers,
// the players holding it with their beam, midPoint), ValuableDirector and ValuableObject. Spawn()
// helpers are the host's way to put players and valuables in the level.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Spawn makes an avatar on the Player layer with health, a grabber and a kinematic tumble body
/// holding its own grab object, or a valuable of given mass listed by the valuable director. Each
/// physics frame the avatar follows the tumble body while tumbling, the body follows the avatar
/// otherwise, and tumbling stops after the override time once the body is nearly still. When a grab
/// object's override deadline passes, its mass is restored and damping and gravity fall back to
/// fixed values.
/// </summary>
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName;
    public bool isDisabled, deadSet, isLocal;
    public PlayerTumble tumble;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PhotonView photonView;
    public float fallDamageResetUntil;

    public void FallDamageResetSet(float time) => fallDamageResetUntil = Time.time + time;

    /// <summary>A player standing at feet, with a tumble body and a grab beam.</summary>
    public static PlayerAvatar Spawn(string name, Vector3 feet, bool local)
    {
        var go = new GameObject("Player " + name) { layer = LayerMask.NameToLayer("Player") };
        go.transform.position = feet;
        var col = go.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, 0.9f, 0f);
        col.size = new Vector3(0.6f, 1.8f, 0.6f);
        var p = go.AddComponent<PlayerAvatar>();
        p.playerName = name;
        p.isLocal = local;
        p.photonView = go.AddComponent<PhotonView>();
        p.playerHealth = go.AddComponent<PlayerHealth>();
        p.playerHealth.playerAvatar = p;
        p.physGrabber = go.AddComponent<PhysGrabber>();
        if (local) instance = p;

        var t = new GameObject(name + " Tumble") { layer = go.layer };
        t.transform.position = feet + Vector3.up * 0.9f;
        t.AddComponent<BoxCollider>().size = col.size;
        var rb = t.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        p.tumble = t.AddComponent<PlayerTumble>();
        p.tumble.playerAvatar = p;
        p.tumble.rb = rb;
        p.tumble.physGrabObject = t.AddComponent<PhysGrabObject>();
        p.tumble.physGrabObject.rb = rb;
        p.tumble.physGrabObject.photonView = t.AddComponent<PhotonView>();
        return p;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public PlayerAvatar playerAvatar;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        health = Mathf.Max(0, health - damage);
        if (health == 0) playerAvatar.deadSet = true;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public bool isTumbling;
    float overrideUntil, enemyHurtOffUntil;

    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        if (isTumbling == this.isTumbling) return;
        this.isTumbling = isTumbling;
        rb.isKinematic = !isTumbling;
        rb.linearVelocity = Vector3.zero;
    }
    public void TumbleOverrideTime(float time) => overrideUntil = Time.time + time;
    public void OverrideEnemyHurt(float time) => enemyHurtOffUntil = Time.time + time;

    void FixedUpdate()
    {
        var up = Vector3.up * 0.9f;
        if (isTumbling && Time.time > overrideUntil && rb.linearVelocity.magnitude < 0.05f) TumbleRequest(false, false);
        if (isTumbling) playerAvatar.transform.position = transform.position - up;
        else transform.position = playerAvatar.transform.position + up;
    }
}

public class PhysGrabber : MonoBehaviour
{
    float specialOffUntil = -1f;
    public bool SpecialGrabPowersDisabled => Time.time < specialOffUntil;
    public void OverrideDisableSpecialGrabPowers(float time) => specialOffUntil = Time.time + time;
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public Vector3 midPoint;
    /// <summary>The players holding it with their beam.</summary>
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PhotonView photonView;
    float mass = -1f, drag, angularDrag, massUntil, dragUntil, angularUntil, zeroGravityUntil;

    public void OverrideMass(float value, float time) { if (mass < 0f) mass = rb.mass; rb.mass = value; massUntil = Time.time + time; }
    public void OverrideDrag(float value, float time) { drag = value; dragUntil = Time.time + time; }
    public void OverrideAngularDrag(float value, float time) { angularDrag = value; angularUntil = Time.time + time; }
    public void OverrideZeroGravity(float time) => zeroGravityUntil = Time.time + time;

    void Update() => midPoint = rb ? rb.position : transform.position;

    void FixedUpdate()
    {
        if (!rb) return;
        float now = Time.time;
        if (mass >= 0f && now > massUntil) { rb.mass = mass; mass = -1f; }
        rb.linearDamping = now < dragUntil ? drag : 0f;
        rb.angularDamping = now < angularUntil ? angularDrag : 0.05f;
        rb.useGravity = now >= zeroGravityUntil;
    }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();
    void Awake() => instance = this;
}

public class ValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    /// <summary>A valuable of this mass lying at position, listed by the valuable director.</summary>
    public static ValuableObject Spawn(string name, Vector3 position, float mass)
    {
        var go = new GameObject("Valuable " + name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = mass;
        var v = go.AddComponent<ValuableObject>();
        v.physGrabObject = go.AddComponent<PhysGrabObject>();
        v.physGrabObject.rb = rb;
        v.physGrabObject.midPoint = position;
        v.physGrabObject.photonView = go.AddComponent<PhotonView>();
        ValuableDirector.instance.valuableList.Add(v);
        return v;
    }
}
