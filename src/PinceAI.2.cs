/*
 * Runs a claw enemy that rides under the ceiling. The master client moves it along the NavMesh and
 * picks a player or valuable below it. It lowers its cable, clamps the target with physics forces
 * and carries it to a nearby enemy or to a prize chute shared by all instances. MasterLogic
 * decides the state each Update, and FixedUpdate pulls the held body. State changes, one-shot
 * sounds and the chute position reach other clients through three RPCs. Every client rebuilds the
 * cable, pincers, lights, music and trail rails in LateUpdate from the replicated state.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Pince
{
    public class PinceAI : MonoBehaviour
    {
        // State numbers are part of the network protocol: never reorder them.
        public enum State
        {
            /// <summary>
            /// Values go over the network as plain ints, from SyncState and back through the cast
            /// in PinceStateRPC, so Spawn is 0 and Stunned is 9.
            /// </summary>
            Spawn,
            Patrol,
            Approach,
            Lock,
            Descend,
            Lift,
            Carry,
            Return,
            Disabled,
            Stunned
        }

        /// <summary>
        /// Registry of live instances: Awake adds to it, OnDestroy removes from it, and Existing
        /// prunes entries Unity has already destroyed.
        /// </summary>
        internal static readonly List<PinceAI> All = new List<PinceAI>();

        private const float RestCable = 0.35f;      // rest depth of the cable
        private const float GrabOffset = 0.42f;     // from the head to the pincers' tip
        private const float MinHeight = 1.6f;       // the body never goes lower than this above the floor
        private const float MaxHeight = 6f;         // the body never goes higher than this above the floor
        /// <summary>
        /// CeilingAt returns this when its upward ray finds nothing, so HeightTick aims for 2.9 -
        /// 0.575 = 2.325 m.
        /// </summary>
        private const float NoCeiling = 2.9f;       // without a ceiling above: ride high

        // Material indices in PrefabBuilder.Materials that glow
        private const int MatLed = 2;
        private const int MatCoil = 3;
        private const int MatEye = 4;

        // Events sent to every client
        private const int EventMiss = 1;
        /// <summary>
        /// Event sends one of these. PinceEventRPC plays the Win sound for EventWin and the Miss
        /// sound for any other value.
        /// </summary>
        private const int EventWin = 2;

        private Enemy enemy;
        private PhotonView photonView;
        private EnemyHealth health;
        private EnemyRigidbody erb;
        /// <summary>
        /// Follow target of the enemy rigidbody: HeightTick writes the ride height into its local
        /// Y, which is how the body is lifted above the agent.
        /// </summary>
        private Transform follow;
        private Transform visuals;
        private Transform model;
        private Transform carriage;
        private Transform cable;
        private Transform head;
        private readonly Transform[] prongs = new Transform[3];
        private Transform particles;
        /// <summary>
        /// Each entry is a renderer, a material slot on it, and the matched index in
        /// PrefabBuilder.Materials; Awake fills it and Animate rewrites the emission of every entry
        /// each frame.
        /// </summary>
        private readonly List<(Renderer r, int slot, int matIndex)> glow = new List<(Renderer, int, int)>();
        private MaterialPropertyBlock mpb;
        private Light spot;
        private AudioSource musicSrc;
        private Sound music;
        private int ceilMask;  // level geometry for the ceiling and floor raycasts
        private int losMask;   // visibility: not players, valuables or enemies
        /// <summary>
        /// False when any required transform was not found; Update, LateUpdate and FixedUpdate then
        /// do nothing.
        /// </summary>
        private bool ready;

        // State (decided by the Master).
        public State state = State.Spawn;
        /// <summary>
        /// Set by ApplyState on every state entry; the matching case in MasterLogic clears it on
        /// its first frame to run one-time setup.
        /// </summary>
        private bool stateImpulse = true;
        /// <summary>
        /// Per-state countdown, set on entry by the state's setup block and decremented only while
        /// the state checks it.
        /// </summary>
        private float stateTimer;
        /// <summary>
        /// Seconds since entering the state: MasterLogic advances it on the master and Animate on
        /// other clients; it drives the lock beeps and the shutdown blink.
        /// </summary>
        private float stateTime;
        private PlayerAvatar victim;          // player being targeted (when the target is a person)
        private PhysGrabObject prize;         // OR valuable being targeted (when it is a prize)
        private Vector3 descendPoint;
        /// <summary>
        /// Cable length for the descent, computed in Lock and replicated so every client extends
        /// the cable to the same depth.
        /// </summary>
        private float descendDepth = 1f;
        private float rescueTimer;
        private float embeddedTime;
        /// <summary>
        /// Time.time before which Patrol does not look for targets; several exits push it forward.
        /// </summary>
        private float cooldownUntil;
        private float scanTimer;
        private float pathTimer;
        /// <summary>
        /// Speed multiplier for GoTo: 0.05 while the body is still well above the ride height
        /// ahead, otherwise 1.
        /// </summary>
        private float heightGate = 1f;
        /// <summary>
        /// Ride height of the body above the agent's own position, kept between MinHeight and
        /// MaxHeight.
        /// </summary>
        private float height = 2.2f;

        // Held state
        private float tug;
        private bool holding;
        private Vector3 dest;
        /// <summary>
        /// Height of the target's centre at the moment of the grab; a fake grab slips once the
        /// catch rises slipLift above it.
        /// </summary>
        private float grabY;
        private float slipLift;
        private bool fakeGrab;

        // Animation
        private float cableLen = RestCable;
        private float openDeg = 18f;
        private Vector3 patrolPoint;

        // Fall damage
        private PlayerAvatar dropped;
        private float droppedTime;
        private int droppedDamage;
        private float losLostTime;

        // Prize chute: placed far from the truck
        private static Vector3 chutePos;
        /// <summary>
        /// Static, so all instances share one chute; chuteLevel records which LevelGenerator it was
        /// chosen for, so a new level picks a new spot.
        /// </summary>
        private static bool hasChute;
        private static LevelGenerator chuteLevel;

        // Sounds
        private float bodySpeed;
        private float flash;
        private int beeps;

        // Detail rails: laid along the walked route
        private readonly HashSet<Vector3Int> railCells = new HashSet<Vector3Int>();
        private Vector3 lastPos;
        private Vector3 swing;
        private GameObject chuteGo;
        private Transform railRoot;
        private Vector3 railLast;
        private bool railStarted;
        private int railCount;

        // Quiet spawn: whoever spawns this prefab directly sets this first
        internal static float SkipTeleportUntil;

        /// <summary>
        /// Returns the first live instance, or null when none remain.
        /// </summary>
        internal static PinceAI Existing()
        {
            All.RemoveAll(a => a == null);
            return All.Count > 0 ? All[0] : null;
        }

        private static bool MP => GameManager.Multiplayer();
        private static bool Master => SemiFunc.IsMasterClientOrSingleplayer();

        /// <summary>
        /// Resolves the prefab by child names: the parent holds "Rigidbody" and "Visuals", the
        /// grandparent holds "Particles". Each found part is read under "PinceModel".
        /// </summary>
        private void Awake()
        {
            enemy = GetComponent<Enemy>();
            photonView = GetComponent<PhotonView>();
            health = GetComponent<EnemyHealth>();
            erb = transform.parent.Find("Rigidbody").GetComponent<EnemyRigidbody>();
            follow = erb ? erb.followTarget : null;

            Transform parent = transform.parent;
            visuals = parent.Find("Visuals");
            model = visuals ? visuals.Find("PinceModel") : null;
            particles = parent.parent.Find("Particles");

            if (model)
            {
                carriage = model.Find("carriage");
                cable = carriage ? carriage.Find("cable") : null;
                head = carriage ? carriage.Find("head") : null;
                for (int i = 0; i < 3; i++)
                    prongs[i] = head ? head.Find("prong" + i.ToString()) : null;
                spot = model.GetComponentInChildren<Light>(true);
                Transform musicHolder = model.Find("Pince Music");
                musicSrc = musicHolder ? musicHolder.GetComponent<AudioSource>() : null;

                // A slot glows only when its material is the same instance as entry 2, 3 or 4 of
                // PrefabBuilder.Materials; IndexOf gives -1 for anything else.
                foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material[] mats = r.sharedMaterials;
                    for (int s = 0; s < mats.Length; s++)
                    {
                        int m = Array.IndexOf(PrefabBuilder.Materials, mats[s]);
                        if (m == MatLed || m == MatCoil || m == MatEye)
                            glow.Add((r, s, m));
                    }
                }
            }
            // One property block is reused for every glow write in Animate.
            mpb = new MaterialPropertyBlock();

            EnemyStateSpawn spawnState = GetComponent<EnemyStateSpawn>();
            // OnSpawn, OnHurt and OnDeath are only reached through these listeners, so a missing
            // component leaves that reaction out.
            if (spawnState)
                spawnState.OnSpawn.AddListener(new UnityEngine.Events.UnityAction(OnSpawn));
            if (health)
            {
                health.onHurt.AddListener(new UnityEngine.Events.UnityAction(OnHurt));
                health.onDeath.AddListener(new UnityEngine.Events.UnityAction(OnDeath));
            }

            // Ceiling detection: the body's own shapes and those of enemy/player
            // ragdolls are not a ceiling.
            int self = 1 << erb.gameObject.layer;
            foreach (Collider col in erb.GetComponentsInChildren<Collider>(true))
                self |= 1 << col.gameObject.layer;
            int ent = LayerMask.GetMask("Player", "PhysGrabObject", "PhysGrabObjectCart",
                "PhysGrabObjectHinge", "Enemy", "Ragdoll", "Triggers");
            // ceilMask also drops players, grabbable objects, carts, hinges, enemies, ragdolls and
            // triggers, leaving level geometry. losMask drops only players, grabbable objects and
            // enemies, so the other layers in the vision mask still block sight.
            ceilMask = SemiFunc.LayerMaskGetVisionObstruct() & ~self & ~ent;
            losMask = SemiFunc.LayerMaskGetVisionObstruct() & ~self
                & ~LayerMask.GetMask("Player", "PhysGrabObject", "Enemy");

            ready = follow && model && carriage && cable && head && prongs[2];
            if (!ready)
                Plugin.Log.LogError("PinceAI: hierarchy incomplete, behaviour disabled.");

            if (Sounds.Music != null && musicSrc)
            {
                // Wraps the shared music clips around this object's own AudioSource; it stays null
                // when either is missing, and MusicTick then returns at once.
                music = new Sound
                {
                    Sounds = Sounds.Music.Sounds,
                    Type = default(AudioManager.AudioType),
                    Volume = 0.45f,
                    VolumeRandom = 0f,
                    Pitch = 1f,
                    PitchRandom = 0f,
                    SpatialBlend = 1f, // 3D
                    Doppler = 0f,
                    ReverbMix = 1f,
                    FalloffMultiplier = 1f,
                    OffscreenVolume = 1f,
                    OffscreenFalloff = 1f,
                    LowPassIgnoreColliders = new List<Collider>(),
                    Source = musicSrc
                };
            }
            All.Add(this);
        }

        private void Start()
        {
            if (musicSrc && AudioManager.instance)
                musicSrc.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }

        /// <summary>
        /// Destroys the chute object and rails this instance built; the static chute position
        /// stays, so a later instance on the same level reuses it.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            if (chuteGo)
                Destroy(chuteGo);
            if (railRoot)
                Destroy(railRoot.gameObject);
        }

        /// <summary>
        /// Resets lastPos so the first velocity in Animate is not one large jump, and clears
        /// railStarted so rails restart at the current spot.
        /// </summary>
        private void OnEnable()
        {
            if (erb)
                lastPos = erb.transform.position;
            railStarted = false;
        }

        // ===== Update: authoritative logic + local cosmetics =====

        private void Update()
        {
            if (!ready)
                return;
            // Only the master runs the state machine; other clients take states from
            // PinceStateRPC.
            if (Master)
                MasterLogic(Time.deltaTime);
            // Renewed every frame with a 1 s duration, so the held local player cannot use special
            // grab powers until about a second after Lift or Carry ends.
            if (victim && victim.isLocal && (state == State.Lift || state == State.Carry) && victim.physGrabber)
                victim.physGrabber.OverrideDisableSpecialGrabPowers(1f);
            MusicTick();
        }

        // Teleports and NavMesh corrections move the body after Update: the body
        // is read here, once it is already in place.
        private void LateUpdate()
        {
            if (!ready)
                return;
            // Visuals copy the body's position and yaw only, so pitch and roll of the rigidbody
            // never tilt the model.
            visuals.position = erb.transform.position;
            visuals.rotation = Quaternion.Euler(0f, erb.transform.eulerAngles.y, 0f);
            Animate(Time.deltaTime);
            Rails();
        }

        // ===== Physics: tug of war on whoever is clamped (Master only) =====

        private void FixedUpdate()
        {
            if (!ready || !Master || !holding)
                return;

            // Point the held thing is pulled to: GrabOffset below the animated head position,
            // swing included.
            Vector3 anchor = HeadTarget() + Vector3.down * GrabOffset;

            if (victim)
            {
                PlayerTumble t = victim.tumble;
                if (!t)
                    return;
                // Every override below uses a short duration and is renewed each physics step, so
                // it lapses shortly after holding stops.
                if (!t.isTumbling)
                    t.TumbleRequest(true, false);
                t.TumbleOverrideTime(1f);
                victim.FallDamageResetSet(0.1f);
                t.physGrabObject.OverrideMass(1f, 0.1f);
                t.physGrabObject.OverrideAngularDrag(2f, 0.1f);
                t.physGrabObject.OverrideDrag(1f, 0.1f);
                t.OverrideEnemyHurt(0.1f);

                // Halves the pull while any player grabs the victim: with f = 0.5 both the follow
                // strength and the applied impulse are halved, which lets teammates drag back.
                float f = t.physGrabObject.playerGrabbing.Count > 0 ? 0.5f : 1f;
                Vector3 force = SemiFunc.PhysFollowPosition(t.transform.position, anchor, t.rb.linearVelocity, 10f * f);
                // Impulse on a mass overridden to 1. With fixedDeltaTime 0.02 and f = 1 the force
                // is scaled by 0.2.
                t.rb.AddForce(force * (10f * Time.fixedDeltaTime * f), ForceMode.Impulse);
            }
            else if (prize && prize.rb)
            {
                // Valuables lose gravity and are pushed with VelocityChange, so their real mass
                // does not change how fast they follow.
                prize.OverrideZeroGravity(0.1f);
                prize.OverrideDrag(1f, 0.1f);
                prize.OverrideAngularDrag(2f, 0.1f);

                float f = prize.playerGrabbing.Count > 0 ? 0.5f : 1f;
                Vector3 force = SemiFunc.PhysFollowPosition(prize.midPoint, anchor, prize.rb.linearVelocity, 10f * f);
                prize.rb.AddForce(force * (10f * Time.fixedDeltaTime * f), ForceMode.VelocityChange);
            }
        }

        // ===== Logic =====

        private void MasterLogic(float dt)
        {
            stateTime += dt;

            // Height and landing damage are handled every frame whatever the state.
            HeightTick(dt);
            LandingTick();

            // The base game may stun it (flashlight, stun battery): let go and knock it out
            if (enemy.IsStunned() && state != State.Stunned && state != State.Disabled)
            {
                // Releases with damage allowed, so a player dropped by the stun can still take
                // fall damage.
                Release(true);
                SetState(State.Stunned);
            }

            // The catch died, was disabled or was deactivated: it lets go without fall damage and
            // retracts.
            if (holding && !HeldValid())
            {
                Release(false);
                SetState(State.Return);
            }

            Face(dt);

            switch (state)
            {
                case State.Spawn:
                    // Stands still for 1.2 s, then starts patrolling.
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        stateTimer = 1.2f;
                    }
                    Halt();
                    if ((stateTimer -= dt) <= 0f)
                        SetState(State.Patrol);
                    break;

                // Keeps a point for 25 s or until within 1.5 m of it, then picks another. Once the
                // cooldown has passed, it scans for targets every 0.4 s.
                case State.Patrol:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        stateTimer = 25f;
                        patrolPoint = PickPatrolPoint();
                    }
                    GoTo(patrolPoint, dt, 1f);
                    if ((stateTimer -= dt) <= 0f || Flat(patrolPoint - transform.position).magnitude < 1.5f)
                    {
                        stateTimer = 25f;
                        patrolPoint = PickPatrolPoint();
                    }
                    if (Time.time >= cooldownUntil && (scanTimer -= dt) <= 0f)
                    {
                        scanTimer = 0.4f;
                        if (PickTarget())
                            SetState(State.Approach);
                    }
                    break;

                // Gives up after 12 s, on an invalid target, or beyond range × MinHeight
                // horizontally (10 m range gives 16 m). Each give-up adds a 2 s cooldown.
                case State.Approach:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        stateTimer = 12f;
                        losLostTime = 0f;
                    }
                    if (!TargetValid() || (stateTimer -= dt) <= 0f
                        || Flat(TargetCenter() - erb.transform.position).magnitude > Plugin.CfgTargetRange.Value * MinHeight)
                    {
                        ClearTarget();
                        cooldownUntil = Time.time + 2f;
                        SetState(State.Patrol);
                    }
                    else
                    {
                        // Losing sight only gives up when it lasts more than a few seconds
                        if (!Visible(TargetCenter()))
                        {
                            // Sight must be lost for over 3 s in a row; any frame with sight
                            // resets the count.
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
                        // Within 0.6 m horizontally the claw is above the target and starts the
                        // lock countdown.
                        if (Flat(TargetCenter() - erb.transform.position).magnitude < 0.6f)
                            SetState(State.Lock);
                    }
                    break;

                case State.Lock:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        stateTimer = Plugin.CfgLockTime.Value;
                    }
                    if (!TargetValid())
                    {
                        ClearTarget();
                        SetState(State.Patrol);
                    }
                    else
                    {
                        GoTo(TargetCenter(), dt, 1f);
                        if ((stateTimer -= dt) <= 0f)
                        {
                            // Worked example: CableTop at y 2.86, target centre at 0.9 on a floor
                            // at 0. grabHigh is max(0.9, 0.55) = 0.9, so depth = 2.86 - (0.9 +
                            // 0.42) = 1.54, within the 0.35 to 14 clamp.
                            descendPoint = TargetCenter();
                            float floor = FloorY(descendPoint, 3f);
                            float grabHigh = Mathf.Max(descendPoint.y, floor + 0.55f);
                            descendDepth = Mathf.Clamp(CableTop().y - (grabHigh + GrabOffset),
                                RestCable, 14f);
                            Halt();
                            SetState(State.Descend);
                        }
                    }
                    break;

                case State.Descend:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        // Expected descent time plus 0.6 s slack: a depth of 1.54 at 2 m/s gives
                        // 1.37 s. If the cable never reaches the depth, TryGrab still runs when
                        // this expires.
                        stateTimer = descendDepth / Plugin.CfgDescendSpeed.Value + 0.6f;
                    }
                    Halt();
                    // cableLen grows in Animate during LateUpdate, so this check sees the length
                    // from the previous frame.
                    if (cableLen >= descendDepth - 0.03f || (stateTimer -= dt) <= 0f)
                        TryGrab();
                    break;

                case State.Lift:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        stateTimer = 8f;
                    }
                    Halt();
                    // A fake grab slips once the catch has risen 1 to 1.5 m above where it was
                    // taken.
                    if (fakeGrab && HeldCenter().y > grabY + slipLift)
                    {
                        Plugin.Log.LogInfo("[Pince] The catch slips out (arcade miss).");
                        Release(true);
                        Event(EventMiss);
                        cooldownUntil = Time.time + Plugin.CfgCooldown.Value * 0.5f;
                        SetState(State.Return);
                    }
                    else if (!TugTick(dt) && ((cableLen <= CarryDepth() + 0.05f) || (stateTimer -= dt) <= 0f))
                        SetState(State.Carry);
                    break;

                case State.Carry:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        stateTimer = 18f;
                    }
                    if (!TugTick(dt))
                    {
                        int grabbers = Grabbers();
                        // Each grabbing player slows the carry. With slowdown 0.3 and two grabbers
                        // the factor is 1 - 0.6 = 0.4, and it never drops below 0.15.
                        GoTo(dest, dt, Mathf.Max(0.15f, 1f - Plugin.CfgTugSlowdown.Value * grabbers));
                        // Delivered within 1 m of the destination or after 18 s, whichever comes
                        // first.
                        if (Flat(dest - erb.transform.position).magnitude < 1f
                            || (stateTimer -= dt) <= 0f)
                        {
                            Plugin.Log.LogInfo("[Pince] Prize delivered.");
                            Release(true);
                            Event(EventWin);
                            SetState(State.Return);
                        }
                    }
                    break;

                case State.Return:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        stateTimer = 1.5f;
                    }
                    Halt();
                    // Needs both 1.5 s and the cable retracted to 0.4 m before patrolling again.
                    if ((stateTimer -= dt) <= 0f && cableLen <= 0.4f)
                        SetState(State.Patrol);
                    break;

                case State.Disabled:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        stateTimer = Plugin.CfgDisableTime.Value;
                    }
                    Halt();
                    if ((stateTimer -= dt) <= 0f)
                    {
                        cooldownUntil = Time.time + 2f;
                        SetState(State.Return);
                    }
                    break;

                // No timer: it stays knocked out until the base game's stun ends.
                case State.Stunned:
                    if (stateImpulse)
                        stateImpulse = false;
                    Halt();
                    if (!enemy.IsStunned())
                        SetState(State.Return);
                    break;
            }
        }

        // ===== Ceilings =====

        private float CeilingAt(Vector3 p)
        {
            bool back = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                if (Physics.Raycast(p + Vector3.up * 0.6f, Vector3.up, out RaycastHit hit, 10f,
                    ceilMask, QueryTriggerInteraction.Ignore))
                    return hit.point.y - p.y;
            }
            finally
            {
                Physics.queriesHitBackfaces = back;
            }
            return NoCeiling;
        }

        // Height of the floor below the point
        private float FloorY(Vector3 p, float max)
        {
            if (Physics.Raycast(p + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, max + 20f,
                ceilMask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return p.y - max;
        }

        /// <summary>
        /// Sets the ride height from the ceiling at the body and ahead of it, slows the body while
        /// it is too high, and every 0.2 s rescues a body found inside or above geometry.
        /// </summary>
        private void HeightTick(float dt)
        {
            Vector3 p = transform.position;
            float ceil = CeilingAt(p);

            // Ahead too: it starts lowering before it reaches a lower ceiling.
            float cmax = ceil;
            Vector3 ahead = enemy.NavMeshAgent.AgentVelocity;
            ahead.y = 0f;
            if (ahead.sqrMagnitude > 0.01f)
            {
                Vector3 dir = ahead.normalized;
                float dist = 2.4f;
                // The lookahead is 2.4 m, shortened to where the NavMesh ends in that direction.
                // Samples are taken every 0.6 m, so a full 2.4 m checks 0.6, 1.2, 1.8 and 2.4 m.
                if (NavMesh.Raycast(p, p + dir * dist, out NavMeshHit mh, NavMesh.AllAreas))
                    dist = mh.distance;
                for (float s = 0.6f; s <= dist + 0.01f; s += 0.6f)
                    cmax = Mathf.Min(cmax, CeilingAt(p + dir * s));
            }

            // 0.535 m is the body centre's height (the same offset as bodyC) plus 0.04 m
            // clearance. A 3 m ceiling gives 3 - 0.575 = 2.425 m.
            float target = Mathf.Clamp(ceil - 0.535f - 0.04f, MinHeight, MaxHeight);
            float aheadTarget = Mathf.Clamp(cmax - 0.535f - 0.04f, MinHeight, MaxHeight);
            target = Mathf.Min(target, aheadTarget);
            // Fast drop, slow climb: no yo-yo
            height = Mathf.MoveTowards(height, target, (target < height ? 6f : 1.5f) * dt);
            follow.localPosition = new Vector3(0f, height, 0f);

            // While the body is still well above the height ahead, it nearly stops
            float rise = erb.transform.position.y - p.y;
            heightGate = rise > aheadTarget + 0.3f ? 0.05f : 1f;

            // Overlap rescue, checked every 0.2 s
            if ((rescueTimer -= dt) > 0f)
                return;
            rescueTimer = 0.2f;

            // Casts from 0.3 m above the agent up to the body centre; a hit means geometry lies
            // between floor and body, and the new height puts the centre 0.1 m under the hit.
            Vector3 bodyC = erb.transform.position + Vector3.up * 0.535f;
            Vector3 column = new Vector3(bodyC.x, p.y + 0.3f, bodyC.z);
            bool rescue = false;
            float newHeight = height;
            bool back = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                if (bodyC.y > column.y
                    && Physics.Linecast(column, bodyC, out RaycastHit hit, ceilMask, QueryTriggerInteraction.Ignore))
                {
                    rescue = true;
                    newHeight = hit.point.y - p.y - 0.535f - 0.1f;
                }
            }
            finally
            {
                Physics.queriesHitBackfaces = back;
            }
            // Stuck inside geometry for a while: pulled down
            if (!rescue && Physics.CheckSphere(erb.transform.position, 0.14f, ceilMask, QueryTriggerInteraction.Ignore))
            {
                if ((embeddedTime += 0.2f) >= 0.6f)
                {
                    rescue = true;
                    newHeight = Mathf.Min(height, rise) - 0.4f;
                }
            }
            else
                embeddedTime = 0f;
            if (!rescue)
                return;
            embeddedTime = 0f;
            newHeight = Mathf.Clamp(newHeight, MinHeight, MaxHeight);
            // A rescue is applied only when it lowers the body by at least 0.2 m; it then
            // teleports the rigidbody to the new follow height.
            if (rise - newHeight < 0.2f)
                return;
            height = newHeight;
            follow.localPosition = new Vector3(0f, height, 0f);
            erb.Teleport();
            Plugin.Log.LogWarning(string.Format(
                "[Pince] Body was inside/above a ceiling: put back at {0:0.00} m above its floor.", height));
        }

        // ===== Movement (NavMesh) =====

        private void GoTo(Vector3 p, float dt, float speedFactor)
        {
            // The path is only recalculated every 0.3 s
            if ((pathTimer -= dt) <= 0f)
            {
                pathTimer = 0.3f;
                // Snaps the goal to the NavMesh within 2.5 m at the agent's own height, since p
                // may be a target's centre in mid-air.
                if (NavMesh.SamplePosition(new Vector3(p.x, transform.position.y, p.z), out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
                    p = hit.position;
                enemy.NavMeshAgent.SetDestination(p);
            }
            // Speed combines the configured rail speed, the caller's factor and the height gate;
            // acceleration is three times the rail speed.
            float speed = Plugin.CfgRailSpeed.Value * speedFactor * heightGate;
            enemy.NavMeshAgent.OverrideAgent(speed, Plugin.CfgRailSpeed.Value * 3f, 0.4f);
        }

        private void Halt()
        {
            enemy.NavMeshAgent.Stop(0.2f);
        }

        // It faces where it walks.
        private void Face(float dt)
        {
            // Not turned while shut down, stunned, spawning or descending, so the cable keeps its
            // heading over the target.
            if (state == State.Disabled || state == State.Stunned || state == State.Descend || state == State.Spawn)
                return;
            Vector3 v = enemy.NavMeshAgent.AgentVelocity;
            v.y = 0f;
            // Ignores speeds under 0.2 m/s so it does not spin while stopping.
            if (v.sqrMagnitude < 0.04f)
                return;
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(v.normalized, Vector3.up), 1f - Mathf.Exp(-4f * dt));
        }

        // Patrol point: nodes of the route, with headroom and away from where it is now.
        private Vector3 PickPatrolPoint()
        {
            List<LevelPoint> pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (pts == null || pts.Count == 0)
                return transform.position;
            Vector3 best = transform.position;
            float bestScore = float.MinValue;
            for (int i = 0; i < 10; i++)
            {
                LevelPoint lp = pts[UnityEngine.Random.Range(0, pts.Count)];
                if (!lp || lp.Truck)
                    continue;
                Vector3 c = lp.transform.position;
                float dist = Vector3.Distance(c, transform.position);
                if (dist < 6f)
                    continue;
                float score = Mathf.Min(CeilingAt(c), MaxHeight) + UnityEngine.Random.Range(0f, 1.5f)
                    - (dist > 45f ? 3f : 0f);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }
            return best;
        }

        // ===== Target selection (Master only) =====

        private bool PickTarget()
        {
            Vector3 pos = erb.transform.position;
            float range = Plugin.CfgTargetRange.Value;

            // Closest living player below it, in range and in sight
            PlayerAvatar player = null;
            float best = float.MaxValue;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!ValidPlayer(p))
                    continue;
                Vector3 c = p.transform.position + Vector3.up * 0.9f;
                float d = Flat(c - pos).magnitude;
                // !(d < best) keeps the first of equally near players and rejects any NaN
                // distance.
                if (d > range || c.y > pos.y - 0.3f || !(d < best) || !Visible(c))
                    continue;
                player = p;
                best = d;
            }

            // Heaviest valuable below it, in range and in sight
            PhysGrabObject obj = null;
            float mass = 0f;
            if (ValuableDirector.instance && ValuableDirector.instance.valuableList != null)
                foreach (ValuableObject v in ValuableDirector.instance.valuableList)
                {
                    if (!v || !v.gameObject.activeInHierarchy || !v.physGrabObject || !v.physGrabObject.rb)
                        continue;
                    PhysGrabObject o = v.physGrabObject;
                    Vector3 c = o.midPoint;
                    if (Flat(c - pos).magnitude > range || c.y > pos.y - 0.5f)
                        continue;
                    float m = o.rb.mass;
                    // Strictly heavier only, so of equal masses the first in the list wins.
                    if (m <= mass || !Visible(c))
                        continue;
                    obj = o;
                    mass = m;
                }
            if (!player && !obj)
                return false;

            // With both candidates, the player is chosen when a 0 to 99 roll is under the
            // preference: a preference of 30 picks the player 30 times in 100.
            bool byPlayer = player
                && (!obj || UnityEngine.Random.Range(0, 100) < Plugin.CfgPlayerPreference.Value);
            victim = byPlayer ? player : null;
            prize = byPlayer ? null : obj;
            Plugin.Log.LogInfo("[Pince] Target: " + (victim
                ? "player " + victim.playerName
                : "valuable " + prize.name + string.Format(" ({0:0.0} kg)", mass)));
            return true;
        }

        /// <summary>
        /// Temporarily enables backface hits for the linecast and restores the previous global
        /// setting afterwards.
        /// </summary>
        private static bool ClearLine(Vector3 a, Vector3 b, int mask)
        {
            bool back = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                return !Physics.Linecast(a, b, mask, QueryTriggerInteraction.Ignore);
            }
            finally
            {
                Physics.queriesHitBackfaces = back;
            }
        }

        private bool Visible(Vector3 p)
        {
            // Sight is checked from 0.25 m under the body.
            return ClearLine(erb.transform.position + Vector3.down * 0.25f, p, losMask);
        }

        /// <summary>
        /// A victim, when set, decides validity; otherwise a prize is valid while its object is
        /// active.
        /// </summary>
        private bool TargetValid()
        {
            return victim ? ValidPlayer(victim)
                : prize != null && prize.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// A tumbling player is tracked by the tumble body, which is what the claw actually pulls.
        /// A standing one is tracked 0.9 m above their feet. With no target it returns the body
        /// position.
        /// </summary>
        private Vector3 TargetCenter()
        {
            if (victim)
                return victim.tumble && victim.tumble.isTumbling
                    ? victim.tumble.transform.position
                    : victim.transform.position + Vector3.up * 0.9f;
            if (!prize)
                return erb.transform.position;
            return prize.midPoint;
        }

        private Vector3 HeldCenter()
        {
            return TargetCenter();
        }

        private void ClearTarget()
        {
            victim = null;
            prize = null;
            holding = false;
            SyncState();
        }

        /// <summary>
        /// Same as TargetValid but also needs the victim's tumble component, which FixedUpdate
        /// pulls on.
        /// </summary>
        private bool HeldValid()
        {
            return victim ? ValidPlayer(victim) && victim.tumble : prize != null && prize.gameObject.activeInHierarchy;
        }

        private int Grabbers()
        {
            if (victim && victim.tumble)
                return victim.tumble.physGrabObject.playerGrabbing.Count;
            return prize ? prize.playerGrabbing.Count : 0;
        }

        /// <summary>
        /// Catches when the claw tip is within 0.9 m of a player's centre or 0.8 m of a valuable's.
        /// Otherwise it clears the target, signals a miss and adds a 3 s cooldown.
        /// </summary>
        private void TryGrab()
        {
            Vector3 anchor = HeadTarget() + Vector3.down * GrabOffset;
            if (!TargetValid()
                || Vector3.Distance(anchor, TargetCenter()) >= (victim ? 0.9f : 0.8f))
            {
                Plugin.Log.LogInfo("[Pince] Whiff: the target moved away.");
                ClearTarget();
                Event(EventMiss);
                cooldownUntil = Time.time + 3f;
                SetState(State.Return);
                return;
            }

            holding = true;
            tug = 0f;
            // Rolls the arcade miss as a percentage; the destination is chosen now and kept for
            // the whole carry.
            fakeGrab = UnityEngine.Random.Range(0, 100) < Plugin.CfgMissChance.Value;
            grabY = TargetCenter().y;
            slipLift = UnityEngine.Random.Range(1f, 1.5f);
            dest = PickDestination();
            Plugin.Log.LogInfo(string.Format("[Pince] Caught {0}{1}, destination {2}.",
                victim ? victim.playerName : prize.name, fakeGrab ? " (will slip)" : "", dest));
            SetState(State.Lift);
        }

        // Over another enemy if there is one close by; otherwise the prize chute.
        private Vector3 PickDestination()
        {
            Vector3 pos = erb.transform.position;
            float r = Plugin.CfgMonsterRange.Value;

            Enemy pick = null;
            if (EnemyDirector.instance != null)
                foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned)
                {
                    if (!ep || !ep.Spawned || !ep.Enemy || ep.Enemy == enemy || ep.GetComponentInChildren<PinceAI>())
                        continue;
                    if (ep.Enemy.Health && ep.Enemy.Health.dead)
                        continue;
                    Vector3 ec = ep.Enemy.CenterTransform
                        ? ep.Enemy.CenterTransform.position : ep.Enemy.transform.position;
                    float d = Flat(ec - pos).magnitude;
                    if (d < 3f || d >= r)
                        continue;
                    r = d;
                    pick = ep.Enemy;
                }
            if (pick)
            {
                // Next to the enemy, on the side of the body
                Vector3 epos = pick.CenterTransform ? pick.CenterTransform.position : pick.transform.position;
                // Aims 1.5 m from that enemy on the side facing the claw, snapped to the NavMesh
                // within 3 m, or the enemy itself when no mesh is near.
                Vector3 away = epos + Flat(pos - epos).normalized * 1.5f;
                Plugin.Log.LogInfo("[Pince] Taking it to " + pick.EnemyParent.enemyName);
                return NavMesh.SamplePosition(away, out NavMeshHit hit, 3f, NavMesh.AllAreas)
                    ? hit.position : epos;
            }

            // With no enemy and no chute the destination is its own current position.
            if (!hasChute)
                return transform.position;
            return chutePos;
        }

        // The team wins the tug once enough players hold on long enough
        private bool TugTick(float dt)
        {
            if (Grabbers() >= Plugin.CfgTugPlayers.Value)
                tug += dt;
            else
                tug = Mathf.Max(0f, tug - dt * 0.5f);
            if (tug < Plugin.CfgTugTime.Value)
                return false;
            Plugin.Log.LogInfo("[Pince] Tug of war won by the team: it lets go.");
            Release(true);
            Event(EventMiss);
            cooldownUntil = Time.time + Plugin.CfgCooldown.Value;
            SetState(State.Return);
            return true;
        }

        /// <summary>
        /// Drops whatever is held. A player can be marked for landing damage, and any real hold
        /// adds a cooldown.
        /// </summary>
        private void Release(bool allowDamage)
        {
            if (victim && holding && victim.tumble)
            {
                PlayerTumble t = victim.tumble;
                // Fall height is the tumble body minus 0.9 m minus the floor below it. Damage
                // needs at least 2 m, no player grabbing the victim and allowDamage. At 5 per
                // metre, a 4.2 m drop gives 21 before the min and max clamp.
                float height = t.transform.position.y - 0.9f - FloorY(t.transform.position, 20f);
                t.TumbleOverrideTime(1.5f);
                if (allowDamage && t.physGrabObject.playerGrabbing.Count == 0 && height >= 2f)
                {
                    victim.FallDamageResetSet(3f);
                    dropped = victim;
                    droppedTime = Time.time;
                    droppedDamage = Mathf.Clamp(Mathf.RoundToInt(height * Plugin.CfgFallDmgPerMeter.Value),
                        Plugin.CfgFallDmgMin.Value, Plugin.CfgFallDmgMax.Value);
                    Plugin.Log.LogInfo(string.Format("[Pince] Dropped {0} from {1:0.0} m: {2} damage on landing.",
                        victim.playerName, height, droppedDamage));
                }
            }

            // Only a release that was holding extends the cooldown, and it never shortens one
            // already set.
            if (holding)
                cooldownUntil = Mathf.Max(cooldownUntil, Time.time + Plugin.CfgCooldown.Value);

            victim = null;
            prize = null;
            holding = false;
            tug = 0f;
            SyncState();
        }

        /// <summary>
        /// Landing means more than 0.3 s after the drop with vertical speed above -0.6 m/s; after 4
        /// s damage is dealt anyway. A dropped player who is no longer valid takes none.
        /// </summary>
        private void LandingTick()
        {
            if (!dropped)
                return;
            float dt = Time.time - droppedTime;
            bool landed = dt > 0.3f && dropped.tumble && dropped.tumble.rb
                && dropped.tumble.rb.linearVelocity.y > -0.6f;
            if (!landed && dt < 4f)
                return;
            if (ValidPlayer(dropped))
                dropped.playerHealth.HurtOther(droppedDamage, dropped.transform.position, false,
                    SemiFunc.EnemyGetIndex(enemy), false);
            dropped = null;
        }

        /// <summary>
        /// Cable length that puts the catch's centre CarryHeight above the floor under the agent.
        /// With CableTop at 2.86, floor 0 and carry height 1: 2.86 - 1.42 = 1.44. Never shorter
        /// than 0.9 m with a prize or RestCable with a player.
        /// </summary>
        private float CarryDepth()
        {
            Vector3 top = CableTop();
            float carryY = FloorY(transform.position + Vector3.up * 0.2f, 2f) + Plugin.CfgCarryHeight.Value + GrabOffset;
            return Mathf.Max(prize ? 0.9f : RestCable, top.y - carryY);
        }

        // ===== State sync =====

        private void SetState(State s)
        {
            if (s == state)
                return;
            ApplyState(s);
            SyncState();
        }

        /// <summary>
        /// Sends -1 for a missing victim or prize. Only others receive it, since the master already
        /// holds this state.
        /// </summary>
        private void SyncState()
        {
            int victimId = victim ? victim.photonView.ViewID : -1;
            int prizeId = prize && prize.photonView ? prize.photonView.ViewID : -1;
            if (MP)
                photonView.RPC("PinceStateRPC", RpcTarget.Others,
                    (int)state, victimId, prizeId, holding, descendPoint, descendDepth);
        }

        /// <summary>
        /// Accepts only messages from the master, rebuilds targets from their view IDs, and calls
        /// ApplyState only on a real change so entry sounds are not replayed.
        /// </summary>
        [PunRPC]
        private void PinceStateRPC(int s, int victimId, int prizeId, bool hold, Vector3 point, float depth,
            PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
                return;
            victim = null;
            prize = null;
            if (victimId >= 0)
            {
                PhotonView view = PhotonView.Find(victimId);
                if (view)
                    victim = view.GetComponent<PlayerAvatar>();
            }
            if (prizeId >= 0)
            {
                PhotonView view = PhotonView.Find(prizeId);
                if (view)
                    prize = view.GetComponent<PhysGrabObject>();
            }
            holding = hold;
            descendPoint = point;
            descendDepth = depth;
            if (s != (int)state)
                ApplyState((State)s);
        }

        /// <summary>
        /// Runs on the master through SetState and on clients through the RPC, so every client
        /// resets the timers and plays the entry sounds itself.
        /// </summary>
        private void ApplyState(State s)
        {
            State prev = state;
            state = s;
            stateImpulse = true;
            stateTimer = 0f;
            stateTime = 0f;
            beeps = 0;
            if (Master && s != State.Approach)
                Plugin.Log.LogInfo(string.Format("[Pince] {0} -> {1}", prev, s));

            Vector3 pos = erb ? erb.transform.position : transform.position;
            switch (s)
            {
                case State.Descend:
                    Sounds.Play(Sounds.Drop, pos, 0.9f, 1f);
                    break;
                case State.Lift:
                    Sounds.Play(Sounds.Grab, HeadWorld(), 1f, 1f);
                    Sounds.Play(Sounds.Lift, pos, 0.8f, 1f);
                    break;
                case State.Disabled:
                    Sounds.Play(Sounds.PowerDown, pos, 1f, 1f);
                    break;
                case State.Stunned:
                    Sounds.Play(Sounds.Stun, pos, 0.8f, 1f);
                    break;
                case State.Return:
                    if (prev == State.Disabled)
                        Sounds.Play(Sounds.PowerUp, pos, 0.9f, 1f);
                    if (prev == State.Stunned)
                        Sounds.Play(Sounds.StunOutro, pos, 0.7f, 1f);
                    break;
            }
        }

        /// <summary>
        /// RpcTarget.All includes the master itself; single player calls the handler directly with
        /// default message info.
        /// </summary>
        private void Event(int ev)
        {
            if (MP)
                photonView.RPC("PinceEventRPC", RpcTarget.All, ev);
            else
                PinceEventRPC(ev, default(PhotonMessageInfo));
        }

        [PunRPC]
        private void PinceEventRPC(int ev, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
                return;
            Sounds.Play(ev == EventWin ? Sounds.Win : Sounds.Miss, erb.transform.position, 1f, 1f);
        }

        // ===== Helpers =====

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        private static bool ValidPlayer(PlayerAvatar p)
        {
            return p != null && !p.isDisabled && !p.deadSet;
        }

        /// <summary>
        /// Frame-rate independent smoothing toward t: with s = 6 at 60 fps each frame closes about
        /// 9.5% of the gap.
        /// </summary>
        private static float Damp(float c, float t, float s, float dt)
        {
            return Mathf.Lerp(c, t, 1f - Mathf.Exp(-s * dt));
        }

        /// <summary>
        /// Cable anchor 0.14 m below the body centre.
        /// </summary>
        private Vector3 CableTop()
        {
            return erb.transform.position + Vector3.up * -0.14f;
        }

        private Vector3 HeadTarget()
        {
            return CableTop() + Vector3.down * cableLen + swing;
        }

        private Vector3 HeadWorld()
        {
            return head ? head.position : HeadTarget();
        }

        // ===== Animation (Update): depth, orientation and lighting =====

        private void Animate(float dt)
        {
            if (dt <= 0f)
                return;
            // Non-Master has no state machine (states arrive over the network):
            // its clock runs here, cosmetics only.
            if (!Master)
                stateTime += dt;

            Vector3 bodyPos = erb.transform.position;
            // Velocity comes from the frame's position change; over 20 m/s is treated as a
            // teleport and zeroed.
            Vector3 vel = (bodyPos - lastPos) / dt;
            lastPos = bodyPos;
            if (vel.magnitude > 20f)
                vel = Vector3.zero;
            bodySpeed = Damp(bodySpeed, Flat(vel).magnitude, 6f, dt);

            // Open/closed of the pincers and depth of the cable according to the state
            float targetOpen = 18f;
            bool carried = holding && (victim || prize);
            switch (state)
            {
                case State.Descend:
                    // The only place cableLen grows during a descent; the master's Descend case
                    // waits on this value.
                    cableLen = Mathf.MoveTowards(cableLen, descendDepth, Plugin.CfgDescendSpeed.Value * dt);
                    targetOpen = 58f;
                    // It falls toward the spot above the target
                    swing = Vector3.Lerp(swing, Vector3.ClampMagnitude(Flat(descendPoint - bodyPos), 1.5f), 1f - Mathf.Exp(-5f * dt));
                    break;
                case State.Lift:
                case State.Carry:
                    // Clients lack CarryDepth's prize rule and use a floor ray from the body with
                    // a 12 m reach, so their cable length can differ a little from the master's.
                    if (Master)
                        cableLen = Mathf.MoveTowards(cableLen, CarryDepth(), 3f * dt);
                    else
                        cableLen = Mathf.MoveTowards(cableLen, Mathf.Max(RestCable,
                            CableTop().y - (FloorY(bodyPos, 12f) + Plugin.CfgCarryHeight.Value + GrabOffset)),
                            3f * dt);
                    // Load lag: hanging from the cable, it leaves the travel swing behind
                    swing = Vector3.Lerp(swing, Vector3.ClampMagnitude(-Flat(vel) * 0.18f, 0.7f), 1f - Mathf.Exp(-2f * dt));
                    targetOpen = carried ? (victim ? 12f : 6f) : 40f; // closed while carrying, otherwise open
                    break;
                case State.Lock:
                    targetOpen = 32f;
                    cableLen = Mathf.MoveTowards(cableLen, RestCable, 4f * dt);
                    swing = Vector3.Lerp(swing, Vector3.zero, dt * 3f);
                    break;
                case State.Disabled:
                    targetOpen = 50f;
                    // Sags to at least 0.65 m at 0.4 m/s and never retracts while shut down.
                    cableLen = Mathf.MoveTowards(cableLen, Mathf.Max(cableLen, 0.65f), 0.4f * dt);
                    swing = Vector3.Lerp(swing, Vector3.zero, dt);
                    break;
                case State.Stunned:
                    targetOpen = 42f;
                    swing = Vector3.Lerp(swing, Vector3.zero, dt);
                    break;
                default:
                    cableLen = Mathf.MoveTowards(cableLen, RestCable, 4f * dt);
                    targetOpen = state == State.Return ? 26f : 18f;
                    swing = Vector3.Lerp(swing, Vector3.ClampMagnitude(-Flat(vel) * 0.08f, 0.3f), 1f - Mathf.Exp(-3f * dt));
                    break;
            }
            openDeg = Damp(openDeg, targetOpen, 9f, dt);

            Vector3 cableTop = CableTop();
            Vector3 headTarget = HeadTarget();
            // While carrying, the head is placed on the real catch, so the cable stretches to
            // where physics put it instead of to cableLen.
            if (carried && (state == State.Lift || state == State.Carry))
            {
                // The head follows the held thing
                headTarget = TargetCenter() + Vector3.up * GrabOffset;
            }

            Vector3 cableVec = headTarget - cableTop;
            float length = cableVec.magnitude;
            Quaternion yaw = Quaternion.Euler(0f, visuals.eulerAngles.y, 0f);
            // Turns straight down onto the cable direction, then applies the body's yaw; the
            // cable's Y scale is its length plus 2 cm.
            Quaternion twist = length > 0.001f
                ? Quaternion.FromToRotation(Vector3.down, cableVec / length)
                : Quaternion.identity;
            head.SetPositionAndRotation(headTarget, twist * yaw);
            cable.SetPositionAndRotation(cableTop, twist * yaw);
            cable.localScale = new Vector3(1f, Mathf.Max(0.01f, length + 0.02f), 1f);

            // Three prongs 120° apart, each tilted outward by openDeg.
            for (int i = 0; i < 3; i++)
                prongs[i].localRotation =
                    Quaternion.Euler(0f, 120f * i, 0f) * Quaternion.Euler(-openDeg, 0f, 0f);

            // The body tilts forwards with its speed
            carriage.localRotation = Quaternion.Euler(Mathf.Clamp(bodySpeed * 1.4f, 0f, 5f), 0f, 0f);

            // Lock countdown: three beeps rising in pitch
            if (state == State.Lock && beeps < 3 && stateTime >= (beeps * Plugin.CfgLockTime.Value / 3f))
            {
                beeps++;
                Sounds.Play(Sounds.Beep, bodyPos, 1f, 1f + 0.08f * beeps);
            }

            // A hit sets flash to 1, and it fades to 0 in a third of a second.
            flash = Mathf.Max(0f, flash - dt * 3f);

            bool off = state == State.Disabled || state == State.Stunned;
            // Shut down or stunned, the lights flicker for the first 0.8 s and then stay dark;
            // otherwise they are fully on.
            float blink = off && stateTime < 0.8f ? (Mathf.Sin(stateTime * 70f) > 0f ? 0.7f : 0f) : (off ? 0f : 1f);
            bool alert = state == State.Lock || state == State.Descend;
            Color emisLed = alert
                ? new Color(3f, 0.25f, 0.3f)
                : (carried ? Color.Lerp(new Color(2.2f, 2.2f, 2.2f), new Color(3f, 1f, 2.4f), 0.5f + 0.5f * Mathf.Sin(Time.time * 8f))
                    : new Color(2.2f, 2.2f, 2.2f));
            // Coil brightness alternates between two levels, switching every 1/8 s when alert and
            // every 1/3 s otherwise.
            float coilPhase = (int)(Time.time * (alert ? 8f : 3f)) % 2 == 0 ? MinHeight : RestCable;
            float eyePulse = 2.2f + 0.8f * Mathf.Sin(Time.time * 6f);
            foreach (var g in glow)
            {
                Color c = g.matIndex == MatLed
                    ? emisLed * blink
                    : (g.matIndex == MatCoil ? Color.white * coilPhase * blink : new Color(1f, 0.55f, 0.2f) * (off ? 0.25f : eyePulse));
                if (g.matIndex == MatEye && flash > 0f)
                    c = Color.Lerp(c, new Color(4f, 4f, 4f), flash);
                // Reads the slot's existing block before setting emission, so other per-renderer
                // properties are kept.
                g.r.GetPropertyBlock(mpb, g.slot);
                mpb.SetColor("_EmissionColor", c);
                g.r.SetPropertyBlock(mpb, g.slot);
            }
            if (spot)
            {
                spot.enabled = blink > 0f;
                spot.color = alert ? new Color(1f, 0.15f, 0.15f) : new Color(1f, RestCable, 0.85f);
                spot.intensity = alert ? 2.2f : MinHeight;
            }
        }

        // ===== Music: loop tied to movement (immediate) =====

        private void MusicTick()
        {
            // Loops while the body moves faster than 0.25 m/s or while locking, descending,
            // lifting or carrying. Pitch is 1.22 for lock and descent and 1.12 for lift and carry.
            // Any exception from PlayLoop is ignored.
            if (music == null || !musicSrc)
                return;
            bool play = state != State.Disabled && state != State.Stunned && state != State.Spawn
                && (bodySpeed > 0.25f || state == State.Lock
                    || state == State.Lift || state == State.Carry || state == State.Descend);
            float pitch = state == State.Lock || state == State.Descend ? 1.22f
                : (state == State.Lift || state == State.Carry ? 1.12f : 1f);
            try
            {
                music.PlayLoop(play, 2f, 1.5f, pitch, 1f);
            }
            catch (Exception)
            {
            }
        }

        // ===== Detail rails (visuals only) =====

        // Lays rail pieces along the route already walked
        private void Rails()
        {
            if (PrefabBuilder.RailMesh == null || state == State.Spawn)
                return;
            Vector3 pos = erb.transform.position + Vector3.up * 0.445f;
            if (!railStarted)
            {
                railLast = pos;
                railStarted = true;
                return;
            }
            float d = Vector3.Distance(pos, railLast);
            if (d > 4f) // teleported (spawn, death): don't connect across the map
            {
                railLast = pos;
                return;
            }
            if (d < 0.9f)
                return;

            Vector3Int cellA = Cell(railLast);
            Vector3Int cellB = Cell(pos);
            // A segment is only laid where the route is new
            if (!railCells.Contains(cellA) || !railCells.Contains(cellB))
                if (railCount < 600) // safety net on very long rounds
                {
                    if (!railRoot)
                        railRoot = new GameObject("Pince Rails").transform;
                    GameObject seg = new GameObject("Rail");
                    seg.transform.SetParent(railRoot, false);
                    // Oriented from the previous point to the current one and stretched along Z to
                    // the distance plus 4 cm.
                    seg.transform.SetPositionAndRotation(railLast, Quaternion.LookRotation(pos - railLast, Vector3.up));
                    seg.transform.localScale = new Vector3(1f, 1f, d + 0.04f);
                    seg.AddComponent<MeshFilter>().sharedMesh = PrefabBuilder.RailMesh;
                    MeshRenderer mr = seg.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = PrefabBuilder.MatsFor(PrefabBuilder.RailMats);
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    railCount++;
                }
            // Cells are marked even when the cap blocked the segment.
            railCells.Add(cellA);
            railCells.Add(cellB);
            railLast = pos;
        }

        /// <summary>
        /// Quantises to a 0.7 m grid: x = 1.0 gives 1.43, which rounds to cell 1.
        /// </summary>
        private static Vector3Int Cell(Vector3 p)
        {
            return new Vector3Int(Mathf.RoundToInt(p.x / 0.7f),
                Mathf.RoundToInt(p.y / 0.7f), Mathf.RoundToInt(p.z / 0.7f));
        }

        // ===== Prize chute: where the catches are taken =====

        [PunRPC]
        private void PinceChuteRPC(Vector3 pos, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
                return;
            MakeChute(pos);
        }

        /// <summary>
        /// Every client resets the cable and rails; only the master chooses the position and
        /// restarts the state machine.
        /// </summary>
        private void OnSpawn()
        {
            if (erb)
                lastPos = erb.transform.position;
            cableLen = RestCable;
            railStarted = false;
            if (!Master)
                return;

            // The first option is a placement already made by the caller, the second is a quiet
            // point found by Plugin, and the last is the game's own spawn. If none succeeds,
            // nothing else is reset.
            bool spawned = Time.time < SkipTeleportUntil;
            if (spawned)
                SkipTeleportUntil = 0f;
            else if (Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 point))
            {
                enemy.EnemyTeleported(point);
                spawned = true;
            }
            // No quiet point: the normal spawn
            if (!spawned)
                spawned = SemiFunc.EnemySpawn(enemy);
            if (!spawned)
                return;

            height = 2.2f;
            victim = null;
            prize = null;
            holding = false;
            SetupChute();
            Plugin.Log.LogInfo("[Pince] Spawned at " + transform.position.ToString());

            // Already in Spawn: SetState would do nothing, so restart it here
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

        /// <summary>
        /// Reuses the shared chute when it was chosen for the current level, sending it again so
        /// clients build it. Otherwise it scores 40 random path points: distance from the truck
        /// capped at 60, plus headroom capped at 5 times 3, plus a random 0 to 10. A point 50 m
        /// away with 4 m headroom scores 62 plus the random part.
        /// </summary>
        private void SetupChute()
        {
            if (hasChute && chuteLevel == LevelGenerator.Instance)
            {
                SendChute();
                return;
            }
            LevelGenerator lg = LevelGenerator.Instance;
            List<LevelPoint> points = lg ? lg.LevelPathPoints : null;
            if (points == null || points.Count == 0)
                return;

            // Far from the truck, with headroom.
            Vector3 truck = lg.LevelPathTruck ? lg.LevelPathTruck.transform.position : transform.position;
            Vector3 best = Vector3.zero;
            float bestScore = float.MinValue;
            for (int i = 0; i < 40; i++)
            {
                LevelPoint lp = points[UnityEngine.Random.Range(0, points.Count)];
                if (!lp || lp.Truck)
                    continue;
                Vector3 c = lp.transform.position;
                float score = Mathf.Min(Vector3.Distance(c, truck), 60f) + Mathf.Min(CeilingAt(c), 5f) * 3f
                    + UnityEngine.Random.Range(0f, 10f);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }

            // No chute when every sample was a truck point or missing.
            if (bestScore == float.MinValue)
                return;

            // Snaps the chosen point down to its floor.
            best.y = FloorY(best + Vector3.up * 0.5f, 2f);
            chutePos = best;
            hasChute = true;
            chuteLevel = lg;
            Plugin.Log.LogInfo("[Pince] Prize chute at " + chutePos.ToString());
            SendChute();
        }

        private void SendChute()
        {
            if (MP)
                photonView.RPC("PinceChuteRPC", RpcTarget.All, chutePos);
            else
                MakeChute(chutePos);
        }

        /// <summary>
        /// Replaces any chute this instance built. Its yaw comes from the position alone, so every
        /// client turns it the same way: x 10, z 20 gives 73 + 62 = 135°.
        /// </summary>
        private void MakeChute(Vector3 pos)
        {
            if (chuteGo)
                Destroy(chuteGo);
            if (PrefabBuilder.ChuteMesh == null)
                return;
            chuteGo = new GameObject("Pince Prize Chute");
            chuteGo.transform.SetPositionAndRotation(pos,
                Quaternion.Euler(0f, Mathf.Abs(pos.x * 7.3f + pos.z * 3.1f) % 360f, 0f));
            chuteGo.AddComponent<MeshFilter>().sharedMesh = PrefabBuilder.ChuteMesh;
            chuteGo.AddComponent<MeshRenderer>().sharedMaterials = PrefabBuilder.MatsFor(PrefabBuilder.ChuteMats);
        }

        // ===== Debug (Master only) =====

        internal void DebugBring(Vector3 pos)
        {
            EnemyParent ep = enemy.EnemyParent;
            if (ep && !ep.Spawned)
            {
                SkipTeleportUntil = Time.time + 5f;
                ep.Spawn();
            }
            enemy.EnemyTeleported(pos);
            Release(false);
            SetState(State.Spawn);
        }

        /// <summary>
        /// Every client flashes the eye and plays the zap. The master drops the catch with damage
        /// allowed and shuts down; an existing shutdown is extended to at least half the disable
        /// time.
        /// </summary>
        private void OnHurt()
        {
            flash = 1f;
            Sounds.Play(Sounds.Zap, erb.transform.position, 0.9f, 1f);
            if (!Master || health.dead)
                return;
            Plugin.Log.LogInfo(string.Format("[Pince] Motor hit: shut down for {0:0} s.", Plugin.CfgDisableTime.Value));
            Release(true);
            if (state == State.Disabled)
                stateTimer = Mathf.Max(stateTimer, Plugin.CfgDisableTime.Value * 0.5f);
            else
                SetState(State.Disabled);
        }

        /// <summary>
        /// Plays the death sounds and particles at the body on every client; the master drops any
        /// catch and despawns the parent.
        /// </summary>
        private void OnDeath()
        {
            Vector3 pos = erb.transform.position;
            if (Sounds.Death != null)
                Sounds.Play(Sounds.Death, pos, 0.9f, 1f);
            Sounds.Play(Sounds.PowerDown, pos, 1f, 0.8f);
            Sounds.Play(Sounds.DeathSpark, pos, 0.8f, 1f);
            if (particles)
            {
                particles.position = pos;
                foreach (ParticleSystem p in particles.GetComponentsInChildren<ParticleSystem>(true))
                    p.Play(true);
            }
            if (!Master)
                return;
            Release(true);
            enemy.EnemyParent.Despawn();
        }
    }
}
