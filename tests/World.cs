using System;
using System.IO;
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
        private static readonly string ConfigFile = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.GUID + ".cfg");
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;

        protected World()
        {
            Engine.Reset();
            NavMesh.Clear();
            Sound.Played.Clear();
            PhotonNetwork.Sent.Clear();
            PhotonNetwork.IsMasterClient = true;
            GameManager.gameMode = 0;
            LocalizationSettings.SelectedLocale = null;
            GameAssets.Missing.Clear();
            new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
            if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
            Console.SetOut(log);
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
        protected static int Count(string text, string part) => text.Split(part).Length - 1;
    }
}
