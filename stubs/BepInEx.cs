// Stand-in for BepInEx (the plug-in loader): BaseUnityPlugin, the plug-in attributes, Chainloader's
// plug-in table, Paths, the configuration file (BepInEx.Configuration) and log sources (BepInEx.Logging).
// ConfigFile keeps its entries in a plain "[Section] / Key = Value" file, read back on Bind.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) => this.MinimumVersion = MinimumDependencyVersion;
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public string MinimumVersion { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>
    /// Unlike BepInEx, which sets ConfigPath itself to the config folder under its own directory
    /// and gives it a private setter, this stub's ConfigPath is publicly settable and starts under
    /// the system temp folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>Where plug-in settings live; the host may point it elsewhere before loading.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "CompanyItemsHost", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            // If a plug-in class lacks BepInPlugin, this stub falls back to the type's name for
            // the settings file and the log source. BepInEx instead refuses to construct such a
            // plug-in and throws.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (metadata?.GUID ?? GetType().Name) + ".cfg"), true, metadata);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata?.Name ?? GetType().Name);
            if (metadata != null) Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        /// <summary>The comment line the file shows for the accepted values.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + Text(MinValue) + " to " + Text(MaxValue);
        private static string Text(T bound) => Convert.ToString(bound, System.Globalization.CultureInfo.InvariantCulture);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => value is T t && AcceptableValues.Contains(t) ? t : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags argument is accepted and then dropped, so this stub has no Tags property,
        /// unlike BepInEx's ConfigDescription, which keeps the tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description) { Section = section; Key = key; Description = description; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract string Serialize();
        public abstract void Deserialize(string text);
        public abstract Type SettingType { get; }
        public abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description)
        {
            ConfigFile = file;
            DefaultValue = defaultValue;
            value = Accept(defaultValue);
        }

        public ConfigFile ConfigFile { get; }
        public T DefaultValue { get; }
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var accepted = Accept(value);
                if (Equals(this.value, accepted)) return;
                this.value = accepted;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Accept(T candidate) => Description?.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);

        public override string Serialize() => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        public override Type SettingType => typeof(T);
        public override string DefaultText => Convert.ToString(DefaultValue, System.Globalization.CultureInfo.InvariantCulture);

        public override void Deserialize(string text)
        {
            try
            {
                var type = typeof(T);
                object parsed = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
                value = Accept((T)parsed);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or OverflowException)
            {
                // A value that does not parse keeps the default, as BepInEx does.
            }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        /// <summary>A file owned by a plug-in is saved under a header naming the plug-in and its version.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            owner = ownerMetadata;
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit && !File.Exists(configPath)) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigEntryBase> Entries => entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (stored.TryGetValue((section, key), out var text)) entry.Deserialize(text);
            entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public void Reload()
        {
            stored.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (var entry in entries.Values)
                if (stored.TryGetValue((entry.Section, entry.Key), out var text)) entry.Deserialize(text);
        }

        public void Save()
        {
            foreach (var entry in entries.Values) stored[(entry.Section, entry.Key)] = entry.Serialize();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var writer = new StreamWriter(ConfigFilePath);
            if (owner != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                writer.WriteLine($"## Plugin GUID: {owner.GUID}");
                writer.WriteLine();
            }
            foreach (var group in stored.GroupBy(p => p.Key.Item1).OrderBy(g => g.Key))
            {
                writer.WriteLine($"[{group.Key}]");
                writer.WriteLine();
                foreach (var pair in group)
                {
                    if (entries.TryGetValue(pair.Key, out var entry))
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description))
                            writer.WriteLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                        writer.WriteLine("# Setting type: " + entry.SettingType.Name);
                        writer.WriteLine("# Default value: " + entry.DefaultText);
                        if (entry.Description?.AcceptableValues != null) writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    writer.WriteLine($"{pair.Key.Item2} = {pair.Value}");
                    writer.WriteLine();
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public event Action<LogLevel, object> LogEvent;
        /// <summary>
        /// This stub prints every message straight to standard output, whatever its level. BepInEx
        /// instead hands each message to its registered log listeners, which decide where it goes.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(level, data);
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>
        /// The new source is not added to any shared source list here, unlike BepInEx's
        /// Logger.CreateLogSource, which registers it in Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
