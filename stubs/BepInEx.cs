// Small working replacement for BepInEx (the plug-in loader), written from the plug-in's calls:
// the BepInPlugin attribute, BaseUnityPlugin (Config, Logger, Info), Paths.BepInExRootPath,
// Chainloader.PluginInfos, ManualLogSource and the configuration classes (ConfigFile with Bind,
// Save, Reload and the non-public OrphanedEntries, ConfigEntry<T>, ConfigDefinition,
// ConfigDescription, AcceptableValueRange<T>). The .cfg file keeps BepInEx's layout: [Section],
// "## description", "# Setting type / Default value / Acceptable value range" and "Key = value".
// Nothing is loaded from DLLs: a host sets Paths.BepInExRootPath and constructs the plug-in.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Defaults to a BepInEx folder under the working directory, and any caller may set it. In
        /// BepInEx the loader sets it from the game's install folder, and other code cannot change
        /// it.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // Does what the loader and BepInEx's own constructor do: reads the attribute, opens
        // BepInEx/config/<GUID>.cfg (written at once if missing) and registers in Chainloader.
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", metadata.GUID + ".cfg"), true);
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Writes straight to standard output. BepInEx's ManualLogSource instead raises LogEvent
        /// and leaves the output to the registered log listeners, such as its console and disk log.
        /// </summary>
        private void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) => (Section, Key) = (section, key);
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
            (Description, AcceptableValues, Tags) = (description ?? "", acceptableValues, tags ?? Array.Empty<object>());
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be above maxValue");
            (MinValue, MaxValue) = (minValue, maxValue);
        }

        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) + " to " + ConfigEntryBase.Serialize(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description) =>
            (ConfigFile, Definition, SettingType, DefaultValue, Description) = (configFile, definition, settingType, defaultValue, description ?? new ConfigDescription(""));
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => Serialize(BoxedValue);

        // Text that does not parse leaves the current value as it is.
        public void SetSerializedValue(string value)
        {
            // No warning is logged here when parsing fails, unlike BepInEx, which logs that the
            // value could not be parsed and will be ignored.
            if (TryParse(value, SettingType, out var parsed)) BoxedValue = parsed;
        }

        internal static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static bool TryParse(string text, Type type, out object value)
        {
            try { value = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text.Trim()); }
            catch (Exception) { value = null; }
            return value != null;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => value = Clamped(defaultValue);

        public event EventHandler SettingChanged;

        // Clamped into the range; a real change raises SettingChanged and saves if SaveOnConfigSet.
        public T Value
        {
            get => value;
            set
            {
                value = Clamped(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void SetQuietly(T newValue) => value = Clamped(newValue);
        private T Clamped(T raw) => Description.AcceptableValues == null ? raw : (T)Description.AcceptableValues.Clamp(raw);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly List<ConfigEntryBase> bindOrder = new();

        // Reads the file if it exists; otherwise writes an empty one when saveOnInit.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigDefinition> Keys => bindOrder.Select(e => e.Definition);
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        // Values read from the file that no Bind has claimed yet; Save writes them back.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Any T is accepted here, and parsing relies on TypeDescriptor converters. BepInEx throws
        /// ArgumentException when its TomlTypeConverter has no converter for T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            if (OrphanedEntries.Remove(configDefinition, out var saved) && ConfigEntryBase.TryParse(saved, typeof(T), out var parsed))
                entry.SetQuietly((T)parsed);
            entries[configDefinition] = entry;
            bindOrder.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            var saveOnSet = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                var section = "";
                foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
                {
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                    var split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line[..split].Trim());
                    if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(line[(split + 1)..]);
                    else OrphanedEntries[definition] = line[(split + 1)..].Trim();
                }
            }
            finally { SaveOnConfigSet = saveOnSet; }
        }

        // Sections in the order first bound, then sections that only hold unclaimed saved values.
        public void Save()
        {
            var text = new StringBuilder();
            // BepInEx orders sections by name when saving, and for a plug-in's file it starts with
            // a header naming the plug-in. This stub keeps bind order and writes no header.
            foreach (var section in bindOrder.Select(e => e.Definition.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section)).Distinct())
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (var entry in bindOrder.Where(e => e.Definition.Section == section))
                {
                    if (entry.Description.Description.Length > 0) text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                    text.AppendLine($"{orphan.Key.Key} = {orphan.Value}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
