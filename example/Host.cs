using Mannequin;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace Example
{
    // The host's part, played with the stand-ins in stubs/: BepInEx loading the plug-in, and the
    // game starting a level, drawing its enemies and spawning them.
    public static class Host
    {
        // The game at start-up: its enemy director exists, then BepInEx adds the plug-in component
        // to its manager object, which runs Awake.
        public static Plugin Boot()
        {
            new GameObject("Enemy Director").AddComponent<EnemyDirector>();
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        // A level: a 40 m x 40 m floor with a grid of level points and the truck at its south end,
        // where the local player stands. The director draws its enemies and they are spawned.
        public static PlayerAvatar StartLevel()
        {
            NavMesh.AddFloor(-20f, -20f, 20f, 20f);
            var level = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            for (int x = -15; x <= 15; x += 10)
                for (int z = -15; z <= 15; z += 10)
                    level.LevelPathPoints.Add(Point(new Vector3(x, 0f, z), false));
            level.LevelPathTruck = Point(new Vector3(0f, 0f, -18f), true);
            level.LevelPathPoints.Add(level.LevelPathTruck);
            var player = AddPlayer("Host", level.LevelPathTruck.transform.position, true);
            level.Generated = true;

            var director = EnemyDirector.instance;
            director.AmountSetup();
            int i = 0;
            foreach (var setup in director.enemyList)
                Enemies.SpawnEnemy(setup, level.LevelPathPoints[i++ % 16].transform.position, Quaternion.identity, false);
            return player;
        }

        private static LevelPoint Point(Vector3 at, bool truck)
        {
            var p = new GameObject(truck ? "Level Point Truck" : "Level Point").AddComponent<LevelPoint>();
            p.transform.position = at;
            p.Truck = truck;
            return p;
        }

        // A player standing at a spot and looking north, with a camera at eye height.
        public static PlayerAvatar AddPlayer(string name, Vector3 at, bool local)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = at;
            var player = go.AddComponent<PlayerAvatar>();
            player.playerName = name;
            player.isLocal = local;
            go.AddComponent<PlayerHealth>();
            go.AddComponent<PhotonView>();
            var tumble = new GameObject("Tumble");
            tumble.transform.SetParent(go.transform, false);
            tumble.AddComponent<PlayerTumble>();
            var eye = new GameObject("Camera");
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            var camera = eye.AddComponent<Camera>();
            if (local) Camera.main = camera;
            go.SetActive(true);
            return player;
        }
    }
}
