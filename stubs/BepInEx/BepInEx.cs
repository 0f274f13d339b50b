// Stand-in for BepInEx, written for this project from what the plug-in calls: the plug-in
// attributes, BaseUnityPlugin with its Config and Logger, config entries bound with their ranges
// and read from BepInEx/config/GUID.cfg ("[Section]" and "Key = Value" lines) when that file
// exists, and log sources that write to the console as BepInEx's console does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The guid is dropped here, whereas BepInEx keeps it as DependencyGUID and, with the
        /// default hard dependency flag, does not load a plug-in whose dependency is missing.
        /// </summary>
        public BepInDependency(string guid) { }
    }

    /// <summary>
    /// ConfigPath is relative to the working folder here, whereas in BepInEx it is a full path
    /// under the BepInEx root folder.
    /// </summary>
    public static class Paths
    {
        // The game's BepInEx/config folder; the game runs from its own folder.
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = Logging.Logger.CreateLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        public override object Clamp(object value) => Array.IndexOf(AcceptableValues, (T)value) >= 0 ? value : AcceptableValues[0];
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are ignored here, while BepInEx keeps them in Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public class ConfigEntry<T>
    {
        private T value;
        public ConfigDescription Description { get; }
        internal ConfigEntry(T defaultValue, ConfigDescription description) { Description = description; Value = defaultValue; }
        public T Value
        {
            get => value;
            // Unlike BepInEx, setting Value here raises no SettingChanged event and never saves
            // the file.
            set => this.value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        /// <summary>
        /// Nothing is ever written here. BepInEx creates or rewrites the file when saveOnInit is
        /// true and after settings change. Here saveOnInit is ignored, and a missing file stays
        /// missing.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call makes a new entry here, whereas BepInEx hands back the entry already bound
        /// under the same section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (saved.TryGetValue((section, key), out var text))
            {
                try
                {
                    entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { }
            }
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
