// Small working replacement for ServerSync (the library that pushes a server's config values to
// clients), written from the plug-in's calls: new ConfigSync(guid) with its version settings,
// AddLockingConfigEntry and AddConfigEntry(...).SynchronizedConfig. There is no server here and
// no networking: it only keeps what was registered, so a host or test can inspect it.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public ConfigEntryBase BaseConfig { get; protected set; }
        public bool SynchronizedConfig { get; set; } = true;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => BaseConfig = SourceConfig = sourceConfig;

        public ConfigEntry<T> SourceConfig { get; }
    }

    public class ConfigSync
    {
        private readonly List<OwnConfigEntryBase> configEntries = new();

        public ConfigSync(string name) => Name = name;

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        public IReadOnlyList<OwnConfigEntryBase> ConfigEntries => configEntries;
        public OwnConfigEntryBase LockingConfigEntry { get; private set; }

        // Recorded only: a real server would make clients use its values while this is true.
        public OwnConfigEntryBase AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible =>
            LockingConfigEntry = new SyncedConfigEntry<T>(lockingConfig);

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var entry = new SyncedConfigEntry<T>(configEntry);
            configEntries.Add(entry);
            return entry;
        }
    }
}
