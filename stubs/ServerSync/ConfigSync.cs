// Stand-in for the ServerSync library: it keeps the entries a mod registers (with whether each is
// synced and which one locks the configuration). Sending values between server and clients is the
// library's network part and is not rebuilt here.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig = true;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

        public override ConfigEntryBase BaseConfig => SourceConfig;
    }

    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        public readonly List<OwnConfigEntryBase> Entries = new List<OwnConfigEntryBase>();
        public OwnConfigEntryBase LockingEntry { get; private set; }

        public ConfigSync(string name) => Name = name;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            OwnConfigEntryBase known = Entries.Find(e => e.BaseConfig == configEntry);
            if (known != null) return (SyncedConfigEntry<T>)known;
            var synced = new SyncedConfigEntry<T>(configEntry);
            Entries.Add(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            SyncedConfigEntry<T> synced = AddConfigEntry(lockingConfig);
            LockingEntry = synced;
            return synced;
        }
    }
}
