// Stand-in for the game's enemy classes: EnemyParent (Spawn, Despawn), Enemy (stun timer, teleport),
// EnemyHealth (Hurt -> onHurt, death at 0 -> onDeath), EnemyRigidbody (follows its follow target),
// EnemyNavMeshAgent, EnemyStateSpawn, the enemy setups and the animation classes the mod borrows sounds
// from or removes.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

/// <summary>
/// Models enemies as a parent that toggles its Enable child and fires the spawn event, a controller
/// stunned until a Time.time deadline whose teleport moves the agent or transform and then snaps
/// the body, health that counts down from its set value from the first hit and raises hurt, then
/// death at zero, a body easing toward its follow target that snaps past the warp distance, and an
/// agent wrapper whose stop and speed overrides expire in Update. Setups and presets are plain
/// data.
/// </summary>
public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public string enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin, SpawnedTimeMax, DespawnedTimeMin, DespawnedTimeMax;
    public bool Spawned;
    public Enemy Enemy => GetComponentInChildren<Enemy>(true);

    public void Spawn()
    {
        Spawned = true;
        transform.Find("Enable").gameObject.SetActive(true);
        GetComponentInChildren<EnemyStateSpawn>(true)?.OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        transform.Find("Enable").gameObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public Transform CenterTransform;
    float stunnedUntil = -1f;
    public EnemyNavMeshAgent NavMeshAgent => GetComponent<EnemyNavMeshAgent>();
    public EnemyParent EnemyParent => GetComponentInParent<EnemyParent>(true);
    public EnemyHealth Health => GetComponent<EnemyHealth>();

    /// <summary>The game's stun (a weapon, an explosion): stunned for this long.</summary>
    public void Stun(float time) => stunnedUntil = Time.time + time;
    public bool IsStunned() => Time.time < stunnedUntil;

    public void EnemyTeleported(Vector3 position)
    {
        var agent = NavMeshAgent ? NavMeshAgent.Agent : null;
        if (agent) agent.Warp(position);
        else transform.position = position;
        var body = EnemyParent ? EnemyParent.GetComponentInChildren<EnemyRigidbody>(true) : null;
        if (body) body.Teleport();
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    int current = -1;
    public bool objectHurtStun = true, spawnValuable, dead;
    public Transform meshParent;
    public UnityEvent onHurt = new UnityEvent(), onDeath = new UnityEvent();

    /// <summary>A player's weapon hits it.</summary>
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead) return;
        if (current < 0) current = health;
        current -= damage;
        dead = current <= 0;
        onHurt.Invoke();
        if (dead) onDeath.Invoke();
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyRigidbody : MonoBehaviour
{
    public Transform followTarget;
    public bool gravity = true;
    public float positionSpeedIdle = 2f, positionSpeedChase = 4f, distanceWarpIdle = 3f, distanceWarpChase = 3f,
        rotationSpeedIdle = 2f, rotationSpeedChase = 4f;

    public void Teleport()
    {
        if (followTarget) transform.SetPositionAndRotation(followTarget.position, followTarget.rotation);
    }

    void FixedUpdate()
    {
        if (!followTarget) return;
        var rb = GetComponent<Rigidbody>();
        if (rb) rb.useGravity = gravity;
        float dt = Time.fixedDeltaTime;
        if (Vector3.Distance(transform.position, followTarget.position) > distanceWarpIdle) Teleport();
        transform.position = Vector3.Lerp(transform.position, followTarget.position, 1f - Mathf.Exp(-positionSpeedIdle * dt));
        transform.rotation = Quaternion.Slerp(transform.rotation, followTarget.rotation, 1f - Mathf.Exp(-rotationSpeedIdle * 10f * dt));
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 3.5f;
    float overrideSpeed, overrideUntil = -1f, stopUntil = -1f;
    public NavMeshAgent Agent => GetComponent<NavMeshAgent>();
    public Vector3 AgentVelocity => Agent ? Agent.velocity : Vector3.zero;

    public void SetDestination(Vector3 destination) => Agent.SetDestination(destination);
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideUntil = Time.time + time;
        Agent.speed = speed;
    }
    public void Stop(float time)
    {
        stopUntil = Time.time + time;
        Agent.isStopped = true;
    }
    public bool IsStopped() => Agent.isStopped;

    void Update()
    {
        Agent.isStopped = Time.time < stopUntil;
        Agent.speed = Time.time < overrideUntil ? overrideSpeed : DefaultSpeed;
    }
}

public class EnemySetup : ScriptableObject
{
    public enum Status { Active, Disabled }
    public Status status;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax;
    public RarityPreset rarityPreset;
}

public class RarityPreset : ScriptableObject
{
    public float chance = 100f;
}

public class PrefabRef
{
    public string PrefabName;
    public GameObject Prefab;
}

public class EnemyValuableThrower : MonoBehaviour { }
public class EnemyValuableThrowerAnim : MonoBehaviour { }
public class EnemyBangAnim : MonoBehaviour { public Sound soundDeathSFX; }
public class EnemyBowtieAnim : MonoBehaviour { public Sound despawnSparkSound; }
public class EnemyBeamerAnim : MonoBehaviour { public Sound soundStunIntro, soundStunOutro; }
