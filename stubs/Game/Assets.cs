// Stand-in for the game's assets that the mod loads by path: the Valuable Thrower template with the
// hierarchy the mod expects, the Bang, Bowtie and Beamer monsters (with the sounds the mod borrows; they
// are also the director's vanilla monsters) and the Manor Vase. Made on first load under an inactive
// root, so they never wake. Paths in Missing load as nothing.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds, on first Load, the prefabs it serves by path: an inactive root holds a Valuable Thrower
/// with a controller, follow target, kinematic enemy-layer body and visuals, three monsters whose
/// animation components carry generated clips, and a vase whose material has emission turned on.
/// Paths listed in Missing give null before anything is built, as do unknown paths. Setup wraps a
/// loaded prefab in an EnemySetup with one spawn reference and a new rarity preset.
/// </summary>
public static class GameAssets
{
    public static readonly HashSet<string> Missing = new HashSet<string>();
    static GameObject root;
    static Dictionary<string, Object> assets;

    public static Object Load(string path)
    {
        if (Missing.Contains(path)) return null;
        if (!root) Make();
        return assets.TryGetValue(path, out var o) ? o : null;
    }

    /// <summary>A vanilla monster's setup, as the director lists it.</summary>
    internal static EnemySetup Setup(string path)
    {
        var prefab = (GameObject)Load(path);
        var s = ScriptableObject.CreateInstance<EnemySetup>();
        s.name = prefab.name;
        s.spawnObjects.Add(new PrefabRef { PrefabName = prefab.name, Prefab = prefab });
        s.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        return s;
    }

    static void Make()
    {
        root = new GameObject("Game Assets");
        root.SetActive(false);
        assets = new Dictionary<string, Object>();
        Thrower();
        assets["Valuables/03 Medium/Valuable Manor Vase"] = Vase();
        var bang = Monster("Bang", EnemyParent.Difficulty.Difficulty1).AddComponent<EnemyBangAnim>();
        bang.soundDeathSFX = Clip("Bang Death");
        var bowtie = Monster("Bowtie", EnemyParent.Difficulty.Difficulty2).AddComponent<EnemyBowtieAnim>();
        bowtie.despawnSparkSound = Clip("Bowtie Spark");
        var beamer = Monster("Beamer", EnemyParent.Difficulty.Difficulty3).AddComponent<EnemyBeamerAnim>();
        beamer.soundStunIntro = Clip("Beamer Stun Intro");
        beamer.soundStunOutro = Clip("Beamer Stun Outro");
    }

    static Sound Clip(string name) => new Sound { Sounds = new[] { AudioClip.Create(name, 2205, 1, 22050, false) } };

    static GameObject Child(GameObject parent, string name, Vector3 localPosition = default)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    /// <summary>EnemyParent at the root; Enable/Controller with the enemy's brain; Enable/Visuals, returned.</summary>
    static GameObject Monster(string name, EnemyParent.Difficulty difficulty)
    {
        var go = Child(root, "Enemy - " + name);
        var parent = go.AddComponent<EnemyParent>();
        parent.enemyName = name;
        parent.difficulty = difficulty;
        var enable = Child(go, "Enable");
        var ctrl = Child(enable, "Controller");
        ctrl.AddComponent<Enemy>();
        ctrl.AddComponent<EnemyHealth>();
        ctrl.AddComponent<EnemyStateSpawn>();
        ctrl.AddComponent<Photon.Pun.PhotonView>();
        ctrl.AddComponent<UnityEngine.AI.NavMeshAgent>();
        ctrl.AddComponent<EnemyNavMeshAgent>();
        assets["Enemies/Enemy - " + name] = go;
        return Child(enable, "Visuals");
    }

    static void Thrower()
    {
        var visuals = Monster("Valuable Thrower", EnemyParent.Difficulty.Difficulty2);
        var go = visuals.transform.parent.parent.gameObject;
        var ctrl = go.transform.Find("Enable/Controller").gameObject;
        ctrl.AddComponent<EnemyValuableThrower>();
        var follow = Child(ctrl, "Follow Target", new Vector3(0f, 1f, 0f));
        var body = Child(go.transform.Find("Enable").gameObject, "Rigidbody", new Vector3(0f, 1f, 0f));
        body.layer = LayerMask.NameToLayer("Enemy");
        body.AddComponent<Rigidbody>().isKinematic = true;
        body.AddComponent<EnemyRigidbody>().followTarget = follow.transform;
        var col = Child(body, "Collider", new Vector3(0f, 0.3f, 0f));
        col.transform.localScale = new Vector3(2f, 2f, 2f);
        col.AddComponent<CapsuleCollider>();
        visuals.AddComponent<EnemyValuableThrowerAnim>();
        visuals.AddComponent<Animator>();
        Child(visuals, "Vision Transform");
        foreach (var part in new[] { "Mesh Body", "Mesh Head" })
            Child(visuals, part).AddComponent<MeshRenderer>();
        Child(go, "Plane").AddComponent<MeshRenderer>();
        var particles = Child(go, "Particles");
        Child(particles, "Sparks").AddComponent<ParticleSystem>();
        Child(particles, "Smoke").AddComponent<ParticleSystem>();
    }

    static GameObject Vase()
    {
        var go = Child(root, "Valuable Manor Vase");
        var shader = new Shader("Vase Lit", "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap");
        var mat = new Material(shader) { name = "Manor Vase" };
        mat.EnableKeyword("_EMISSION");
        mat.SetColor("_EmissionColor", new Color(0.5f, 0.2f, 0.1f));
        Child(go, "Mesh").AddComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }
}
