// Stand-in for the REPOLib library: the plugin that mods depend on, EnemyContent (with the private
// _setup and _spawnObjects the mod fills), RegisterEnemy (puts the setup into the director's list for
// its prefab's difficulty) and SpawnEnemy.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        EnemySetup _setup;
        List<GameObject> _spawnObjects = new List<GameObject>();
        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    using REPOLib.Objects.Sdk;

    public static class Enemies
    {
        public static void RegisterEnemy(EnemyContent content)
        {
            var setup = content.Setup;
            setup.spawnObjects = new List<PrefabRef>();
            foreach (var prefab in content.SpawnObjects)
                setup.spawnObjects.Add(new PrefabRef { PrefabName = prefab.name, Prefab = prefab });
            var parent = content.SpawnObjects[0].GetComponent<EnemyParent>();
            var director = EnemyDirector.instance;
            var list = parent.difficulty == EnemyParent.Difficulty.Difficulty3 ? director.enemiesDifficulty3
                : parent.difficulty == EnemyParent.Difficulty.Difficulty2 ? director.enemiesDifficulty2 : director.enemiesDifficulty1;
            list.Add(setup);
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true) =>
            EnemyDirector.instance.Spawn(enemySetup, position, rotation);
    }
}
