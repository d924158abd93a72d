// Pince: a claw on an overhead carriage that wanders the level, locks onto
// a player or valuable below it, lowers its cable, grabs the target and
// carries it to another monster or to the prize chute. The state machine
// runs on the master client; state is mirrored to the other clients.
//
// Behaviour
//  Patrol   wander between level points, preferring open overhead
//  Approach a visible player or valuable below it within range
//  Lock     beeps; a player who ducks under cover is given up
//  Descend  the cable unspools toward the target
//  Lift     pinch damage, pull up to carry height
//  Carry    tug of war against the team while it carries the target
//  Return   cable rewinds
//  Disabled hit: shut down for a while
//  Stunned  engine off until the stun ends
namespace Pince;

using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Photon.Pun;
using Pince.Beacons;
using UnityEngine;
using UnityEngine.AI;

public class PinceAI : MonoBehaviour
{
    /// <summary>
    /// Length the cable winds back to when the claw is idle. Lock and the default animation wind
    /// toward it, and CarryDepth never asks for less (0.9 m while a valuable is held).
    /// </summary>
    const float RestCable = 0.35f;
    /// <summary>
    /// Vertical gap between the head point and the held target's centre. TryGrab, the FixedUpdate
    /// pull and the Lock descent depth all subtract it, so the target always hangs this far below
    /// the head.
    /// </summary>
    const float GrabOffset = 0.42f;
    // min height above the floor
    const float MinHeight = 1.6f;

    // max height above the floor
    const float MaxHeight = 9f;

    // ceiling distance reported when nothing is overhead
    const float NoCeiling = 2.9f;

    Enemy enemy;
    PhotonView photonView;
    EnemyHealth health;
    EnemyRigidbody erb;
    Transform follow;
    Transform visuals;
    Transform model;
    Transform carriage;
    Transform cable;
    Transform head;
    /// <summary>
    /// The three claw fingers, found as "prong0" to "prong2" under the head. Animate fans them 120
    /// degrees apart and tilts each by openDeg.
    /// </summary>
    readonly Transform[] prongs = new Transform[3];
    Transform particles;
    MaterialPropertyBlock mpb;
    /// <summary>
    /// Renderer material slots whose shared material is the neon, bulb or coil of
    /// PrefabBuilder.Materials. The kind field keeps that index, and Animate uses it to pick the
    /// slot's emission colour.
    /// </summary>
    readonly List<(Renderer r, int slot, int kind)> glow = new List<(Renderer, int, int)>();
    Light spot;
    AudioSource musicSrc;
    Sound music;
    /// <summary>
    /// Built once in Awake. ceilMask and floorMask leave out the body's own layers and the player,
    /// object, enemy, ragdoll and trigger layers. losMask leaves out the body's layers plus
    /// players, objects and enemies.
    /// </summary>
    int ceilMask, losMask, floorMask;
    /// <summary>
    /// False when a required part of the model hierarchy is missing. Update, LateUpdate and
    /// FixedUpdate then return at once, so nothing moves or animates.
    /// </summary>
    bool ready;

    // state. Mirrored to every client
    public enum State
    {
        Spawn,
        Patrol,
        Approach,
        Lock,
        Descend,
        Lift,
        Carry,
        Return,
        Disabled,
        Stunned,
    }

    /// <summary>
    /// Written only through ApplyState. SetState calls it on the master, and PinceStateRPC calls it
    /// on the other clients.
    /// </summary>
    public State state;
    /// <summary>
    /// Set on every state entry so that each case runs its one-time setup, mostly its timer, on its
    /// first tick and then clears it.
    /// </summary>
    bool stateImpulse = true;
    /// <summary>
    /// Per-state countdown. The case's entry block sets it, and the case decrements it every tick.
    /// </summary>
    float stateTimer;
    /// <summary>
    /// Seconds since the current state began. Animate times the Lock beeps and the shutdown flicker
    /// with it; on non-master clients Animate also advances it.
    /// </summary>
    float stateTime;
    /// <summary>
    /// A target is either a player here or a valuable in prize, never both. PickTarget sets one and
    /// nulls the other, and Release and ClearTarget null both.
    /// </summary>
    PlayerAvatar victim;
    PhysGrabObject prize;
    /// <summary>
    /// Chosen once at the end of Lock and replicated, so every client's Animate unspools to the
    /// same depth and swings toward the same point.
    /// </summary>
    Vector3 descendPoint;
    float descendDepth = 1f;
    /// <summary>
    /// rescueTimer paces the ceiling-embed check in HeightTick at 0.2 s. embeddedTime adds up how
    /// long a plain overlap has lasted across those checks.
    /// </summary>
    float rescueTimer, embeddedTime;
    /// <summary>
    /// Multiplier GoTo applies to the flat speed: 0.05 while the body sits more than 0.3 m above
    /// the allowed forward height, otherwise 1.
    /// </summary>
    float heightGate = 1f;

    // lowest ceiling ahead, held for a short while
    float latchNext = 99f;
    /// <summary>
    /// latchNext holds until this time. A lower forward value replaces it at once; a higher one
    /// only after it expires.
    /// </summary>
    float latchUntil;

    // visual and physics state (every client)
    float height = 2.2f;
    float cableLen = RestCable;
    /// <summary>
    /// Current prong opening in degrees. Animate damps it toward the value chosen for each state.
    /// </summary>
    float openDeg = 18f;
    float stuckTimer;
    /// <summary>
    /// Until Time.time passes this, HeightTick forces MinHeight so that a stuck body can slip
    /// underneath obstacles.
    /// </summary>
    float lowUntil;
    /// <summary>
    /// Body position at the start of the current 3 s stuck-check window.
    /// </summary>
    Vector3 stuckRef;

    // Timers
    float cooldownUntil;
    /// <summary>
    /// Patrol scans for a target each time this runs out, every 0.4 s.
    /// </summary>
    float scanTimer;
    /// <summary>
    /// GoTo sends a new destination each time this runs out. StuckTick zeroes it to force an
    /// immediate replan.
    /// </summary>
    float pathTimer;
    /// <summary>
    /// Seconds of tug-of-war pressure. TugTick adds time while enough players grab and removes it
    /// at half that rate otherwise.
    /// </summary>
    float tug;
    /// <summary>
    /// With fakeGrab set, the catch slips once the target's centre rises slipLift (1 to 1.5 m)
    /// above grabY, the centre height taken at the grab.
    /// </summary>
    float grabY;
    float slipLift;
    /// <summary>
    /// Time spent in Approach without sight of the target. More than 3 s in a row makes it give up.
    /// </summary>
    float losLostTime;
    bool fakeGrab;
    /// <summary>
    /// True from a successful grab until Release or ClearTarget. FixedUpdate pulls the target only
    /// while it is set, and it is replicated with the state.
    /// </summary>
    bool holding;
    /// <summary>
    /// Carry's goal, fixed at grab time by PickDestination: a point beside a monster, the chute, or
    /// the current position.
    /// </summary>
    Vector3 dest;
    Vector3 patrolPoint;
    /// <summary>
    /// When true, the delivery release passes CfgChuteDmg as minimum damage, so the drop hurts even
    /// from a low height.
    /// </summary>
    bool toChute;
    /// <summary>
    /// A player dropped with damage still pending. LandingTick applies droppedDamage once they land
    /// or after 4 s, whichever comes first.
    /// </summary>
    PlayerAvatar dropped;
    float droppedTime;
    int droppedDamage;

    // prize chute, one per level
    static Vector3 chutePos;
    /// <summary>
    /// Shared by every instance. chuteLevel lets SetupChute tell whether the stored chute still
    /// belongs to the current level.
    /// </summary>
    static bool hasChute;
    static LevelGenerator chuteLevel;
    /// <summary>
    /// Flat body speed measured frame to frame and damped. It drives the carriage tilt and whether
    /// the music plays.
    /// </summary>
    float bodySpeed;
    /// <summary>
    /// Hit flash: set to 1 on hurt, fades at 3 per second, and is mixed into the coil glow slots.
    /// </summary>
    float flash;
    /// <summary>
    /// Lock beeps already played; reset on every state entry.
    /// </summary>
    int beeps;
    /// <summary>
    /// Body position on the previous frame, used for velocity in Animate. It is reset on enable and
    /// spawn so the first frame does not read a jump as speed.
    /// </summary>
    Vector3 lastPos;
    /// <summary>
    /// Flat offset added to the head position, so the claw swings with motion or leans toward the
    /// descent point.
    /// </summary>
    Vector3 swing;
    /// <summary>
    /// This instance's chute object. MakeChute destroys and rebuilds it, and OnDestroy removes it.
    /// </summary>
    GameObject chuteGo;

    /// <summary>
    /// railRoot parents every rail piece, and railLast is the point where the next piece starts.
    /// railStarted stays false until Rails takes its first anchor.
    /// </summary>
    Transform railRoot;
    readonly List<RailSeg> rails = new List<RailSeg>();
    Vector3 railLast;
    bool railStarted;

    /// <summary>
    /// One visual rail piece from a to b. used is when it was last laid or reused, and len is its
    /// full scale length. shrink is negative while the piece is live and runs from 0 to 1 while it
    /// shrinks away.
    /// </summary>
    sealed class RailSeg
    {
        public Vector3 a, b;
        public Transform t;
        public float used;
        public float len;
        public float shrink = -1f;
    }

    /// <summary>
    /// Every living instance: Awake adds it and OnDestroy removes it.
    /// </summary>
    internal static readonly List<PinceAI> All = new List<PinceAI>();
    /// <summary>
    /// Shared buffers for the non-allocating queries. The queries fill them up to 32 results, and
    /// the loops read only the count returned.
    /// </summary>
    static readonly RaycastHit[] castBuf = new RaycastHit[32];
    static readonly Collider[] overlapBuf = new Collider[32];

