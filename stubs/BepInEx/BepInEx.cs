// Stand-in for the host assembly BepInEx (the plug-in loader): the plug-in base class, its attribute,
// the log source, and a small working configuration file (Bind stores and returns values; Save writes
// the file and a new ConfigFile reads it back).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Where the host keeps config files; the loader sets it before it creates the plug-in.</summary>
        public static string ConfigDirectory = Path.Combine(Path.GetTempPath(), "BepInEx", "config");

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // A class without the BepInPlugin attribute falls back to its full type name here,
            // while BepInEx's own constructor throws an exception for such a plug-in.
            var guid = info?.GUID ?? GetType().FullName;
            Logger = new ManualLogSource(info?.Name ?? guid);
            Config = new ConfigFile(Path.Combine(ConfigDirectory, guid + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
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
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Writes straight to standard error, while BepInEx raises a log event that its listeners,
        /// such as its console and its disk log, pick up.
        /// </summary>
        void Write(string level, object data) => Console.Error.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Takes any text here, while BepInEx rejects sections and keys that hold characters such
        /// as '=', '[', ']' or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags are dropped here, while BepInEx keeps them in a Tags property.
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Does not check the bounds here, while BepInEx throws an ArgumentException when minValue
        /// is not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Text => ConfigFile.ToText(BoxedValue);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public T DefaultValue { get; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file that no Bind has claimed yet.</summary>
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                OrphanedEntries.Remove(definition);
                try { entry.BoxedValue = FromText(text, typeof(T)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var text = line.Substring(split + 1).Trim();
                // A stored value that does not parse throws out of Reload here, while BepInEx logs
                // a warning and keeps the entry's current value.
                if (entries.TryGetValue(definition, out var entry)) entry.BoxedValue = FromText(text, entry.BoxedValue.GetType());
                else OrphanedEntries[definition] = text;
            }
        }

        /// <summary>
        /// Writes only "key = value" lines under sections sorted by name, while BepInEx also writes
        /// a header and puts each entry's description, type and default value above it as #
        /// comments.
        /// </summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            void Add(ConfigDefinition d, string text)
            {
                if (!sections.TryGetValue(d.Section, out var lines)) sections[d.Section] = lines = new List<string>();
                lines.Add(d.Key + " = " + text);
            }
            foreach (var entry in entries.Values) Add(entry.Definition, entry.Text);
            foreach (var orphan in OrphanedEntries) Add(orphan.Key, orphan.Value);
            var file = new StringBuilder();
            foreach (var section in sections)
            {
                file.Append('[').Append(section.Key).AppendLine("]");
                foreach (var line in section.Value) file.AppendLine(line);
                file.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, file.ToString());
        }

        internal static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        static object FromText(string text, Type type) => type.IsEnum
            ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
