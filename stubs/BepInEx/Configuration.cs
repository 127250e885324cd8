// Stand-in for BepInEx configuration: a <GUID>.cfg file of sections and "key = value" lines, with typed entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// No characters are checked here; BepInEx throws an ArgumentException for a section or key
        /// that holds characters which would break the file format, such as '=' or '['.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) { return o != null && o.Section == Section && o.Key == Key; }
        public override bool Equals(object o) { return Equals(o as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\u0001" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string here, while BepInEx throws an
            // ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract partial class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Any pair is accepted here; BepInEx throws an ArgumentException unless minValue is below
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) { return MinValue; }
            if (MaxValue.CompareTo(value) < 0) { return MaxValue; }
            return value;
        }

        public override string ToDescriptionString() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = desc ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }
        /// <summary>
        /// A value that fails to convert throws out of this method here, so Reload stops at that
        /// line; BepInEx catches the failure, logs a warning and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        internal void Write(StringBuilder sb)
        {
            if (Description.Description.Length > 0) { sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n'); }
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) { sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n'); }
            sb.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append("\n\n");
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            m_value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                value = (T)ClampValue(value);
                if (Equals(m_value, value)) { return; }
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this, this);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) { Reload(); }
            else if (saveOnInit) { Save(); }
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { return m_entries[key]; } }
        public IEnumerable<ConfigDefinition> Keys { get { return m_entries.Keys; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription configDescription = null)
        {
            // No check that T has a converter is made here; BepInEx's Bind throws an
            // ArgumentException for a type its converter does not support.
            if (m_entries.TryGetValue(def, out ConfigEntryBase old)) { return (ConfigEntry<T>)old; }
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            m_entries[def] = entry;
            // A value the user wrote in the file wins over the default.
            if (m_orphans.TryGetValue(def, out string text))
            {
                try { entry.SetSerializedValue(text); }
                catch (Exception) { }
                m_orphans.Remove(def);
            }
            if (SaveOnConfigSet) { Save(); }
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = m_entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) { continue; }
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) { continue; }
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (m_entries.TryGetValue(def, out ConfigEntryBase e)) { e.SetSerializedValue(value); }
                else { m_orphans[def] = value; }
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> g in m_entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(g.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in g) { e.Write(sb); }
            }
            foreach (KeyValuePair<ConfigDefinition, string> kv in m_orphans)
            {
                // Each orphan gets its own section header after all bound sections, so a section
                // can appear twice; BepInEx writes orphans inside their section along with the
                // bound entries.
                sb.Append('[').Append(kv.Key.Section).Append("]\n").Append(kv.Key.Key).Append(" = ").Append(kv.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) { Save(); }
        }
    }

    public static partial class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (value == null) { return ""; }
            if (value is IFormattable f) { return f.ToString(null, CultureInfo.InvariantCulture); }
            return value is bool b ? (b ? "true" : "false") : value.ToString();
        }

        public static object ConvertToValue(string value, Type type)
        {
            // Strings pass through unchanged here; BepInEx escapes backslashes, quotes and line
            // breaks on save and unescapes them on load.
            if (type == typeof(string)) { return value; }
            if (type.IsEnum) { return Enum.Parse(type, value, true); }
            var parse = type.GetMethod("Deserialize", new[] { typeof(string) });
            if (parse != null && parse.IsStatic) { return parse.Invoke(null, new object[] { value }); }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
