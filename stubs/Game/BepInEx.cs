// Stand-in for BepInEx 5 (the mod loader): plug-in base class and attributes, the loaded-plug-in table, config files, paths and logging.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; internal set; }

        // Like the loader, the plug-in's logger exists before Awake runs.
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            if (meta != null)
            {
                Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info);
                Info = info;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// Version is dropped here; BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        private static string Dir(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "bepinex-standin", name);
            Directory.CreateDirectory(d);
            return d;
        }

        public static string CachePath => Dir("cache");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in loader for one plug-in type: registered first, then its component is made (Awake runs).
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string location)
        {
            BepInPlugin meta = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType + " has no [BepInPlugin]");
            var info = new PluginInfo { Metadata = meta, Location = location };
            PluginInfos[meta.GUID] = info;
            var go = new GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var plugin = (BaseUnityPlugin)go.AddComponent(pluginType);
            plugin.Info = info;
            info.Instance = plugin;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        // Every line written by any source, in order (for tests).
        public static readonly List<string> Lines = new List<string>();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Each line goes straight to the static Lines list and the console; BepInEx instead raises
        /// the source's LogEvent for its listeners to write.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.Out.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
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

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal void SetSerialized(string text)
        {
            // Convert.ChangeType cannot turn text into an enum, and failures are dropped silently,
            // so such entries keep their default; BepInEx parses enums through its type converter
            // and logs a warning when a value cannot be read.
            try { BoxedValue = Convert.ChangeType(text, BoxedValue.GetType(), System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }

        internal string Serialized => Convert.ToString(BoxedValue, System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            Value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                T v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, this.value)) return;
                this.value = v;
                // No SettingChanged event is raised here, unlike BepInEx, so nothing but the save
                // reacts to a change.
                ConfigFile.OnSet();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // Values already in the file win over the defaults given to Bind.
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Contains("=") && !line.StartsWith("#"))
                    {
                        int eq = line.IndexOf('=');
                        stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            // Here saveOnInit saves even when the file exists, and with no entries bound yet the
            // file is rewritten with no lines; BepInEx reloads an existing file and saves on init
            // only when there is none.
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "." + key;
            if (entries.TryGetValue(id, out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (stored.TryGetValue(id, out string text)) entry.SetSerialized(text);
            entries[id] = entry;
            SaveOnConfigSet = save;
            if (save) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        internal void OnSet() { if (SaveOnConfigSet) Save(); }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (var group in entries.Values.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("# " + e.Description.Description);
                    lines.Add(e.Key + " = " + e.Serialized);
                }
                lines.Add("");
            }
            // Only bound entries are written, so values read from the file for keys never bound
            // are lost; BepInEx writes such orphaned values back.
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
