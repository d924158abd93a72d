/*
 * Loads a BepInEx plugin that binds its settings, applies the Harmony patches in its assembly,
 * then builds the enemy prefab and registers it with REPOLib, logging any failure instead of
 * throwing. Each frame the plugin component runs a bonus-spawn check for the current level, a
 * debug summon key and a language tick, in that order. The bonus spawn waits until the level
 * generator reports it is generated, rolls the configured chance once, and then places the enemy
 * on a route point that TryQuietPoint picks away from players. When the pool weight is zero, a
 * Harmony prefix on the director's setup strips the enemy from the three difficulty lists, so the
 * regular draw cannot pick it.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace Pince;

/// <summary>Rail-riding claw enemy that grabs players or valuables and carries them away</summary>
[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "zenmelia.repo.pince";
    public const string NAME = "Pince";
    public const string VERSION = "1.0.0";

    /// <summary>
    /// Set in Awake and read by Util.DestroyLater, which needs a live MonoBehaviour to start its
    /// coroutine.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;

    /// <summary>
    /// These are static so the Harmony patch and other classes can read the current values without
    /// holding the plugin.
    /// </summary>
    internal static ConfigEntry<int> CfgPoolWeight, CfgSpawnChance, CfgDifficulty, CfgHealth, CfgMissChance, CfgPlayerPreference,
        CfgTugPlayers, CfgFallDmgMin, CfgFallDmgMax, CfgPinchDmg, CfgChuteDmg, CfgRailMax;
    internal static ConfigEntry<float> CfgRailSpeed, CfgCarryHeight, CfgDescendSpeed, CfgTargetRange, CfgCooldown,
        CfgLockTime, CfgTugTime, CfgTugSlowdown, CfgDisableTime, CfgFallDmgPerMeter, CfgMonsterRange, CfgRailLife;
    internal static ConfigEntry<bool> CfgDebugSpawn;
    internal static ConfigEntry<KeyCode> CfgDebugSpawnKey;

    /// <summary>3-D distance kept from every player when picking a spawn point</summary>
    internal const float MinPlayerDistance = 15f;

    /// <summary>
    /// Stays null if PrefabBuilder.Build throws, because the exception skips Register; the spawn
    /// ticks and the director patch test for null and then do nothing.
    /// </summary>
    internal static EnemySetup Setup;
    internal static GameObject Prefab;
    /// <summary>
    /// Backing field for Holder, created on first access.
    /// </summary>
    private static GameObject holder;

    private Harmony harmony;
    /// <summary>
    /// The generator instance whose level has already been dealt with; BonusSpawnTick does nothing
    /// more while LevelGenerator.Instance is this same object.
    /// </summary>
    private LevelGenerator handledLevel;
    /// <summary>
    /// Game time before which no new spawn attempt runs, which limits attempts to one per second.
    /// </summary>
    private float nextSpawnTry;
    /// <summary>
    /// Makes sure the chance is rolled once per level, even when the point search fails and is
    /// retried on later ticks.
    /// </summary>
    private bool rolled;

    /// <summary>
    /// Instance and Log are assigned first because the catch below logs through Log. BindConfig
    /// runs before Register because Register reads CfgPoolWeight.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;
        BindConfig();

        harmony = new Harmony(GUID);
        // PatchAll applies every [HarmonyPatch] class in this assembly, including
        // DirectorExcludePatch below.
        harmony.PatchAll(typeof(Plugin).Assembly);

        // If this block fails, the plugin still loads, but Prefab, Setup or both can remain unset.
        try
        {
            Prefab = PrefabBuilder.Build();
            Register();
            Log.LogInfo($"{NAME} v{VERSION} loaded: enemy prefab built and registered with REPOLib.");
        }
        catch (System.Exception e)
        {
            Log.LogError("Failed to build/register the Pince: " + e);
        }
    }

    private void BindConfig()
    {
        // Random.Range(0, 100) in BonusSpawnTick gives 0 to 99. A spawn happens only when the roll
        // is below this value, so 0 never spawns and 30 spawns on rolls 0 to 29.
        CfgSpawnChance = Config.Bind("Spawn", "BonusChance", 0,
            new ConfigDescription("Optional extra copy ON TOP of the level's monsters: chance (%) per level, " +
                                  "only if the normal draw did not pick it. 0 = off.",
                new AcceptableValueRange<int>(0, 100)));
        // Read only once, in Register, which is why a change needs a restart.
        CfgPoolWeight = Config.Bind("Spawn", "PoolWeight", 100,
            new ConfigDescription("Weight in the game's normal monster draw: it takes the place of a vanilla pick, " +
                                  "never adds one. 100 = as likely as a standard vanilla monster, 0 = never drawn. Needs a restart.",
                new AcceptableValueRange<int>(0, 300)));
        CfgDifficulty = Config.Bind("Spawn", "DifficultyTier", 2,
            new ConfigDescription(
                "Enemy tier (1-3): size of the orb it drops. Needs a restart.",
                new AcceptableValueRange<int>(1, 3)));

        CfgHealth = Config.Bind(NAME, "Health", 150,
            new ConfigDescription("Hit points. Only the glowing motor can be hit (it is the only hitbox).", new AcceptableValueRange<int>(10, 3000)));
        CfgRailSpeed = Config.Bind(NAME, "RailSpeed", 3f,
            new ConfigDescription("Speed along its ceiling rails (m/s).", new AcceptableValueRange<float>(0.5f, 10f)));
        CfgCarryHeight = Config.Bind(NAME, "CarryHeight", 6f,
            new ConfigDescription("Lifts its catch this high above the floor (m), less under a lower ceiling.",
                new AcceptableValueRange<float>(1f, 15f)));
        CfgDescendSpeed = Config.Bind(NAME, "DescendSpeed", 6f,
            new ConfigDescription("Speed of the claw going down (m/s).", new AcceptableValueRange<float>(1f, 20f)));
        CfgMissChance = Config.Bind(NAME, "MissChance", 35,
            new ConfigDescription("Like a real arcade claw: % of catches that slip out after a short lift.",
                new AcceptableValueRange<int>(0, 100)));
        CfgTargetRange = Config.Bind(NAME, "TargetRange", 10f,
            new ConfigDescription("Picks a player in sight or the biggest valuable within this horizontal range (m).",
                new AcceptableValueRange<float>(2f, 40f)));
        CfgPlayerPreference = Config.Bind(NAME, "PlayerPreference", 65,
            new ConfigDescription("% chance to go for a player rather than the biggest valuable when both are available.",
                new AcceptableValueRange<int>(0, 100)));
        CfgCooldown = Config.Bind(NAME, "Cooldown", 6f, new ConfigDescription("Seconds between two catches.", new AcceptableValueRange<float>(0f, 60f)));
        CfgLockTime = Config.Bind(NAME, "LockTime", 1.2f,
            new ConfigDescription("Warning before the drop: neons turn red and it beeps 3 times (s).", new AcceptableValueRange<float>(0.2f, 5f)));
        CfgMonsterRange = Config.Bind(NAME, "MonsterRange", 40f,
            new ConfigDescription("Carries its catch to another monster within this range (m), otherwise to its prize chute.",
                new AcceptableValueRange<float>(0f, 200f)));
        CfgRailMax = Config.Bind(NAME, "RailMax", 40,
            new ConfigDescription("Rail pieces kept live along its track; the oldest shrinks away beyond this.",
                new AcceptableValueRange<int>(1, 200)));
        CfgRailLife = Config.Bind(NAME, "RailLife", 30f,
            new ConfigDescription("Seconds an unused rail piece lasts before it shrinks away. 0 = pieces never age.",
                new AcceptableValueRange<float>(0f, 600f)));

        CfgTugPlayers = Config.Bind("Counterplay", "TugPlayers", 2,
            new ConfigDescription("Players holding the victim with their beam needed to make it let go...",
                new AcceptableValueRange<int>(1, 6)));
        CfgTugTime = Config.Bind("Counterplay", "TugTime", 2f, new ConfigDescription("...for this long (s, cumulative).", new AcceptableValueRange<float>(0.2f, 20f)));
        CfgTugSlowdown = Config.Bind("Counterplay", "TugSlowdown", 0.4f,
            new ConfigDescription("Each player holding the victim slows the carriage by this fraction.", new AcceptableValueRange<float>(0f, 1f)));
        CfgDisableTime = Config.Bind("Counterplay", "MotorHitDisable", 15f,
            new ConfigDescription("A hit on the motor shuts it down this long (s): it drops what it holds.",
                new AcceptableValueRange<float>(0f, 120f)));

        CfgFallDmgPerMeter = Config.Bind("Damage", "FallDamagePerMeter", 8f,
            new ConfigDescription("Damage of a drop = this x drop height (6 m -> 48)...", new AcceptableValueRange<float>(0f, 50f)));
        CfgFallDmgMin = Config.Bind("Damage", "FallDamageMin", 15,
            new ConfigDescription("...at least this (drops under 2 m do nothing)...", new AcceptableValueRange<int>(0, 200)));
        CfgFallDmgMax = Config.Bind("Damage", "FallDamageMax", 50, new ConfigDescription("...at most this.", new AcceptableValueRange<int>(0, 200)));
        CfgPinchDmg = Config.Bind("Damage", "PinchDamage", 10,
            new ConfigDescription("Damage when the claw catches a player. 0 = none.", new AcceptableValueRange<int>(0, 100)));
        CfgChuteDmg = Config.Bind("Damage", "ChuteDamage", 20,
            new ConfigDescription("Least damage of a drop into the prize chute.", new AcceptableValueRange<int>(0, 200)));

        Lang.Bind(Config);
        CfgDebugSpawn = Config.Bind("Debug", "EnableSpawnKey", false, "Host only: the key brings the Pince above a point 4 m in front of you (or spawns it).");
        CfgDebugSpawnKey = Config.Bind("Debug", "SpawnKey", KeyCode.F8, "Debug spawn key.");
    }

    /// <summary>Builds the EnemySetup and its rarity, then registers the prefab with REPOLib through EnemyContent's private fields</summary>
    private static void Register()
    {
        // The setup object is kept in Setup so the director patch can match it by reference, and
        // so the bonus and debug spawns can pass it to Enemies.SpawnEnemy.
        Setup = ScriptableObject.CreateInstance<EnemySetup>();
        Setup.name = "Enemy - Pince";
        Setup.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Setup.status = EnemySetup.Status.Active;
        Setup.spawnObjects = new List<PrefabRef>();
        Setup.levelsCompletedCondition = false;
        Setup.levelsCompletedMin = 0;
        Setup.levelsCompletedMax = 10;

        var rarity = ScriptableObject.CreateInstance<RarityPreset>();
        rarity.name = "Pince Rarity";
        // The preset's chance never goes below 1, so a weight of 0 becomes 1 here and 250 stays
        // 250. At weight 0, DirectorExcludePatch removes the enemy from the lists instead.
        rarity.chance = Mathf.Max(1f, CfgPoolWeight.Value);
        rarity.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Setup.rarityPreset = rarity;

        var content = ScriptableObject.CreateInstance<EnemyContent>();
        content.name = NAME;
        content.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Writes EnemyContent's private fields by name through reflection. If a field name did not
        // match, this would throw, and Awake's catch would log the error.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { Prefab });
        Enemies.RegisterEnemy(content);
    }

    /// <summary>
    /// Lazily creates a parent object that is inactive, hidden and kept across scene loads.
    /// Children placed under it stay inactive in the hierarchy.
    /// </summary>
    internal static GameObject Holder
    {
        get
        {
            if (holder == null)
            {
                holder = new GameObject("PincePrefabHolder");
                holder.SetActive(false);
                holder.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(holder);
            }
            return holder;
        }
    }

    /// <summary>
    /// The bonus spawn runs before the debug key, so a debug spawn in the same frame marks the
    /// level handled only after that frame's bonus check.
    /// </summary>
    private void Update()
    {
        BonusSpawnTick();
        DebugKeyTick();
        Lang.Tick();
    }

    // --- Level spawn: one extra copy per level, host only --------------------

    /// <summary>A few seconds after level generation, host only, in regular levels</summary>
    private float levelReadyTime = -1f;

    /// <summary>
    /// Example with the level first seen generated at t=100: that tick only records the time,
    /// attempts start at t=104 and repeat once per second, and failed point searches stop marking
    /// retries at t=129, after which the level is treated as handled.
    /// </summary>
    private void BonusSpawnTick()
    {
        if (Setup == null)
        {
            return;
        }
        var level = LevelGenerator.Instance;
        if (level == null || !level.Generated)
        {
            levelReadyTime = -1f;
            return;
        }
        // Once a level is marked handled, nothing else happens until a different generator
        // instance appears.
        if (level == handledLevel)
        {
            return;
        }
        try
        {
            // Clients and non-level runs mark the level handled at once, so they never roll or
            // spawn.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
            {
                handledLevel = level;
                return;
            }
            // The first generated tick only starts the timer and clears the per-level state left
            // from the previous level.
            if (levelReadyTime < 0f)
            {
                levelReadyTime = Time.time;
                rolled = false;
                nextSpawnTry = 0f;
                return;
            }
            // Waits four seconds after generation, then no more than one attempt per second.
            if (Time.time - levelReadyTime < 4f || Time.time < nextSpawnTry)
            {
                return;
            }
            // The next attempt time is set before the attempt, so a failed point search still
            // waits a second before retrying.
            nextSpawnTry = Time.time + 1f;
            // If the regular draw or a debug spawn has already produced a Pince, this level gets
            // no bonus copy and no roll.
            if (PinceAI.Existing() != null)
            {
                // A Pince already exists: nothing to spawn here
                handledLevel = level;
                return;
            }
            if (!rolled)
            {
                rolled = true;
                var roll = Random.Range(0, 100);
                if (roll >= CfgSpawnChance.Value)
                {
                    handledLevel = level;
                    Log.LogInfo($"[Pince] Not in this level (roll {roll} >= {CfgSpawnChance.Value}).");
                    return;
                }
            }
            // A Vector3.zero reference turns off the distance band, so minD and maxD have no
            // effect here.
            if (!TryQuietPoint(Vector3.zero, 0f, 999f, out var pos))
            {
                // Keeps retrying the point search until 29 seconds after generation, then gives up
                // on this level.
                if (Time.time - levelReadyTime >= 29f)
                {
                    handledLevel = level;
                }
                return;
            }
            handledLevel = level;
            // PinceAI.SkipTeleportUntil is set five seconds ahead just before the spawn, the same
            // as in the debug spawn.
            PinceAI.SkipTeleportUntil = Time.time + 5f;
            // The spawn gets a random yaw around the vertical axis.
            Enemies.SpawnEnemy(Setup, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), false);
            Log.LogInfo($"[Pince] Level Pince spawned at {pos}.");
        }
        catch (System.Exception e)
        {
            // Marking the level handled on an exception stops the failure from repeating, and
            // being logged, every second.
            handledLevel = level;
            Log.LogError("[Pince] Level spawn failed: " + e);
        }
    }

    /// <summary>Random route point at least MinPlayerDistance (3-D) from every player (relaxed after 45 tries), optionally within a distance band of a reference point</summary>
    internal static bool TryQuietPoint(Vector3 from, float minD, float maxD, out Vector3 pos)
    {
        // The default position returned when no point is found.
        pos = Vector3.zero;
        var routes = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (routes == null || routes.Count == 0)
        {
            return false;
        }
        var players = SemiFunc.PlayerGetList();
        // Makes up to 60 random picks, so the same point can be drawn more than once.
        for (var attempt = 0; attempt < 60; attempt++)
        {
            var lp = routes[Random.Range(0, routes.Count)];
            // Skips destroyed route points and points marked Truck.
            if (!lp || lp.Truck)
            {
                continue;
            }
            var p = lp.transform.position;
            // A zero reference works as "no band", so a real reference point exactly at the world
            // origin would also skip the band check.
            if (from != Vector3.zero)
            {
                float d = Vector3.Distance(from, p);
                // Example: with minD 10 and maxD 20, a point 25 m away is rejected and the next
                // pick is tried.
                if (d < minD || d > maxD)
                {
                    continue;
                }
            }
            var ok = true;
            if (players != null)
            {
                foreach (var pl in players)
                {
                    // Disabled players do not count toward the distance rule.
                    if (pl && !pl.isDisabled && Vector3.Distance(pl.transform.position, p) < MinPlayerDistance)
                    {
                        ok = false;
                        break;
                    }
                }
            }
            // From attempt 45 through 59, the first point that passes the Truck and band checks is
            // accepted even if it is near a player.
            if (ok || attempt >= 45)
            {
                // Lifted 0.1 m above the route point.
                pos = p + Vector3.up * 0.1f;
                return true;
            }
        }
        return false;
    }

    // --- Debug: host can summon it in front of them ---------------------------

    private float lastDebugSpawn = -10f;

    private void DebugKeyTick()
    {
        if (!CfgDebugSpawn.Value || Setup == null)
        {
            return;
        }
        // GetKeyDown is true only on the frame the key is pressed, so holding the key does not
        // repeat the spawn.
        if (!Input.GetKeyDown(CfgDebugSpawnKey.Value))
        {
            return;
        }
        // Debounce of 0.75 s on unscaled time, so a scaled or paused time scale does not change
        // it.
        if (Time.unscaledTime - lastDebugSpawn < 0.75f)
        {
            return;
        }
        lastDebugSpawn = Time.unscaledTime;
        try
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                Log.LogInfo("[Debug] Only the host can spawn the Pince.");
                return;
            }
            if (!SemiFunc.RunIsLevel() || PlayerAvatar.instance == null)
            {
                Log.LogInfo("[Debug] Spawn key only works inside a level.");
                return;
            }
            var cam = PlayerAvatar.instance.transform;
            // Flattening the facing onto the horizontal plane keeps the spawn point level with the
            // player even when the player looks up or down.
            var forward = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
            // Example: a player at (0,0,0) facing +Z gives (0, 0.2, 4).
            var pos = cam.position + forward * 4f + Vector3.up * 0.2f;
            var existing = PinceAI.Existing();
            // An existing Pince is moved to the point instead of a second one being spawned.
            if (existing != null)
            {
                existing.DebugBring(pos);
                Log.LogInfo($"[Debug] Pince brought to {pos}.");
                return;
            }
            PinceAI.SkipTeleportUntil = Time.time + 5f;
            // LookRotation(-forward) makes the new Pince face back toward the player.
            Enemies.SpawnEnemy(Setup, pos, Quaternion.LookRotation(-forward), false);
            // Marks the current level handled, so the bonus spawn does not add another copy
            // afterward.
            handledLevel = LevelGenerator.Instance;
            Log.LogInfo($"[Debug] Pince spawned at {pos}.");
        }
        catch (System.Exception e)
        {
            Log.LogError("[Debug] Spawn failed: " + e);
        }
    }
}

/// <summary>Pool weight 0: the Pince is removed from the regular monster picks before they are drawn</summary>
[HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
internal static class DirectorExcludePatch
{
    /// <summary>
    /// Runs before EnemyDirector.AmountSetup, and only acts when the pool weight is 0 and the setup
    /// exists.
    /// </summary>
    private static void Prefix(EnemyDirector __instance)
    {
        if (Plugin.CfgPoolWeight.Value > 0)
        {
            return;
        }
        if (Plugin.Setup == null)
        {
            return;
        }
        // All three difficulty lists are stripped, because the same setup may be in any of them.
        var removed = Strip(__instance.enemiesDifficulty1) + Strip(__instance.enemiesDifficulty2) +
                      Strip(__instance.enemiesDifficulty3);
        if (removed > 0)
        {
            Plugin.Log.LogInfo("[Pince] Removed from the regular monster picks (spawns as one extra per level).");
        }
    }

    private static int Strip(List<EnemySetup> list)
    {
        if (list == null)
        {
            return 0;
        }
        // Matches either the registered instance or any setup with the same name, so a different
        // EnemySetup object that carries that name is removed too.
        return list.RemoveAll(s => s == Plugin.Setup || (s != null && s.name == "Enemy - Pince"));
    }
}
