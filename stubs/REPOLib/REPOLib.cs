// Stand-in for REPOLib, written for this project from what the plug-in calls: EnemyContent with
// its private _setup and _spawnObjects, RegisterEnemy, which adds the prefabs to the setup and the
// setup to the game director's list of its difficulty, and SpawnEnemy.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup;
        private List<GameObject> _spawnObjects;
        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    using REPOLib.Objects.Sdk;

    public static class Enemies
    {
        private static readonly List<EnemyContent> registered = new List<EnemyContent>();
        public static IReadOnlyList<EnemyContent> RegisteredEnemies => registered;

        public static void RegisterEnemy(EnemyContent content)
        {
            var setup = content.Setup;
            registered.Add(content);
            foreach (var prefab in content.SpawnObjects) setup.spawnObjects.Add(new PrefabRef { Prefab = prefab });
            var parent = content.SpawnObjects.Count > 0 ? content.SpawnObjects[0].GetComponent<EnemyParent>() : null;
            var director = EnemyDirector.instance;
            if (!parent || !director) return;
            var list = parent.difficulty == EnemyParent.Difficulty.Difficulty1 ? director.enemiesDifficulty1
                : parent.difficulty == EnemyParent.Difficulty.Difficulty2 ? director.enemiesDifficulty2 : director.enemiesDifficulty3;
            list.Add(setup);
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            var spawned = new List<EnemyParent>();
            foreach (var pr in enemySetup.spawnObjects)
            {
                var parent = Object.Instantiate(pr.Prefab, position, rotation).GetComponent<EnemyParent>();
                if (!parent) continue;
                if (!spawnDespawned) parent.Spawn();
                spawned.Add(parent);
            }
            return spawned;
        }
    }
}
