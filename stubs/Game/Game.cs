// Stand-in for the game itself: GameManager (single player or multiplayer, as the host sets), SemiFunc,
// the EnemyDirector (difficulty lists, AmountSetup draws by rarity chance, enemiesSpawned), a plain
// level generator (one room: floor, ceiling, route points, a truck point) and AudioManager.
// GameManager.Boot and LevelGenerator.Generate are the host's way to start the game and a level.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0: single player, 1: multiplayer.</summary>
    public int gameMode;
    void Awake() => instance = this;
    public static bool Multiplayer() => instance && instance.gameMode == 1;

    /// <summary>The game's persistent managers, with a few vanilla monsters in the director's lists.</summary>
    public static GameManager Boot()
    {
        var go = new GameObject("Game");
        var gm = go.AddComponent<GameManager>();
        var director = go.AddComponent<EnemyDirector>();
        go.AddComponent<ValuableDirector>();
        go.AddComponent<AudioManager>();
        director.enemiesDifficulty1.Add(GameAssets.Setup("Enemies/Enemy - Bang"));
        director.enemiesDifficulty2.Add(GameAssets.Setup("Enemies/Enemy - Bowtie"));
        director.enemiesDifficulty3.Add(GameAssets.Setup("Enemies/Enemy - Beamer"));
        return gm;
    }
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender != null && info.Sender.IsMasterClient;
    public static bool RunIsLevel() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;
    public static List<PlayerAvatar> PlayerGetList() => Engine.All<PlayerAvatar>();

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "Player", "PhysGrabObject",
        "PhysGrabObjectCart", "PhysGrabObjectHinge", "Enemy", "StaticGrabObject");

    public static int EnemyGetIndex(Enemy enemy) =>
        EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent) : -1;

    /// <summary>The acceleration that draws a body at current, moving at velocity, toward target.</summary>
    public static Vector3 PhysFollowPosition(Vector3 current, Vector3 target, Vector3 velocity, float strength) =>
        (target - current) * strength - velocity;

    /// <summary>The game's own placement: a random route point that is not the truck's.</summary>
    public static bool EnemySpawn(Enemy enemy)
    {
        var point = LevelGenerator.Instance ? LevelGenerator.Instance.RandomRoutePoint() : null;
        if (!point) return false;
        enemy.EnemyTeleported(point.transform.position);
        return true;
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(),
        enemiesDifficulty3 = new List<EnemySetup>();
    /// <summary>What AmountSetup drew for the level.</summary>
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    void Awake() => instance = this;

    /// <summary>Draws one monster from each difficulty list, weighted by rarity chance.</summary>
    public void AmountSetup()
    {
        enemyList.Clear();
        foreach (var list in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
        {
            var pool = list.Where(s => s && s.status == EnemySetup.Status.Active).ToList();
            float total = pool.Sum(s => s.rarityPreset ? s.rarityPreset.chance : 100f), roll = Random.Range(0f, total);
            foreach (var s in pool)
            {
                roll -= s.rarityPreset ? s.rarityPreset.chance : 100f;
                if (roll > 0f && s != pool.Last()) continue;
                enemyList.Add(s);
                break;
            }
        }
    }

    internal List<EnemyParent> Spawn(EnemySetup setup, Vector3 position, Quaternion rotation)
    {
        var made = new List<EnemyParent>();
        foreach (var r in setup.spawnObjects)
        {
            var parent = Instantiate(r.Prefab, position, rotation).GetComponent<EnemyParent>();
            enemiesSpawned.Add(parent);
            made.Add(parent);
            parent.Spawn();
        }
        return made;
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;

    /// <summary>A 60 x 40 m room with a ceiling 6 m up, route points every 8 m and the truck at (2, 0, 2);
    /// the director then draws the level's monsters and they spawn at route points.</summary>
    public static LevelGenerator Generate()
    {
        var go = new GameObject("Level");
        Instance = go.AddComponent<LevelGenerator>();
        Box(go, "Floor", new Vector3(30f, -0.25f, 20f), new Vector3(60f, 0.5f, 40f));
        Box(go, "Ceiling", new Vector3(30f, 6.25f, 20f), new Vector3(60f, 0.5f, 40f));
        Instance.LevelPathTruck = Instance.Point(new Vector3(2f, 0f, 2f), true);
        for (float x = 4f; x < 60f; x += 8f)
            for (float z = 4f; z < 40f; z += 8f)
                Instance.Point(new Vector3(x, 0f, z), false);
        Instance.Generated = true;
        var director = EnemyDirector.instance;
        director.AmountSetup();
        foreach (var setup in director.enemyList)
            director.Spawn(setup, Instance.RandomRoutePoint().transform.position, Quaternion.identity);
        return Instance;
    }

    /// <summary>A random route point that is not the truck's, or null when there is none.</summary>
    internal LevelPoint RandomRoutePoint()
    {
        var points = LevelPathPoints.Where(p => p && !p.Truck).ToList();
        return points.Count > 0 ? points[Random.Range(0, points.Count)] : null;
    }

    /// <summary>A piece of level geometry (Default layer).</summary>
    public static BoxCollider Box(GameObject parent, string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.position = center;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    LevelPoint Point(Vector3 position, bool truck)
    {
        var go = new GameObject(truck ? "Truck Point" : "Level Point");
        go.transform.SetParent(transform, false);
        go.transform.position = position;
        var p = go.AddComponent<LevelPoint>();
        p.Truck = truck;
        LevelPathPoints.Add(p);
        return p;
    }
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default, Gameplay, Ambience, Music, Voice }
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
    void Awake() => instance = this;
}