    /// <summary>
    /// Unity-destroyed entries compare equal to null, so they are pruned first. Returns the first
    /// remaining instance, or null when none is left.
    /// </summary>
    internal static PinceAI Existing()
    {
        All.RemoveAll(a => a == null);
        return All.Count > 0 ? All[0] : null;
    }

    // Until this time the next spawn keeps its position instead of picking one.
    internal static float SkipTeleportUntil;
    /// <summary>
    /// A player who hid during Lock. PickTarget skips them until ignoreVictimUntil, 8 s after they
    /// hid.
    /// </summary>
    PlayerAvatar ignoreVictim;
    float ignoreVictimUntil;
    /// <summary>
    /// MP decides whether state is sent by RPC; Master decides whether the state machine runs on
    /// this client.
    /// </summary>
    static bool MP => GameManager.Multiplayer();
    static bool Master => SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>
    /// Finds parts by name relative to the parent: the rigidbody, the visuals and model under it,
    /// and the particles under the grandparent. Missing optional parts stay null.
    /// </summary>
    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
        health = GetComponent<EnemyHealth>();
        var root = transform.parent;
        erb = root.Find("Rigidbody").GetComponent<EnemyRigidbody>();
        follow = erb ? erb.followTarget : null;
        visuals = root.Find("Visuals");
        model = visuals ? visuals.Find("PinceModel") : null;
        particles = root.parent.Find("Particles");
        if (model)
        {
            carriage = model.Find("carriage");
            cable = carriage ? carriage.Find("cable") : null;
            head = carriage ? carriage.Find("head") : null;
            for (int i = 0; i < 3; i++)
                prongs[i] = head ? head.Find("prong" + i) : null;
            spot = model.GetComponentInChildren<Light>(true);
            var mu = model.Find("Pince Music");
            musicSrc = mu ? mu.GetComponent<AudioSource>() : null;
            // Collects the emissive slots once, so Animate can tint them through a single
            // MaterialPropertyBlock instead of creating material copies.
            foreach (var r in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                var m = r.sharedMaterials;
                for (int s = 0; s < m.Length; s++)
                {
                    int i = Array.IndexOf(PrefabBuilder.Materials, m[s]);
                    if (i == PrefabBuilder.M_NEON || i == PrefabBuilder.M_BULB || i == PrefabBuilder.M_COIL)
                        glow.Add((r, s, i));
                }
            }
        }
        mpb = new MaterialPropertyBlock();

        var ss = GetComponent<EnemyStateSpawn>();
        if (ss)
            ss.OnSpawn.AddListener(OnSpawn);
        if (health)
        {
            health.onHurt.AddListener(OnHurt);
            health.onDeath.AddListener(OnDeath);
        }

        // Every layer used by the body's colliders, so the casts below do not hit the monster
        // itself.
        int self = 1 << erb.gameObject.layer;
        foreach (var c in erb.GetComponentsInChildren<Collider>(true))
            self |= 1 << c.gameObject.layer;
        int hit = LayerMask.GetMask("Player", "PhysGrabObject", "PhysGrabObjectCart",
            "PhysGrabObjectHinge", "Enemy", "Ragdoll", "Triggers");
        // Default is taken out of the self mask, so level geometry on Default still blocks the
        // casts even if a body collider uses that layer.
        self &= ~LayerMask.GetMask("Default");
        ceilMask = (int)SemiFunc.LayerMaskGetVisionObstruct() & ~self & ~hit;
        floorMask = -1 & ~self & ~hit;
        losMask = (int)SemiFunc.LayerMaskGetVisionObstruct() & ~self &
                  ~LayerMask.GetMask("Player", "PhysGrabObject", "Enemy");

