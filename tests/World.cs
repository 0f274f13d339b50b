/*
 * Gives each test a clean, isolated host and the helpers to drive it. The constructor resets all
 * static host state, then captures console output so that Log holds only what the plug-in wrote
 * during the test. Dispose restores the console and removes any settings file. Settings must be
 * written before Load so the plug-in reads them when it boots. Parallel runs are disabled because
 * all of this state is static and shared between tests.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using Mannequin;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Localization.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mannequin.Tests
{
    // A fresh host for each test: an empty scene, single player, no settings file; the plug-in's
    // log is read from the console as BepInEx writes it.
    public abstract class World : IDisposable
    {
        /// <summary>
        /// Deleted in both Fresh and Dispose so one test's settings never reach the next.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.GUID + ".cfg");
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;

        protected World()
        {
            Fresh();
            // Redirected after Fresh, so only output from the test itself lands in Log.
            Console.SetOut(log);
        }

        // An empty scene and the host's defaults.
        protected static void Fresh()
        {
            Engine.Reset();
            NavMesh.Clear();
            Sound.Played.Clear();
            PhotonNetwork.Sent.Clear();
            PhotonNetwork.IsMasterClient = true;
            GameManager.gameMode = 0;
            LocalizationSettings.SelectedLocale = null;
            GameAssets.Missing.Clear();
            // Removing every patch under the plug-in's id lets a later Load apply them again
            // without stacking them on the previous test's patches.
            new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
            if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
        }

        protected string Log => log.ToString();

        protected static void Settings(string text)
        {
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            File.WriteAllText(ConfigFile, text);
        }

        protected static Plugin Load() => Host.Boot();
        protected static PlayerAvatar Level() => Host.StartLevel();
        protected static void Run(float seconds) => Engine.Run(seconds);
        protected static MannequinAI Mannequin => MannequinAI.Existing();
        protected static Transform Body(MannequinAI ai) => ai.transform.parent.Find("Rigidbody");
        protected static Transform Joint(MannequinAI ai, string name) => ai.transform.parent.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        // Spawned by REPOLib at an exact spot, as the plug-in's debug key does.
        protected static MannequinAI Spawn(Vector3 at)
        {
            // Keeps the spawned Mannequin at the given spot for five seconds of game time instead
            // of letting it be teleported away.
            MannequinAI.SkipTeleportUntil = Time.time + 5f;
            // Index 0 takes the first spawned object; the AI component sits on one of its
            // children, not on the object itself.
            var parent = REPOLib.Modules.Enemies.SpawnEnemy(Plugin.Setup, at, Quaternion.identity, false)[0];
            return parent.GetComponentInChildren<MannequinAI>();
        }

        // A grabbable prop that can hit the Mannequin.
        protected static Collider Prop(float mass, string name = "Crate")
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
            go.AddComponent<Rigidbody>().mass = mass;
            go.AddComponent<PhysGrabObject>();
            return go.AddComponent<BoxCollider>();
        }

        // Something strikes the Mannequin's body at that speed, as the physics engine reports it.
        protected static void Hit(MannequinAI ai, Collider by, float speed) =>
            Body(ai).gameObject.SendMessage("OnCollisionEnter", new Collision(by, Vector3.forward * speed, Body(ai).position));

        protected static void Stand(PlayerAvatar p, Vector3 at, Vector3 facing)
        {
            p.transform.position = at;
            p.transform.rotation = Quaternion.LookRotation(facing);
        }

        /// <summary>
        /// Finds a non-public instance method by name on the object's own runtime type and invokes
        /// it with the given arguments.
        /// </summary>
        protected static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(target, args);

        protected static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);

        protected static void RunUntil(Func<bool> done, float max = 10f)
        {
            // Steps one 60 Hz frame at a time until done returns true or max seconds pass, so the
            // default of 10 allows at most 600 frames. The assert then fails the test if the
            // condition still isn't met.
            for (float t = 0f; t < max && !done(); t += 1f / 60f) Engine.Frame();
            Assert.True(done());
        }

        /// <summary>
        /// Counts matches by splitting: "a,b,a" split on "a" gives three pieces, so the result is
        /// 2.
        /// </summary>
        protected static int Count(string text, string part) => text.Split(part).Length - 1;
    }
}
