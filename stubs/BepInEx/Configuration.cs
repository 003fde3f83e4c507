// Stand-in for the BepInEx loader: the plug-in's .cfg file and its settings.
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
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? "";
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return Section.GetHashCode() * 31 + Key.GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>Returns the nearest acceptable value.</summary>
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null || maxValue == null) throw new ArgumentNullException(minValue == null ? nameof(minValue) : nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be greater than maxValue");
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

        public override bool IsValid(object value)
        {
            return value is T && MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed.", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        /// <summary>A value not in the list falls back to the first value.</summary>
        public override object Clamp(object value)
        {
            return IsValid(value) ? value : AcceptableValues[0];
        }

        // EqualityComparer<string>.Default compares ordinally.
        public override bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Any(a => EqualityComparer<T>.Default.Equals(a, v));
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Keeps the value acceptable to the description's AcceptableValues.</summary>
        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            Value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            set { this.value = ClampValue(value); }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile
    {
        readonly object sync = new object();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Raw values read from the file; the unbound ones are written back unchanged.
        readonly Dictionary<ConfigDefinition, string> stored = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            lock (sync)
            {
                var existing = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (existing != null)
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException($"{definition} is already bound as {existing.SettingType.Name}.");
                }

                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (stored.TryGetValue(definition, out string raw) && TryParse(raw, typeof(T), out object parsed))
                    entry.Value = (T)parsed;
                entries.Add(entry);
                Save();
                return entry;
            }
        }

        /// <summary>Writes every bound entry, and the unbound ones read from the file, grouped by section.</summary>
        public void Save()
        {
            lock (sync)
            {
                var lines = new List<(ConfigDefinition Definition, string Value, string Description)>();
                foreach (var entry in entries)
                    lines.Add((entry.Definition, ToText(entry.BoxedValue), entry.Description.Description));
                foreach (var pair in stored)
                    if (!entries.Any(e => e.Definition.Equals(pair.Key)))
                        lines.Add((pair.Key, pair.Value, null));

                var text = new StringBuilder();
                foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section.Key).Append(']').AppendLine();
                    foreach (var line in section)
                    {
                        text.AppendLine();
                        if (!string.IsNullOrEmpty(line.Description))
                            foreach (var part in line.Description.Replace("\r\n", "\n").Split('\n'))
                                text.Append("## ").Append(part).AppendLine();
                        text.Append(line.Definition.Key).Append(" = ").Append(line.Value).AppendLine();
                    }
                    text.AppendLine();
                }

                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        void Read()
        {
            string section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                stored[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        /// <summary>False when the text does not parse; the caller then keeps the default.</summary>
        static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            var invariant = CultureInfo.InvariantCulture;
            if (type == typeof(string)) { value = text; return true; }
            if (type == typeof(bool)) { if (bool.TryParse(text, out bool b)) value = b; }
            else if (type == typeof(float)) { if (float.TryParse(text, NumberStyles.Float, invariant, out float f)) value = f; }
            else if (type == typeof(double)) { if (double.TryParse(text, NumberStyles.Float, invariant, out double d)) value = d; }
            else if (type == typeof(int)) { if (int.TryParse(text, NumberStyles.Integer, invariant, out int i)) value = i; }
            else if (type.IsEnum)
            {
                try { value = Enum.Parse(type, text, true); } catch (ArgumentException) { }
            }
            else
            {
                try { value = Convert.ChangeType(text, type, invariant); } catch (Exception) { }
            }
            return value != null;
        }
    }
}
