// Stand-in for BepInEx, written for this project: config files of [Section] / ## description / Key = Value text with typed entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Section and key must not be empty");
            // Surrounding whitespace is trimmed here and only these five characters are refused;
            // BepInEx throws on leading or trailing whitespace and also refuses tab, backslash and
            // quote characters.
            if ((section + key).IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0) throw new ArgumentException("Invalid character in section or key");
            Section = section.Trim(); Key = key.Trim();
        }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description ?? string.Empty; AcceptableValues = acceptableValues; }
        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue == null || minValue == null || minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile file, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; SettingType = type; Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue);
        public void SetSerializedValue(string text)
        {
            // Text that does not parse leaves the value as it was, with no message; BepInEx also
            // keeps the value but logs a warning.
            if (ConfigFile.TryParse(text, SettingType, out object value)) BoxedValue = value;
        }
        internal abstract void RaiseSettingChanged();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
            : base(file, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                var clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => value; set => Value = (T)value; }
        internal override void RaiseSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public class ConfigFile
    {
        readonly object gate = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly string owner;
        bool reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        internal ConfigFile(string configPath, bool saveOnInit, string ownerDescription)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerDescription;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Any T is accepted here; BepInEx throws for a type its TOML converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry;
            lock (gate)
            {
                if (entries.TryGetValue(definition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException("The setting " + definition + " is already bound with type " + existing.SettingType.Name);
                entry = new ConfigEntry<T>(this, defaultValue, configDescription);
                entries[definition] = entry;
                if (orphans.TryGetValue(definition, out string text))
                {
                    orphans.Remove(definition);
                    reloading = true;
                    try { entry.SetSerializedValue(text); } finally { reloading = false; }
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            lock (gate)
            {
                string section = string.Empty;
                var read = new Dictionary<ConfigDefinition, string>();
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int split = line.IndexOf('=');
                    if (split <= 0 || section.Length == 0) continue;
                    read[new ConfigDefinition(section, line.Substring(0, split))] = line.Substring(split + 1).Trim();
                }
                orphans.Clear();
                reloading = true;
                try
                {
                    foreach (var pair in read)
                        if (entries.TryGetValue(pair.Key, out var entry)) entry.SetSerializedValue(pair.Value);
                        else orphans[pair.Key] = pair.Value;
                }
                finally { reloading = false; }
            }
        }

        public void Save()
        {
            lock (gate)
            {
                var text = new StringBuilder();
                // BepInEx follows this line with a "## Plugin GUID" line; none is written here.
                if (owner != null) text.Append("## Settings file was created by plugin ").Append(owner).Append('\n').Append('\n');
                var all = entries.Select(e => (e.Key, (ConfigEntryBase)e.Value, e.Value.GetSerializedValue()))
                    .Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)))
                    .GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
                foreach (var group in all)
                {
                    text.Append('[').Append(group.Key).Append("]\n");
                    foreach (var (definition, entry, value) in group)
                    {
                        text.Append('\n');
                        if (entry != null)
                        {
                            if (entry.Description.Description.Length > 0)
                                foreach (string line in entry.Description.Description.Split('\n')) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                            text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                            text.Append("# Default value: ").Append(ToText(entry.DefaultValue)).Append('\n');
                            if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                            else if (entry.SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                        }
                        text.Append(definition.Key).Append(" = ").Append(value).Append('\n');
                    }
                    text.Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// BepInEx also raises a ConfigFile.SettingChanged event carrying the changed entry; here
        /// only the entry's own event fires, with empty arguments.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            entry.RaiseSettingChanged();
            if (!reloading && SaveOnConfigSet) Save();
        }

        /// <summary>
        /// Strings are written unchanged; BepInEx escapes backslashes and line breaks in string
        /// values and unescapes them on reading.
        /// </summary>
        internal static string ToText(object value) => value switch
        {
            null => string.Empty,
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text.Trim(), true);
                else if (type == typeof(bool)) value = bool.Parse(text.Trim());
                else value = Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) { return false; }
        }
    }
}