        // Every transform that Update, LateUpdate and Animate touch without a null check must
        // exist before any behaviour runs.
        ready = follow && model && carriage && cable && head && prongs[2];
        if (!ready)
            Plugin.Log.LogError("PinceAI: hierarchy incomplete, behaviour disabled.");
        // The music wrapper is built only when both the clips and the model's audio source exist;
        // otherwise MusicTick returns at once.
        if (Sounds.Music != null && musicSrc)
        {
            music = new Sound
            {
                Sounds = Sounds.Music.Sounds,
                Type = global::AudioManager.AudioType.Default,
                Volume = 0.45f, VolumeRandom = 0f, Pitch = 1f,
                PitchRandom = 0f, SpatialBlend = 1f, Doppler = 0f,
                ReverbMix = 1f, FalloffMultiplier = 1f, OffscreenVolume = 1f,
                OffscreenFalloff = 1f,
                LowPassIgnoreColliders = new List<Collider>(),
                Source = musicSrc
            };
        }
        All.Add(this);
    }

    void Start()
    {
        // Routes the music source into the audio manager's SoundMasterGroup mixer group.
        if (musicSrc && global::AudioManager.instance)
            musicSrc.outputAudioMixerGroup = global::AudioManager.instance.SoundMasterGroup;
    }

    void OnDestroy()
    {
        All.Remove(this);
        // The chute and the rail root are created as scene roots, not under the monster, so they
        // are destroyed here by hand.
        if (chuteGo) Destroy(chuteGo);
        if (railRoot) Destroy(railRoot.gameObject);
    }

    void OnEnable()
    {
        if (erb) lastPos = erb.transform.position;
        // Makes Rails take a fresh anchor, so no rail piece is laid across the gap from before the
        // disable.
        railStarted = false;
    }

    void Update()
    {
        if (!ready) return;
        // Only the master makes decisions. The special-grab lock and the music run on every
        // client.
        if (Master)
            MasterLogic(Time.deltaTime);
        // On the captured player's own client, special grab powers stay disabled, renewed every
        // frame while they are lifted or carried.
        if (victim && victim.isLocal &&
            (state == State.Lift || state == State.Carry) &&
            (bool)victim.physGrabber)
            victim.physGrabber.OverrideDisableSpecialGrabPowers(1f);
        MusicTick();
    }

    void LateUpdate()
    {
        if (!ready) return;
        // The visuals follow the replicated body, yaw only.
        visuals.position = erb.transform.position;
        visuals.rotation =
            Quaternion.Euler(0f, erb.transform.eulerAngles.y, 0f);
        // Runs on every client after movement, so cable, head, prongs and rails follow this
        // frame's replicated body.
        Animate(Time.deltaTime);
        Rails();
    }

    void FixedUpdate()
    {
        if (!ready) return;
        // The held target is pulled toward the claw; grabbing players
        // halve the pull.
        if (!Master || !holding) return;
        // Pull goal is the expected head point minus GrabOffset, the same point TryGrab measured
        // the grab distance against.
        var cableNow = HeadTarget();
        var target = cableNow + Vector3.down * GrabOffset;
        if (victim)
        {
            // A player is held through their tumble body. Tumbling, the fall-damage reset and the
            // mass and drag overrides are renewed on every physics step while held; a player
            // without a tumble is not pulled.
            var t = victim.tumble;
            if (!t) return;
            if (!t.isTumbling)
                t.TumbleRequest(true, false);
            t.TumbleOverrideTime(1f);
            victim.FallDamageResetSet(0.1f);
            t.physGrabObject.OverrideMass(1f, 0.1f);
            t.physGrabObject.OverrideAngularDrag(2f, 0.1f);
            t.physGrabObject.OverrideDrag(1f, 0.1f);
            t.OverrideEnemyHurt(0.1f);
            var grabbers =
                t.physGrabObject.playerGrabbing.Count;
            // Any grabber count above zero halves both the follow strength and the force scale;
            // the exact count does not matter here. Players are pushed with Impulse, valuables
            // with VelocityChange.
            var a = SemiFunc.PhysFollowPosition(t.transform.position, target,
                t.rb.linearVelocity, 10f * (grabbers > 0 ? 0.5f : 1f));
            t.rb.AddForce(a * (10f * Time.fixedDeltaTime *
                              (grabbers > 0 ? 0.5f : 1f)), ForceMode.Impulse);
        }
        else if (prize && prize.rb)
        {
            // Zero gravity is renewed on every step, so the valuable hangs from the claw between
            // pushes.
            prize.OverrideZeroGravity(0.1f);
            prize.OverrideDrag(1f, 0.1f);
            prize.OverrideAngularDrag(2f, 0.1f);
            var grabbers = prize.playerGrabbing.Count;
            var a = SemiFunc.PhysFollowPosition(prize.midPoint, target,
                prize.rb.linearVelocity, 10f * (grabbers > 0 ? 0.5f : 1f));
            prize.rb.AddForce(a * (10f * Time.fixedDeltaTime *
                                  (grabbers > 0 ? 0.5f : 1f)), ForceMode.VelocityChange);
        }
    }

    // ---------------------------------------------------------- state machine
    void MasterLogic(float dt)
    {
        // Order each frame: height and pending landing damage first, then the forced exits (stun,
        // invalid held target), then turning, then the current state's case.
        stateTime += dt;
        HeightTick(dt);
        LandingTick();

        // A stun interrupts every state except Disabled. The held target is released with fall
        // damage allowed.
        if (enemy.IsStunned() && state != State.Stunned && state != State.Disabled)
        {
            Release(true); // a stun makes it let go
            SetState(State.Stunned);
        }

        // A held target that is no longer valid is let go.
        if (holding && !HeldValid())
        {
            Release();
            SetState(State.Return);
        }

        // Turning runs before the case, so it follows the agent velocity from the previous frame.
        Face(dt);

        switch (state)
        {
            case State.Spawn:
                // Spawn stands still for 1.2 s before patrolling.
                if (stateImpulse) { stateImpulse = false; stateTimer = 1.2f; }
                Halt();
                if ((stateTimer -= dt) <= 0f)
                    SetState(State.Patrol);
                break;

            case State.Patrol:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // A new patrol point is picked after 25 s or on arrival within 1.5 m flat,
                    // whichever comes first.
                    stateTimer = 25f;
                    patrolPoint = PickPatrolPoint();
                }
                GoTo(patrolPoint, dt, 1f);
                if ((stateTimer -= dt) <= 0f ||
                    Flat(patrolPoint - transform.position).magnitude < 1.5f)
                {
                    stateTimer = 25f;
                    patrolPoint = PickPatrolPoint();
                }
                // The scan countdown starts only once the cooldown is over. Because of the short
                // circuit, scanTimer does not run down during the cooldown.
                if (Time.time >= cooldownUntil && (scanTimer -= dt) <= 0f)
                {
                    scanTimer = 0.4f;
                    if (PickTarget())
                        SetState(State.Approach);
                }
                break;

            case State.Approach:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    stateTimer = 12f;
                    losLostTime = 0f;
                }
                // Approach falls back to Patrol with a 2 s cooldown when the target turns invalid,
                // when 12 s pass, or when it drifts too far in flat distance.
                if (!TargetValid() || (stateTimer -= dt) <= 0f ||
                    Flat(TargetCenter() - erb.transform.position).magnitude >
                    Plugin.CfgTargetRange.Value * 1.6f)
                {
                    ClearTarget();
                    cooldownUntil = Time.time + 2f;
                    SetState(State.Patrol);
                    break;
                }
                // A player must pass SeesPlayer and a valuable needs a clear line. Any sighting
                // resets the lost-sight count.
                if (victim ? !SeesPlayer(victim) : !Visible(TargetCenter()))
                {
                    if ((losLostTime += dt) > 3f)
                    {
                        ClearTarget();
                        cooldownUntil = Time.time + 2f;
                        SetState(State.Patrol);
                        break;
                    }
                }
                else
                    losLostTime = 0f;
                GoTo(TargetCenter(), dt, 1f);
                // Lock starts once the body is within 0.6 m flat of the target centre.
                if (Flat(TargetCenter() - erb.transform.position).magnitude < 0.6f)
                    SetState(State.Lock);
                break;

            case State.Lock:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // Lock keeps following the target for the configured lock time, while Animate
                    // plays its three beeps.
                    stateTimer = Plugin.CfgLockTime.Value;
                }
                if (!TargetValid())
                {
                    ClearTarget();
                    SetState(State.Patrol);
                    break;
                }
                GoTo(TargetCenter(), dt, 1f);
                // ducking under cover while it beeps: gives up.
                if ((stateTimer -= dt) <= 0f && victim && !SeesPlayer(victim))
                {
                    Plugin.Log.LogInfo("[Pince] " + victim.playerName +
                        " is under cover: gives up.");
                    // Cover is checked only when the timer ends: a player who was out of sight
                    // earlier but is visible at that moment is still taken. A player who hid is
                    // ignored for 8 s.
                    ignoreVictim = victim;
                    ignoreVictimUntil = Time.time + 8f;
                    ClearTarget();
                    cooldownUntil = Time.time + 2f;
                    SetState(State.Patrol);
                    break;
                }
                if (stateTimer <= 0f)
                {
                    // TargetCenter is the CENTRE OF MASS, not the feet.
                    descendPoint = TargetCenter();
                    float floorY = FloorY(descendPoint, 3f);
                    float stopY = Mathf.Max(descendPoint.y, floorY + 0.55f);
                    // Example: cable top at y 6, target centre at 1.2, floor at 0.3. Then stopY =
                    // max(1.2, 0.85) = 1.2 and depth = 6 - (1.2 + 0.42) = 4.38, inside the 0.35 to
                    // 14 clamp. The floor + 0.55 bound stops a low centre from sending the head
                    // into the floor.
                    descendDepth = Mathf.Clamp(CableTop().y - (stopY + GrabOffset),
                        RestCable, 14f);
                    Halt();
                    SetState(State.Descend);
                }
                break;

            case State.Descend:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // The timeout is the unspool time plus 0.6 s. For example, 4.38 m at 3 m/s
                    // gives about 2.06 s.
                    stateTimer = descendDepth / Plugin.CfgDescendSpeed.Value + 0.6f;
                }
                Halt();
                // Timeout keeps the body from sitting forever over an
                // unreachable target.
                if (cableLen >= descendDepth - 0.03f ||
                    (stateTimer -= dt) <= 0f)
                    TryGrab();
                break;

            case State.Lift:
            {
                if (stateImpulse)
                {
                    stateImpulse = false;
                    stateTimer = 8f;
                }
                Halt();
                // The catch slips once lifted high enough: an arcade miss.
                if (fakeGrab && HeldCenter().y > grabY + slipLift)
                {
                    Plugin.Log.LogInfo("[Pince] The catch slips out (arcade miss).");
                    Release(true);
                    Event(1);
                    // A slip costs only half the configured cooldown, and every client hears the
                    // miss sound.
                    cooldownUntil = Time.time + Plugin.CfgCooldown.Value * 0.5f;
                    SetState(State.Return);
                    break;
                }
                // A won tug of war already changed the state inside TugTick, so the case stops
                // here.
                if (TugTick(dt)) break;
                // Lift moves on to Carry once the cable has wound up to within 0.05 m of carry
                // depth, or after 8 s.
                var target = CarryDepth();
                if (cableLen <= target + 0.05f || (stateTimer -= dt) <= 0f)
                    SetState(State.Carry);
                break;
            }

            case State.Carry:
            {
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // Bounded: the timeout drops the target wherever it is
                    // instead of carrying it for minutes.
                    stateTimer = 18f;
                }
                if (!TugTick(dt))
                {
                    var grabbers = Grabbers();
                    // Each grabbing player slows the carry by CfgTugSlowdown, never below 15%.
                    // Example: slowdown 0.3 with two grabbers gives max(0.15, 0.4) = 0.4.
                    var speed = Mathf.Max(0.15f, 1f - Plugin.CfgTugSlowdown.Value * grabbers);
                    GoTo(dest, dt, speed);
                    // Arrival within 1 m flat and the 18 s timeout both count as a delivery.
                    if (Flat(dest - erb.transform.position).magnitude < 1f ||
                        (stateTimer -= dt) <= 0f)
                    {
                        Plugin.Log.LogInfo("[Pince] Prize delivered" +
                            (toChute ? " into the chute." : " to a monster."));
                        // A chute delivery passes CfgChuteDmg as minimum damage. A monster
                        // delivery passes 0, so any damage then comes from drop height alone.
                        Release(true, toChute ? Plugin.CfgChuteDmg.Value : 0);
                        Event(2);
                        SetState(State.Return);
                    }
                }
                break;
            }

            case State.Return:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // Return lasts at least 1.5 s and until Animate has wound the cable to 0.4 m
                    // or less.
                    stateTimer = 1.5f;
                }
                Halt();
                if ((stateTimer -= dt) <= 0f && cableLen <= 0.4f)
                    SetState(State.Patrol);
                break;

            case State.Disabled:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // The shutdown lasts the configured time and then goes to Return with a 2 s
                    // cooldown. OnHurt can extend a shutdown that is already running.
                    stateTimer = Plugin.CfgDisableTime.Value;
                }
                Halt();
                if ((stateTimer -= dt) <= 0f)
                {
                    cooldownUntil = Time.time + 2f;
                    SetState(State.Return);
                }
                break;

            case State.Stunned:
                if (stateImpulse)
                    stateImpulse = false;
                Halt();
                // Stunned has no timer of its own; it waits until the enemy is no longer stunned.
                if (!enemy.IsStunned())
                    SetState(State.Return);
                break;
        }
    }

    // Top of the body above its root.
    const float BodyTop = ModelLayout.CeilingY;

    // Gap kept between the body top and the ceiling.
    const float CeilingClear = 0.04f;

    void HeightTick(float dt)
    {
        // Derives the allowed height from the ceiling overhead and ahead, and eases height toward
        // it. Every 0.2 s it then checks whether the body is stuck in or above geometry and
        // teleports it back below.
        var pos = transform.position;
        // Also the ceiling a few metres ahead along its path, so it lowers
        // before it gets there.
        float ceilAt = CeilingAt(pos);
        float ceiling = ceilAt;
        Vector3 fwd = Vector3.zero;
        var agent = enemy.NavMeshAgent.Agent;
        // Forward is the flat direction to the agent's next path corner when that corner is more
        // than 0.2 m away. Otherwise it is the agent velocity above 0.02 m/s. Otherwise there is
        // no look-ahead.
        if (agent && agent.isOnNavMesh && agent.hasPath)
        {
            var v = agent.steeringTarget - pos;
            v.y = 0f;
            if (v.sqrMagnitude > 0.04f) fwd = v.normalized;
        }
        if (fwd == Vector3.zero)
        {
            var v = enemy.NavMeshAgent.AgentVelocity;
            v.y = 0f;
            if (v.sqrMagnitude > 0.0004f) fwd = v.normalized;
        }
        if (fwd != Vector3.zero)
        {
            float reach = 3f;
            // The look-ahead stops where the NavMesh edge cuts the line, sampling the ceiling
            // every 0.5 m up to 3 m.
            if (NavMesh.Raycast(pos, pos + fwd * reach, out var nh,
                    NavMesh.AllAreas))
                reach = nh.distance;
            for (float dist = 0.5f; dist <= reach + 0.01f; dist += 0.5f)
                ceiling = Mathf.Min(ceiling, CeilingAt(pos + fwd * dist));
        }
        // Allowed height is the ceiling distance minus BodyTop and CeilingClear, clamped to
        // 1.6..9. Example: a ceiling 4 m up gives 4 - 0.535 - 0.04 = 3.425.
        float ceilMax = Mathf.Clamp(ceilAt - BodyTop - CeilingClear, MinHeight, MaxHeight);

        float fwdMax = Mathf.Clamp(ceiling - BodyTop - CeilingClear, MinHeight, MaxHeight);
        // Holds the lowest ceiling ahead for 1.2 s.
        if (fwdMax <= latchNext || Time.time > latchUntil)
        {
            latchNext = fwdMax;
            latchUntil = Time.time + 1.2f;
        }
        fwdMax = Mathf.Min(fwdMax, latchNext);
        float maxH = Mathf.Min(ceilMax, fwdMax);
        StuckTick(dt);
        if (Time.time < lowUntil)
            maxH = MinHeight; // stuck: lowest height to get through

        height = Mathf.MoveTowards(height, maxH,
                    (maxH < height ? 6f : 1.5f) * dt); // lowers fast, rises slowly
        // follow is the point the body is drawn to, so writing its local height raises or lowers
        // the body over the following frames.
        follow.localPosition = new Vector3(0f, height, 0f);
        // While the body is well above the allowed height it barely moves on.
        float targetH = erb.transform.position.y - pos.y;
        heightGate = targetH > fwdMax + 0.3f ? 0.05f : 1f;

        // Every 0.2 s: a body inside or above a ceiling is put back below
        // it. A plain overlap must last 0.6 s before it counts.
        if ((rescueTimer -= dt) > 0f) return;
        rescueTimer = 0.2f;

        // Any collider between the floor and the body top counts, body
        // excluded. Backfaces are hit so a ceiling is found from inside too.
        Vector3 head = erb.transform.position + Vector3.up * BodyTop;
        Vector3 scanOrigin = new Vector3(head.x, pos.y + 0.3f, head.z);
        bool embed = false;
        float tp = height;
        // Restored in finally even if the cast throws, so later queries keep the global setting.
        var hb = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        try
        {
            // A hit on the ray from 0.3 m above the root up to the body top means geometry lies
            // between them. The new height puts the body top 0.1 m below that hit.
            if (head.y > scanOrigin.y &&
                Cast(scanOrigin, head - scanOrigin,
                    (head - scanOrigin).magnitude, ceilMask, out var up))
            {
                embed = true;
                tp = up.point.y - pos.y - BodyTop - 0.1f;
            }
        }
        finally { Physics.queriesHitBackfaces = hb; }
        // Without a ray hit, a 0.14 m overlap at the body centre must last three checks (0.6 s).
        // Then the body is placed 0.4 m below the lower of height and its actual height.
        if (!embed && Overlaps(erb.transform.position, 0.14f, ceilMask))
        {
            if ((embeddedTime += 0.2f) >= 0.6f)
            {
                embed = true;
                tp = Mathf.Min(height, targetH) - 0.4f;
            }
        }
        else
            embeddedTime = 0f;
        if (!embed) return;
        embeddedTime = 0f;

        tp = Mathf.Clamp(tp, MinHeight, MaxHeight);
        // Example: actual height 3.0 and correction 2.9 differ by 0.1 m, so nothing is moved.
        if (targetH - tp < 0.2f) return; // too small a correction to teleport
        height = tp;
        follow.localPosition = new Vector3(0f, height, 0f);
        // Snaps the body to the new follow height at once instead of letting it travel there.
        erb.Teleport();
        Plugin.Log.LogWarning(string.Format(
            "[Pince] Body was inside/above a ceiling: put back at {0:0.00} m above its floor.",
            height));
    }

    // Distance from p to the nearest wide surface above it. Returns
    // NoCeiling if there is no overhead. Backfaces are hit.
    float CeilingAt(Vector3 p)
    {
        // Casts from 0.6 m above p and adds 0.6 back, so the result is measured from p. Surfaces
        // less than 0.6 m above p are not seen.
        var hb = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        try
        {
        int n = Physics.RaycastNonAlloc(p + Vector3.up * 0.6f, Vector3.up,
            castBuf, 16f, ceilMask, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var h = castBuf[i];
            // castBuf is unordered, so the closest hit is found by scanning. Hits on any enemy
            // rigidbody are skipped.
            if (!h.collider || h.distance >= best ||
                h.collider.GetComponentInParent<EnemyRigidbody>()) continue;
            // Only wide surfaces count, never beams.
            var s = h.collider.bounds.size;
            // A collider must be at least 1.5 m wide on x or on z to count as a ceiling.
            if (s.x < 1.5f && s.z < 1.5f) continue;
            best = h.distance;
        }
        // Example: a hit 3.2 m above the raised origin returns 3.8.
        return best < float.MaxValue ? best + 0.6f : NoCeiling;
        }
        finally { Physics.queriesHitBackfaces = hb; }
    }

    // Less than 0.3 m moved in 3 s on a path: drops to its lowest height
    // for 4 s and plans again.
    void StuckTick(float dt)
    {
        // Only travelling states are watched. A stop, a missing path or 1.5 m or less remaining
        // resets the window and its reference point.
        bool moving = state == State.Patrol || state == State.Approach ||
                      state == State.Carry;
        var agent = enemy.NavMeshAgent.Agent;
        if (!moving || !agent || !agent.isOnNavMesh || !agent.hasPath ||
            agent.remainingDistance <= 1.5f || enemy.NavMeshAgent.IsStopped())
        {
            stuckTimer = 0f;
            stuckRef = erb.transform.position;
            return;
        }
        if ((stuckTimer += dt) < 3f) return;
        stuckTimer = 0f;
        float moved = Flat(erb.transform.position - stuckRef).magnitude;
        stuckRef = erb.transform.position;
        // Moving at least 0.3 m in the window, or being inside an active low window, skips the
        // reaction.
        if (moved >= 0.3f || Time.time < lowUntil) return;
        lowUntil = Time.time + 4f;
        pathTimer = 0f; // elsewhere now: plan again from here
        Plugin.Log.LogInfo("[Pince] Stuck on its way: going down to its lowest height to get through.");
    }

    // Floor height under p: a NavMesh sample when it is close and not above
    // p, else the ground hit downward, else max below p.
    float FloorY(Vector3 p, float max)
    {
        // A NavMesh sample counts only if it is at most 0.3 m above p and within 1.5 m flat, so a
        // floor higher up is not taken. Example: FloorY(p, 3) with no NavMesh and no hit returns
        // p.y - 3.
        if (NavMesh.SamplePosition(p, out var nh, max, NavMesh.AllAreas) &&
            nh.position.y <= p.y + 0.3f &&
            Flat(nh.position - p).magnitude < 1.5f)
            return nh.position.y;
        if (Cast(p + Vector3.up * 0.1f, Vector3.down, max + 20f,
                 floorMask, out var g))
            return g.point.y;
        return p.y - max;
    }

    // Steers the agent toward p, replanning every 0.3 s.
    void GoTo(Vector3 p, float dt, float speedFactor)
    {
        // Between replans only the speed override is renewed; the last destination stands. The
        // sample is taken at the pince's own height within 2.5 m; without a hit the raw point is
        // sent.
        if ((pathTimer -= dt) <= 0f)
        {
            pathTimer = 0.3f;
            // sampled level with the pince
            if (NavMesh.SamplePosition(new Vector3(p.x,
                    transform.position.y, p.z), out var nh, 2.5f,
                    NavMesh.AllAreas))
                p = nh.position;
            enemy.NavMeshAgent.SetDestination(p);
        }
        // Rail speed times the state factor times heightGate, so the 0.05 gate nearly halts the
        // body while it is too high.
        float flatSpeed = Plugin.CfgRailSpeed.Value * speedFactor * heightGate;
        enemy.NavMeshAgent.OverrideAgent(flatSpeed,
            Plugin.CfgRailSpeed.Value * 3f, 0.4f);
    }

    void Halt()
    {
        enemy.NavMeshAgent.Stop(0.2f);
    }

    void Face(float dt)
    {
        // No turning while shut down, stunned, descending or spawning. Below 0.2 m/s the current
        // heading is kept.
        if (state == State.Disabled || state == State.Stunned ||
            state == State.Descend || state == State.Spawn) return;
        // Along where it is going.
        var dir = enemy.NavMeshAgent.AgentVelocity;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.04f)
            return; // not moving: keeps the heading
        // Exponential smoothing, not a fixed rate.
        transform.rotation = Quaternion.Slerp(transform.rotation,
            Quaternion.LookRotation(dir.normalized, Vector3.up),
            1f - Mathf.Exp(-4f * dt));
    }

    // Best of ten random level points at least 6 m away: open overhead
    // scores up to 6, randomness on top, points beyond 45 m lose 3.
    Vector3 PickPatrolPoint()
    {
        // Without level path points it stays where it is. Truck points and points closer than 6 m
        // are skipped, and if all ten draws are skipped the current position comes back.
        var pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (pts == null || pts.Count == 0)
            return transform.position;
        Vector3 best = transform.position;
        float bestScore = float.MinValue;
        for (int i = 0; i < 10; i++)
        {
            var pt = pts[UnityEngine.Random.Range(0, pts.Count)];
            if (!pt || pt.Truck) continue;
            var cand = pt.transform.position;
            float d = Vector3.Distance(cand, transform.position);
            if (d < 6f) continue; // it doesn't shuffle about in its own spot
            // Example: a point 50 m away with 4 m overhead scores 4 - 3 plus up to 1.5. A nearer
            // point with 2.5 m overhead (2.5 plus up to 1.5) can still win.
            float score = Mathf.Min(CeilingAt(cand), 6f) -
                          (d > 45f ? 3f : 0f) +
                          UnityEngine.Random.Range(0f, 1.5f);
            if (score > bestScore) { bestScore = score; best = cand; }
        }
        return best;
    }

    // Nearest visible player below it, or the heaviest visible valuable
    // below it, within range.
    bool PickTarget()
    {
        var p = erb.transform.position;
        float range = Plugin.CfgTargetRange.Value;
        PlayerAvatar bestPlayer = null;
        // a distance tie keeps the first player found
        float bestDist = float.MaxValue;
        foreach (var pl in SemiFunc.PlayerGetList())
        {
            if (!ValidPlayer(pl)) continue;
            // Player centre is taken 0.9 m above the feet and must be at least 0.3 m below the
            // body. Sight is cast only for a candidate nearer than the best so far.
            var c = pl.transform.position + Vector3.up * 0.9f;
            float dist = Flat(c - p).magnitude;
            if (pl == ignoreVictim && Time.time < ignoreVictimUntil) continue;
            if (dist > range || c.y > p.y - 0.3f)
                continue;
            if (dist >= bestDist) continue;
            if (!SeesPlayer(pl)) continue;
            bestDist = dist;
            bestPlayer = pl;
        }
        PhysGrabObject bestObj = null;
        float bestMass = 0f;
        if (ValuableDirector.instance && ValuableDirector.instance.valuableList != null)
            foreach (var v in ValuableDirector.instance.valuableList)
            {
                // activeInHierarchy: skips valuables under a disabled parent
                if (v && v.gameObject.activeInHierarchy &&
                    v.physGrabObject && v.physGrabObject.rb)
                {
                    var o = v.physGrabObject;
                    var c = o.midPoint;
                    // A valuable must be at least 0.5 m below the body. The heaviest visible one
                    // wins; an equal mass keeps the first, and mass 0 or less is never picked.
                    if (Flat(c - p).magnitude > range || c.y > p.y - 0.5f)
                        continue;
                    float m = o.rb.mass;
                    if (m <= bestMass || !Visible(c))
                        continue;
                    bestMass = m;
                    bestObj = o;
                }
            }

        if (!bestPlayer && !bestObj)
            return false;
        // With both candidates, the player is chosen with the configured
        // percentage.
        bool preferPlayer = bestPlayer &&
            (!bestObj || UnityEngine.Random.Range(0, 100) < Plugin.CfgPlayerPreference.Value);
        victim = preferPlayer ? bestPlayer : null;
        prize = preferPlayer ? null : bestObj;
        Plugin.Log.LogInfo("[Pince] Target: " + (victim ? "player " + victim.playerName :
            "valuable " + prize.name + string.Format(" ({0:0.0} kg)", bestMass)));
        return true;
    }

    // with backfaces: a wall is found from either side
    static bool ClearLine(Vector3 a, Vector3 b, int mask)
    {
        var hb = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        try
        {
            var d = b - a;
            // Points less than 1 mm apart count as a clear line.
            return d.sqrMagnitude < 0.000001f || !Cast(a, d, d.magnitude, mask, out _);
        }
        finally { Physics.queriesHitBackfaces = hb; }
    }

    // Closest hit that is not the enemy's own collider: RaycastAll order is
    // implementation-defined, so without the filter Visible/SeesPlayer
    // would report occluded by itself.
    static bool Cast(Vector3 o, Vector3 dir, float max, int mask, out RaycastHit hit)
    {
        // A zero direction reports no hit. Otherwise the result is the closest hit not on any
        // enemy rigidbody.
        hit = default;
        if (dir.sqrMagnitude < 0.00000001f)
            return false;
        int n = Physics.RaycastNonAlloc(o, dir.normalized, castBuf, max, mask,
            QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        bool found = false;
        for (int i = 0; i < n; i++)
        {
            var h = castBuf[i];
            if (!h.collider || h.distance >= best ||
                h.collider.GetComponentInParent<EnemyRigidbody>()) continue;
            best = h.distance;
            hit = h;
            found = true;
        }
        return found;
    }

    // Whether any collider other than an enemy body touches the sphere.
    static bool Overlaps(Vector3 p, float r, int mask)
    {
        int n = Physics.OverlapSphereNonAlloc(p, r, overlapBuf, mask,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
            if (overlapBuf[i] && !overlapBuf[i].GetComponentInParent<EnemyRigidbody>())
                return true;
        return false;
    }

    bool SeesPlayer(PlayerAvatar p)
    {
        // Looks from 0.25 m below the body, and passes Reach.Sees a predicate that matches only
        // the current prize.
        return Reach.Sees(erb.transform.position + Vector3.down * 0.25f, p,
            po => po == prize);
    }

    bool Visible(Vector3 p)
    {
        // Same eye point as SeesPlayer, tested with ClearLine against losMask, backfaces included.
        return ClearLine(erb.transform.position + Vector3.down * 0.25f, p, losMask);
    }

    bool TargetValid()
    {
        // A player must exist, be enabled and not be dead. A valuable only has to be active in the
        // hierarchy.
        return victim ? ValidPlayer(victim) :
            (prize != null && prize.gameObject.activeInHierarchy);
    }

    Vector3 TargetCenter()
    {
        // A tumbling player is tracked by the tumble body, otherwise 0.9 m above the feet. With no
        // target the body's own position is returned.
        if (victim)
            return victim.tumble && victim.tumble.isTumbling ?
                victim.tumble.transform.position :
                victim.transform.position + Vector3.up * 0.9f;
        return prize ? prize.midPoint : erb.transform.position;
    }

    Vector3 HeldCenter()
    {
        return TargetCenter();
    }

    void ClearTarget()
    {
        // Drops the target without any release handling (no damage, no cooldown) and replicates
        // the change.
        victim = null;
        prize = null;
        holding = false;
        SyncState();
    }

    bool HeldValid()
    {
        // Stricter than TargetValid for players: they also need a tumble, because FixedUpdate
        // pulls them through it.
        return victim ? ValidPlayer(victim) && victim.tumble :
            (prize != null && prize.gameObject.activeInHierarchy);
    }

    // Players grabbing the held target.
    int Grabbers()
    {
        // A player counts the grabbers on their tumble object, a valuable its own; with no target
        // the count is 0.
        if (victim && victim.tumble)
            return victim.tumble.physGrabObject.playerGrabbing.Count;
        return prize ? prize.playerGrabbing.Count : 0;
    }

    void TryGrab()
    {
        // The grab hits when the expected head point minus GrabOffset is within 0.9 m of a
        // player's centre or 0.8 m of a valuable's. A player must also still be in sight.
        var target = HeadTarget() + Vector3.down * GrabOffset;
        bool valid = TargetValid() &&
                     Vector3.Distance(target, TargetCenter()) <
                     (victim ? 0.9f : 0.8f);
        if (valid && victim && !SeesPlayer(victim))
            valid = false;
        if (!valid)
        {
            Plugin.Log.LogInfo("[Pince] Whiff: the target moved away.");
            ClearTarget();
            Event(1);
            // A whiff costs a 3 s cooldown and rewinds the cable; every client hears the miss.
            cooldownUntil = Time.time + 3f;
            SetState(State.Return);
            return;
        }
        holding = true;
        tug = 0f;
        // Example: CfgMissChance 25 turns draws 0 to 24 into a fake grab, 25% of the time.
        fakeGrab = UnityEngine.Random.Range(0, 100) < Plugin.CfgMissChance.Value;
        grabY = TargetCenter().y;
        slipLift = UnityEngine.Random.Range(1f, 1.5f);
        // The destination is picked once at the grab and is not updated during Carry.
        dest = PickDestination();
        // Pinch damage on a caught player.
        if (victim && ValidPlayer(victim) && Plugin.CfgPinchDmg.Value > 0)
            victim.playerHealth.HurtOther(Plugin.CfgPinchDmg.Value,
                victim.transform.position, false,
                SemiFunc.EnemyGetIndex(enemy));
        Plugin.Log.LogInfo(string.Format("[Pince] Caught {0}{1}, destination {2}.",
            victim ? victim.playerName : prize.name,
            fakeGrab ? " (will slip)" : "", dest));
        SetState(State.Lift);
    }

    Vector3 PickDestination()
    {
        var p = erb.transform.position;
        // Looks for the nearest other spawned, living enemy that is not a pince, with a flat
        // distance of at least 3 m and below CfgMonsterRange. range shrinks to each accepted
        // distance, so the nearest one wins.
        float range = Plugin.CfgMonsterRange.Value;
        Enemy target = null;
        if (EnemyDirector.instance != null)
            foreach (var e in EnemyDirector.instance.enemiesSpawned)
            {
                if (e && e.Spawned && e.Enemy && e.Enemy != enemy &&
                    !e.GetComponentInChildren<PinceAI>()) // other pinces are skipped
                {
                    if (e.Enemy.Health && e.Enemy.Health.dead)
                        continue;
                    var c = e.Enemy.CenterTransform ? e.Enemy.CenterTransform : e.Enemy.transform;
                    float dist = Flat(c.position - p).magnitude;
                    if (dist < 3f || dist >= range) continue;
                    range = dist;
                    target = e.Enemy;
                }
            }
        if (target)
        {
            var cp = target.CenterTransform ?
                target.CenterTransform.position : target.transform.position;
            // Example: monster at (10,0,0), body at (4,0,0) gives near = (8.5,0,0). That point is
            // sampled on the NavMesh within 3 m, or else the monster centre is used.
            var near = cp + Flat(p - cp).normalized * 1.5f;
            // Stops 1.5 m short of the monster, on its own side.
            Plugin.Log.LogInfo("[Pince] Taking it to " + target.EnemyParent.enemyName);
            toChute = false;
            return NavMesh.SamplePosition(near, out var nh, 3f, NavMesh.AllAreas)
                ? nh.position : cp;
        }
        // There is no monster in range: it drops into the chute.
        toChute = hasChute;
        return hasChute ? chutePos : transform.position;
    }

    bool TugTick(float dt)
    {
        // Example: CfgTugPlayers 2 and CfgTugTime 3. Two grabbers holding for 3 s win; one second
        // with a single grabber takes 0.5 s back off.
        if (Grabbers() >= Plugin.CfgTugPlayers.Value)
            tug += dt;
        else
            tug = Mathf.Max(0f, tug - dt * 0.5f);
        if (tug < Plugin.CfgTugTime.Value)
            return false;
        Plugin.Log.LogInfo("[Pince] Tug of war won by the team: it lets go.");
        // A team win releases with fall damage allowed, plays the miss sound everywhere and
        // applies the full cooldown.
        Release(true);
        Event(1);
        cooldownUntil = Time.time + Plugin.CfgCooldown.Value;
        SetState(State.Return);
        return true;
    }

    // minDamage: the prize chute hurts even on the floor.
    void Release(bool allowDamage = false, int minDamage = 0)
    {
        // Only a held player can take damage. armsWide is the centre minus 0.9 m, above the floor
        // found within 20 m below. Damage applies only when nobody is grabbing them and the drop
        // is at least 2 m, or when a minimum is given.
        if (victim && holding && victim.tumble)
        {
            var t = victim.tumble;
            // Height of the centre above the floor under it.
            float armsWide = t.transform.position.y - 0.9f -
                             FloorY(t.transform.position, 20f);
            t.TumbleOverrideTime(1.5f);
            if (allowDamage && t.physGrabObject.playerGrabbing.Count == 0 &&
                (armsWide >= 2f || minDamage > 0))
            {
                victim.FallDamageResetSet(3f);
                dropped = victim;
                droppedTime = Time.time;
                // Example: 3 m drop at 5 per metre, clamped to 10..40, gives 15. A chute minimum
                // of 20 raises it to 20. Below 2 m only the minimum counts.
                int fall = armsWide >= 2f ? Mathf.Clamp(
                    Mathf.RoundToInt(armsWide * Plugin.CfgFallDmgPerMeter.Value),
                    Plugin.CfgFallDmgMin.Value,
                    Plugin.CfgFallDmgMax.Value) : 0;
                droppedDamage = Mathf.Max(fall, minDamage);
                // A chute drop also pushes the player down at 6 m/s.
                if (minDamage > 0) t.rb.AddForce(Vector3.down * 6f, ForceMode.VelocityChange);
                Plugin.Log.LogInfo(string.Format(
                    "[Pince] Dropped {0} from {1:0.0} m: {2} damage on landing.",
                    victim.playerName, armsWide, droppedDamage));
            }
        }
        // Only an actual hold starts the cooldown; releasing with nothing held keeps the current
        // one.
        if (holding)
            cooldownUntil = Mathf.Max(cooldownUntil, Time.time + Plugin.CfgCooldown.Value);
        // Clears the target and replicates, whether or not anything was held.
        victim = null;
        prize = null;
        holding = false;
        tug = 0f;
        SyncState();
    }

    void LandingTick()
    {
        // Landed means more than 0.3 s have passed and the vertical speed is above -0.6 m/s. After
        // 4 s damage applies anyway. An invalid player takes none, but the pending drop is cleared
        // in every case.
        if (!dropped) return;
        float since = Time.time - droppedTime;
        bool landed = since > 0.3f && dropped.tumble && dropped.tumble.rb &&
                      dropped.tumble.rb.linearVelocity.y > -0.6f;
        if (!landed && since < 4f)
            return;
        if (ValidPlayer(dropped))
            dropped.playerHealth.HurtOther(droppedDamage, dropped.transform.position,
                false, SemiFunc.EnemyGetIndex(enemy));
        dropped = null;
    }

    // Cable length that holds the target at carry height above the floor.
    // Never shorter than the rest length (0.9 m with a valuable).
    float CarryDepth()
    {
        var top = CableTop();
        // Example: cable top at y 6, floor at 0, carry height 1.5. The target centre height is 1.5
        // + 0.42 = 1.92, so the cable length is 4.08.
        float floor = FloorY(transform.position + Vector3.up * 0.2f, 2f);
        float target = floor + Plugin.CfgCarryHeight.Value + GrabOffset;
        return Mathf.Max(prize ? 0.9f : RestCable, top.y - target);
    }

    // ---------------------------------------------------------- transitions
    void SetState(State s)
    {
        // Asking for the current state does nothing, so entry timers are not reset by repeated
        // requests.
        if (s == state)
            return;
        ApplyState(s);
        SyncState();
    }

    // Sends the state, target and descent to the other clients.
    void SyncState()
    {
        // -1 stands for no target. Single-player sends nothing, and only the other clients receive
        // the RPC.
        int victimId = victim ? victim.photonView.ViewID : -1;
        int prizeId = prize && prize.photonView ? prize.photonView.ViewID : -1;
        if (MP)
            photonView.RPC(nameof(PinceStateRPC), RpcTarget.Others,
                (int)state, victimId, prizeId, holding, descendPoint, descendDepth);
    }

    [PunRPC]
    void PinceStateRPC(int s, int victimId, int prizeId, bool hold,
                       Vector3 point, float depth, PhotonMessageInfo info = default)
    {
        // Ignored unless it comes from the master. Targets are rebuilt from view ids, and an id
        // that no longer resolves leaves that target null.
        if (!SemiFunc.MasterOnlyRPC(info))
            return;
        victim = null;
        prize = null;
        if (victimId >= 0)
        {
            var v = PhotonView.Find(victimId);
            if (v) victim = v.GetComponent<PlayerAvatar>();
        }
        if (prizeId >= 0)
        {
            var v = PhotonView.Find(prizeId);
            if (v) prize = v.GetComponent<PhysGrabObject>();
        }
        holding = hold;
        descendPoint = point;
        descendDepth = depth;
        // ApplyState replays only on a real change, so entry sounds do not play twice.
        if (s != (int)state)
            ApplyState((State)s);
    }

    // Runs on every client, so sounds follow the replicated state.
    void ApplyState(State s)
    {
        // Resets everything per state. Transitions into Approach are not logged.
        var prev = state;
        state = s;
        stateImpulse = true;
        stateTimer = 0f;
        stateTime = 0f;
        beeps = 0;
        if (Master && s != State.Approach)
            Plugin.Log.LogInfo(string.Format("[Pince] {0} -> {1}", prev, s));
        var where = erb ? erb.transform.position : transform.position;
        switch (s)
        {
            case State.Descend: Sounds.Play(Sounds.Drop, where, 0.9f); break;
            case State.Lift:
                Sounds.Play(Sounds.Grab, HeadWorld(), 1f);
                Sounds.Play(Sounds.Lift, where, 0.8f);
                break;
            case State.Carry: break;
            case State.Return:
                if (prev == State.Disabled) Sounds.Play(Sounds.PowerUp, where, 0.9f);
                if (prev == State.Stunned) Sounds.Play(Sounds.StunOutro, where, 0.7f);
                break;
            case State.Disabled: Sounds.Play(Sounds.PowerDown, where); break;
            case State.Stunned: Sounds.Play(Sounds.Stun, where, 0.8f); break;
        }
    }

    // Event sounds and the prize chute go to EVERY client.
    void Event(int ev)
    {
        // In multiplayer the RPC goes to every client including the master. In single-player the
        // handler is called directly.
        if (MP)
            photonView.RPC(nameof(PinceEventRPC), RpcTarget.All, ev);
        else PinceEventRPC(ev);
    }

    [PunRPC]
    void PinceEventRPC(int ev, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;
        // Event 2 plays the win sound and any other value the miss sound.
        Sounds.Play(ev == 2 ? Sounds.Win : Sounds.Miss, erb.transform.position);
    }

    [PunRPC]
    void PinceChuteRPC(Vector3 pos, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;
        MakeChute(pos);
    }

    // ------------------------------------------------------------ spawn side
    void OnSpawn()
    {
        // Every client resets the cable and the rail anchor. Only the master places the body and
        // sets up state.
        if (erb)
            lastPos = erb.transform.position;
        cableLen = RestCable;
        railStarted = false;
        if (!Master)
            return;
        // DebugBring sets SkipTeleportUntil so that a forced spawn keeps its position. The flag is
        // used up by the first spawn that sees it.
        bool moved = Time.time < SkipTeleportUntil;
        if (moved)
            SkipTeleportUntil = 0f;
        string how = moved ? "placed" : null;
        if (!moved && SpawnPoint.Pick(enemy, out var pos, out how))
        {
            enemy.EnemyTeleported(pos);
            moved = true;
        }
        // Without a spawn point, SpawnPoint.Retry is called and the rest of the setup is skipped.
        if (!moved)
        {
            SpawnPoint.Retry(enemy);
            return;
        }
        height = 2.2f;
        victim = null;
        prize = null;
        holding = false;
        SetupChute();
        Plugin.Log.LogInfo("[Pince] Spawned at " + transform.position);
        // Already in Spawn, SetState would ignore the request, so the entry is redone by hand and
        // replicated.
        if (state == State.Spawn)
        {
            stateImpulse = true;
            stateTimer = 0f;
            stateTime = 0f;
            SyncState();
        }
        else
            SetState(State.Spawn);
    }

    // One chute per level, far from the truck and under open overhead;
    // reused while the level stays the same.
    void SetupChute()
    {
        // Same level: the stored position is sent again so every client builds the chute, for
        // example after a respawn or for a second pince.
        if (hasChute && chuteLevel == LevelGenerator.Instance)
        {
            SendChute();
            return;
        }
        var level = LevelGenerator.Instance;
        var pts = level ? level.LevelPathPoints : null;
        if (pts == null || pts.Count == 0)
            return;
        var truck = level.LevelPathTruck ?
            level.LevelPathTruck.transform.position : transform.position;
        Vector3 best = Vector3.zero;
        Vector3 bestStart = Vector3.zero;
        float bestScore = float.MinValue;
        for (int i = 0; i < 40; i++)
        {
            var pt = pts[UnityEngine.Random.Range(0, pts.Count)];
            if (!pt || pt.Truck) continue;
            var cand = pt.transform.position;
            // Score is the distance to the truck capped at 60, plus the ceiling capped at 5 times
            // 3, plus a random 0 to 10. Example: 40 m from the truck with 4 m overhead scores 52
            // plus the random part.
            float score = Mathf.Min(Vector3.Distance(cand, truck), 60f) +
                          Mathf.Min(CeilingAt(cand), 5f) * 3f +
                          UnityEngine.Random.Range(0f, 10f);
            if (score <= bestScore) continue;
            bestScore = score;
            best = cand;
            bestStart = cand;
        }
        // If all forty draws were truck points or null, no chute is set up here.
        if (bestScore == float.MinValue)
            return;
        // Snap to the floor under the point.
        best.y = FloorY(best + Vector3.up * 0.5f, 2f);
        if (best.y < bestStart.y - 0.6f)
            best.y = bestStart.y; // floor found too far below: keep the point's height
        chutePos = best;
        hasChute = true;
        chuteLevel = level;
        Plugin.Log.LogInfo("[Pince] Prize chute at " + chutePos);
        SendChute();
    }

    // Every client builds the chute.
    void SendChute()
    {
        if (MP) photonView.RPC(nameof(PinceChuteRPC), RpcTarget.All, chutePos);
        else MakeChute(chutePos);
    }

    void MakeChute(Vector3 pos)
    {
        // Any previous chute is replaced. Without a mesh, nothing is built.
        if (chuteGo)
            Destroy(chuteGo);
        if (PrefabBuilder.ChuteMesh == null)
            return;
        chuteGo = new GameObject("Pince Prize Chute");
        // The yaw comes from the position alone, so every client given the same point builds the
        // same rotation. Example: (10,0,20) gives |73 + 62| = 135 degrees.
        chuteGo.transform.SetPositionAndRotation(pos,
            Quaternion.Euler(0f,
                Mathf.Abs(pos.x * 7.3f + pos.z * 3.1f) % 360f, 0f));
        chuteGo.AddComponent<MeshFilter>().sharedMesh = PrefabBuilder.ChuteMesh;
        chuteGo.AddComponent<MeshRenderer>().sharedMaterials =
            PrefabBuilder.MatsFor(PrefabBuilder.ChuteMats);
    }

    internal void DebugBring(Vector3 pos)
    {
        // Spawns the parent first if needed, then teleports it and drops any target. The state
        // restarts at Spawn.
        var parent = enemy.EnemyParent;
        if (parent && !parent.Spawned)
        {
            SkipTeleportUntil = Time.time + 5f;
            parent.Spawn();
        }
        enemy.EnemyTeleported(pos);
        Release();
        SetState(State.Spawn);
    }

    void OnHurt()
    {
        // Every client flashes and plays the zap; only the master, while the monster is alive,
        // shuts it down.
        flash = 1f;
        // Every client plays the hit sound.
        Sounds.Play(Sounds.Zap, erb.transform.position, 0.9f);
        if (!Master || health.dead)
            return;
        Plugin.Log.LogInfo(string.Format("[Pince] Motor hit: shut down for {0:0} s.",
            Plugin.CfgDisableTime.Value));
        Release(true);
        // A hit during a shutdown does not restart it but leaves at least half the disable time.
        // Example: disable time 10 with 2 s left gives 5 s.
        if (state == State.Disabled)
            stateTimer = Mathf.Max(stateTimer, Plugin.CfgDisableTime.Value * 0.5f);
        else
            SetState(State.Disabled);
    }

    void OnDeath()
    {
        // Sounds and particles play on every client at the body's position. Only the master
        // releases the target and despawns.
        var where = erb.transform.position;
        if (Sounds.Death != null)
            Sounds.Play(Sounds.Death, where, 0.9f);
        Sounds.Play(Sounds.PowerDown, where, 1f, 0.8f);
        Sounds.Play(Sounds.DeathSpark, where, 0.8f);
        if (particles)
        {
            particles.position = where;
            foreach (var ps in particles.GetComponentsInChildren<ParticleSystem>(true))
                ps.Play(true);
        }

        if (!Master)
            return;
        Release(true);
        enemy.EnemyParent.Despawn();
    }

    // ----------------------------------------------------------- utilities
    static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v;
    }

    static bool ValidPlayer(PlayerAvatar p)
    {
        return p != null && !p.isDisabled && !p.deadSet;
    }

    // Framerate-independent exponential damping.
    static float Damp(float c, float t, float s, float dt)
        => Mathf.Lerp(c, t, 1f - Mathf.Exp(-s * dt));

    // Cable top, just below the body centre where the carriage slides.
    Vector3 CableTop()
    {
        // 0.14 m below the body's position.
        return erb.transform.position + Vector3.up * ModelLayout.CableTopY;
    }

    Vector3 HeadTarget()
    {
        // The cable hangs straight down cableLen from the top, shifted by the swing offset.
        return CableTop() + Vector3.down * cableLen + swing;
    }

    Vector3 HeadWorld()
    {
        return head ? head.position : HeadTarget();
    }

    void Animate(float dt)
    {
        // A zero frame time is skipped, because the velocity below divides by it.
        if (dt <= 0f) return;
        // MasterLogic does not run here, so non-master clients advance the state time themselves.
        if (!Master)
            stateTime += dt;
        var p = erb.transform.position;
        var vel = (p - lastPos) / dt;
        lastPos = p;
        // A jump faster than 20 m/s is treated as a teleport and read as no motion.
        if (vel.magnitude > 20f) vel = Vector3.zero;
        bodySpeed = Damp(bodySpeed, Flat(vel).magnitude, 6f, dt);
        // Prongs open 18 deg at rest and 58 deg on the descent.
        float wantOpen = 18f;
        bool holds = holding && (victim || prize);
        switch (state)
        {
            case State.Descend:
                // Every client unspools at the configured speed, with the swing leaning up to 1.5
                // m toward the descent point.
                cableLen = Mathf.MoveTowards(cableLen, descendDepth,
                                             Plugin.CfgDescendSpeed.Value * dt);
                wantOpen = 58f;
                swing = Vector3.Lerp(swing,
                    Vector3.ClampMagnitude(Flat(descendPoint - p), 1.5f),
                    1f - Mathf.Exp(-5f * dt));
                break;
            case State.Lift:
            case State.Carry:
                // The master uses CarryDepth. Other clients estimate the same length from the
                // floor under the body within 12 m.
                if (Master)
                    cableLen = Mathf.MoveTowards(cableLen, CarryDepth(), 3f * dt);
                else
                    cableLen = Mathf.MoveTowards(cableLen,
                        Mathf.Max(RestCable,
                            CableTop().y - (FloorY(p, 12f) +
                                            Plugin.CfgCarryHeight.Value +
                                            GrabOffset)), 3f * dt);
                // the load trails behind the motion a little
                swing = Vector3.Lerp(swing,
                    Vector3.ClampMagnitude(-Flat(vel) * 0.18f, 0.7f),
                    1f - Mathf.Exp(-2f * dt));
                // Closed to 12 degrees on a player and 6 on a valuable; 40 degrees when nothing is
                // held.
                wantOpen = holds ? (victim ? 12f : 6f) : 40f;
                break;
            case State.Lock:
                wantOpen = 32f;
                cableLen = Mathf.MoveTowards(cableLen, RestCable, 4f * dt);
                swing = Vector3.Lerp(swing, Vector3.zero, dt * 3f);
                break;
            case State.Disabled:
                wantOpen = 50f;
                // A shutdown droops the cable at 0.4 m/s to at least 0.65 m; a longer cable keeps
                // its length.
                cableLen = Mathf.MoveTowards(cableLen, Mathf.Max(cableLen, 0.65f),
                                             0.4f * dt);
                swing = Vector3.Lerp(swing, Vector3.zero, dt);
                break;
            case State.Stunned:
                wantOpen = 42f;
                swing = Vector3.Lerp(swing, Vector3.zero, dt);
                break;
            default:
                cableLen = Mathf.MoveTowards(cableLen, RestCable, 4f * dt);
                wantOpen = state == State.Return ? 26f : 18f;
                swing = Vector3.Lerp(swing,
                    Vector3.ClampMagnitude(-Flat(vel) * 0.08f, 0.3f),
                    1f - Mathf.Exp(-3f * dt));
                break;
        }

        openDeg = Damp(openDeg, wantOpen, 9f, dt);

        var top = CableTop();
        var headPos = HeadTarget();
        // while it holds a player or valuable the head sits on top of it
        if (holds && (state == State.Lift || state == State.Carry))
            headPos = (victim ?
                       (victim.tumble && victim.tumble.isTumbling ?
                        victim.tumble.transform.position :
                        victim.transform.position + Vector3.up * 0.9f) :
                       prize.midPoint) + Vector3.up * GrabOffset;

        var pin = headPos - top;
        float len = pin.magnitude;
        var tilt = Quaternion.Euler(0f, visuals.eulerAngles.y, 0f);
        // Cable and head are turned so their local down points from the cable top to the head,
        // then yawed with the body. The cable scales along local Y to that distance plus 0.02.
        var align = len > 0.001f ?
            Quaternion.FromToRotation(Vector3.down, pin / len) : Quaternion.identity;
        head.SetPositionAndRotation(headPos, align * tilt);
        cable.SetPositionAndRotation(top, align * tilt);
        cable.localScale = new Vector3(1f, Mathf.Max(0.01f, len + 0.02f), 1f);
        // Prongs sit 120 degrees apart, each tilted outward by openDeg.
        for (int i = 0; i < 3; i++)
            prongs[i].localRotation =
                Quaternion.Euler(0f, 120f * i, 0f) *
                Quaternion.Euler(-openDeg, 0f, 0f);
        // The carriage leans 1.4 degrees per m/s, at most 5. Example: 2 m/s leans 2.8 degrees.
        carriage.localRotation = Quaternion.Euler(Mathf.Clamp(bodySpeed * 1.4f, 0f, 5f), 0f, 0f);

        // Three beeps at 0, 1/3 and 2/3 of the lock time, each pitched 8% higher. Example: a 1.5 s
        // lock beeps at 0, 0.5 and 1.0 s.
        if (state == State.Lock && beeps < 3 &&
            stateTime >= beeps * (Plugin.CfgLockTime.Value / 3f))
        {
            beeps++;
            Sounds.Play(Sounds.Beep, p, 1f, 1f + 0.08f * beeps);
        }

        flash = Mathf.Max(0f, flash - dt * 3f);
        bool down = state == State.Disabled || state == State.Stunned;
        // For the first 0.8 s of a shutdown or stun the glow flickers between 0.7 and off,
        // following the sign of a fast sine; after that it stays dark.
        float brightness = down ?
            (stateTime < 0.8f ? (Mathf.Sin(stateTime * 70f) > 0f ? 0.7f : 0f) : 0f) :
            1f;
        bool alarm = state == State.Lock || state == State.Descend;
        // Alarm red during Lock and Descend, a pulse between white and pink while holding, plain
        // white otherwise.
        var red = alarm ? new Color(3f, 0.25f, 0.3f) :
            holds ? Color.Lerp(new Color(2.2f, 2.2f, 2.2f),
                               new Color(3f, 1f, 2.4f),
                               0.5f + 0.5f * Mathf.Sin(Time.time * 8f)) :
            new Color(2.2f, 2.2f, 2.2f);
        // The blink phase flips every 1/8 s in alarm and every 1/3 s otherwise.
        float light = (int)(Time.time * (alarm ? 8f : 3f)) % 2 == 0 ? 1.6f : 0.35f;
        float steady = 2.2f + 0.8f * Mathf.Sin(Time.time * 6f);
        foreach (var (r, slot, kind) in glow)
        {
            var c = kind == PrefabBuilder.M_NEON ? red * brightness :
                    kind == PrefabBuilder.M_BULB ? Color.white * light * brightness :
                    new Color(1f, 0.55f, 0.2f) * (down ? 0.25f : steady);
            if (kind == PrefabBuilder.M_COIL && flash > 0f)
                c = Color.Lerp(c, new Color(4f, 4f, 4f), flash);
            // Reads the slot's block before setting the colour, so other properties already on
            // that slot are kept.
            r.GetPropertyBlock(mpb, slot);
            mpb.SetColor("_EmissionColor", c);
            r.SetPropertyBlock(mpb, slot);
        }
        if (spot)
        {
            // The spotlight goes dark whenever the glow brightness is zero.
            spot.enabled = brightness > 0f;
            spot.color = alarm ? new Color(1f, 0.15f, 0.15f) : new Color(1f, 0.35f, 0.85f);
            spot.intensity = alarm ? 2.2f : 1.6f;
        }
    }

    void MusicTick()
    {
        // Plays while moving faster than 0.25 m/s or while locking, descending, lifting or
        // carrying; it is silent in shutdown, stun and Spawn. Exceptions from the music call are
        // swallowed, so Update keeps running.
        if (music == null || !musicSrc) return;
        bool playing = state != State.Disabled && state != State.Stunned &&
            state != State.Spawn && (bodySpeed > 0.25f ||
                state == State.Lock || state == State.Lift ||
                state == State.Carry || state == State.Descend);
        // Pitch rises with the tempo of the moment.
        float speed = state == State.Lock || state == State.Descend ? 1.22f :
                      state == State.Lift || state == State.Carry ? 1.12f : 1f;
        try { music.PlayLoop(playing, 2f, 1.5f, speed, 1f); }
        catch (Exception) { }
    }

    // -------------------------------------------------------- visual rails
    // Lays rail segments along the track the body travels; existing pieces
    // are reused and old ones shrink away.
    void Rails()
    {
        // Aging runs before the early returns, so pieces keep shrinking during Spawn or without a
        // mesh.
        AgeRails();
        if (PrefabBuilder.RailMesh == null || state == State.Spawn)
            return;
        // Rails are laid 0.445 m above the body position.
        var cur = erb.transform.position + Vector3.up * ModelLayout.RailY;
        if (!railStarted)
        {
            railLast = SnapToTrack(cur);
            railStarted = true;
            return;
        }
        float d = Vector3.Distance(cur, railLast);
        // A jump of more than 4 m re-anchors without laying a piece; a move of less than 1.2 m
        // waits.
        if (d > 4f)
        {
            railLast = SnapToTrack(cur);
            return;
        }
        if (d < 1.2f)
            return;
        // Corner to corner, joining existing nodes.
        var to = SnapToNode(cur);
        // An end less than 0.6 m from the start (0.36 squared) lays nothing.
        if ((to - railLast).sqrMagnitude < 0.36f)
            return;
        // A live piece already covering this stretch is refreshed, and the anchor moves onto it.
        var existing = Overlapping(railLast, to);
        if (existing != null)
        {
            existing.used = Time.time;
            railLast = ClosestOn(existing, cur);
            return;
        }

        if (!railRoot)
            railRoot = new GameObject("Pince Rails").transform;
        float len = Vector3.Distance(railLast, to);
        var go = new GameObject("Rail");
        go.transform.SetParent(railRoot, false);
        go.transform.SetPositionAndRotation(railLast,
            Quaternion.LookRotation(to - railLast, Vector3.up));
        go.transform.localScale = new Vector3(1f, 1f, len + 0.04f);
        go.AddComponent<MeshFilter>().sharedMesh = PrefabBuilder.RailMesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = PrefabBuilder.MatsFor(PrefabBuilder.RailMats);
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rails.Add(new RailSeg { a = railLast, b = to, t = go.transform,
                                used = Time.time, len = len + 0.04f });
        // When live pieces exceed CfgRailMax, the least recently used one starts shrinking; at
        // most one starts per new piece.
        int live = 0, oldest = -1;
        for (int i = 0; i < rails.Count; i++)
            if (rails[i].shrink < 0f)
            {
                live++;
                if (oldest < 0 || rails[i].used < rails[oldest].used) oldest = i;
            }
        if (live > Plugin.CfgRailMax.Value && oldest >= 0)
            rails[oldest].shrink = 0f;
        railLast = to;
    }

    // Nearest end of a live segment within 1 m flat and 0.6 m height,
    // so pieces meet on one node.
    Vector3 SnapToNode(Vector3 p)
    {
        // best is a squared flat distance, so the search radius is 1 m. Pieces that are shrinking
        // are ignored.
        float best = 1f;
        var pick = p;
        foreach (var r in rails)
        {
            if (r.shrink >= 0f) continue;
            foreach (var e in new[] { r.a, r.b })
            {
                var d = e - p;
                if (Mathf.Abs(d.y) >= 0.6f) continue;
                float q = new Vector2(d.x, d.z).sqrMagnitude;
                if (q < best) { best = q; pick = e; }
            }
        }
        return pick;
    }

    // Where the pince is running on, if there is track under it.
    Vector3 SnapToTrack(Vector3 p)
    {
        var node = SnapToNode(p);
        // SnapToNode returns p itself when no node is near, so the exact comparison detects that
        // case.
        if (node != p) return node;
        foreach (var r in rails)
        {
            if (r.shrink >= 0f) continue;
            var c = ClosestOn(r, p);
            var d = c - p;
            if (Mathf.Abs(d.y) < 0.6f && new Vector2(d.x, d.z).magnitude < 1f)
                return c;
        }
        return p;
    }

    static Vector3 ClosestOn(RailSeg r, Vector3 p)
    {
        // Projection clamped to the piece. Example: a (0,0,0), b (4,0,0) and p (1,0,3) give
        // (1,0,0). A piece shorter than 1 cm returns a.
        var ab = r.b - r.a;
        float len2 = ab.sqrMagnitude;
        if (len2 < 0.0001f) return r.a;
        return r.a + ab * Mathf.Clamp01(Vector3.Dot(p - r.a, ab) / len2);
    }

    // A piece lying over this stretch from either direction already
    // marks the track.
    RailSeg Overlapping(Vector3 a, Vector3 b)
    {
        var mid = (a + b) * 0.5f;
        var dir = (b - a).normalized;
        foreach (var r in rails)
        {
            if (r.shrink >= 0f) continue;
            var d = r.b - r.a;
            float l2 = d.sqrMagnitude;
            // Directions must be parallel or opposite within |cos| of 0.82, about 35 degrees. The
            // new stretch's midpoint must lie within 1 m flat and 0.6 m height of the piece.
            if (l2 < 0.01f || Mathf.Abs(Vector3.Dot(dir, d / Mathf.Sqrt(l2))) < 0.82f)
                continue;
            var pt = r.a + d * Mathf.Clamp01(Vector3.Dot(mid - r.a, d) / l2);
            var off = mid - pt;
            if (Mathf.Abs(off.y) < 0.6f && new Vector2(off.x, off.z).magnitude < 1f)
                return r;
        }
        return null;
    }

    void AgeRails()
    {
        float life = Plugin.CfgRailLife.Value;
        // Walks backwards so removals do not skip entries. A life of 0 or less turns off
        // time-based aging.
        for (int i = rails.Count - 1; i >= 0; i--)
        {
            var r = rails[i];
            // A piece whose transform was destroyed elsewhere is dropped from the list.
            if (!r.t)
            {
                rails.RemoveAt(i);
                continue;
            }
            if (r.shrink < 0f && life > 0f && Time.time - r.used > life)
                r.shrink = 0f;
            if (r.shrink < 0f)
                continue;
            // Shrinking takes 1.5 s. Example: halfway, at 0.75 s, the piece starts at its midpoint
            // with half its length.
            r.shrink += Time.deltaTime / 1.5f;
            // it shrinks from its start toward its end
            var f = Mathf.Clamp01(r.shrink);
            r.t.position = Vector3.Lerp(r.a, r.b, f);
            r.t.localScale = new Vector3(1f, 1f,
                Mathf.Max(0.001f, r.len * (1f - f)));
            if (r.shrink >= 1f)
            {
                Destroy(r.t.gameObject);
                rails.RemoveAt(i);
            }
        }
    }


}
