// Stand-in for CSync (com.sigurd.csync): synced config classes whose entries read through their bound BepInEx config entries.
using System;
using BepInEx.Configuration;
using CSync.Lib;

namespace CSync.Lib
{
    public class SyncedConfig2<T> where T : SyncedConfig2<T>
    {
        public SyncedConfig2(string guid) { }
    }

    // One process holds host and clients, so every peer already reads the same entries.
    public class SyncedEntry<T>
    {
        public ConfigEntry<T> Entry { get; }

        public SyncedEntry(ConfigEntry<T> entry) { Entry = entry; }

        public T Value
        {
            get => Entry.Value;
            set => Entry.Value = value;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncedEntryFieldAttribute : Attribute
    {
    }

    public static class ConfigManager
    {
        public static void Register<T>(T config) where T : SyncedConfig2<T> { }
    }
}

namespace CSync.Extensions
{
    public static class SyncedBindingExtensions
    {
        public static SyncedEntry<V> BindSyncedEntry<V>(this ConfigFile configFile, string section, string key, V defaultVal, ConfigDescription desc = null) =>
            new SyncedEntry<V>(configFile.Bind(section, key, defaultVal, desc));

        public static SyncedEntry<V> BindSyncedEntry<V>(this ConfigFile configFile, string section, string key, V defaultVal, string description) =>
            new SyncedEntry<V>(configFile.Bind(section, key, defaultVal, description));
    }
}
