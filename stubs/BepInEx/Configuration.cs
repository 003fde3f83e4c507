// Stand-in for the BepInEx loader: the plug-in's .cfg file and its settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>Returns the nearest acceptable value.</summary>
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // There is no check that min is below max here, unlike BepInEx, whose constructor
            // throws.
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            if (max.CompareTo(value) < 0) return max;
            return value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            // An empty or null list is not rejected here, unlike BepInEx, which throws.
            values = acceptableValues;
        }

        /// <summary>A value not in the list falls back to the first value.</summary>
        public override object Clamp(object value)
        {
            return values.Contains((T)value) ? value : values[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            Value = defaultValue;
        }

        /// <summary>Kept acceptable to the description's AcceptableValues.</summary>
        public T Value
        {
            get { return value; }
            // Setting Value here neither raises SettingChanged nor saves the file, unlike BepInEx.
            set { this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
        }

        public override object BoxedValue { get { return Value; } }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, by section and key.
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (File.Exists(path)) Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Binding a key again gives the entry already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding a key that is already bound with another type adds a second entry here,
            // where BepInEx throws.
            var entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (stored.TryGetValue((section, key), out string raw))
                entry.Value = (T)Parse(raw, typeof(T), defaultValue);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry, grouped by section, with its description as "## " lines.</summary>
        void Save()
        {
            // Only bound entries are written, so keys read from the file but never bound are lost,
            // unlike BepInEx, which keeps orphaned entries.
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append(']').AppendLine();
                foreach (var entry in section)
                {
                    text.AppendLine();
                    foreach (var part in entry.Description.Description.Split('\n'))
                        text.Append("## ").Append(part).AppendLine();
                    text.Append(entry.Key).Append(" = ").Append(ToText(entry.BoxedValue)).AppendLine();
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        void Read()
        {
            string section = "";
            foreach (var rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0 && !line.StartsWith("#"))
                    stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        static string ToText(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            return value.ToString();
        }

        /// <summary>Text that does not parse keeps the default.</summary>
        static object Parse(string text, Type type, object defaultValue)
        {
            if (type == typeof(bool)) return bool.TryParse(text, out bool b) ? b : defaultValue;
            if (type == typeof(float)) return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
            // Types other than bool and float get the raw text, so the cast in Bind throws for a
            // stored int, unlike BepInEx, which converts many more types.
            return text;
        }
    }
}
