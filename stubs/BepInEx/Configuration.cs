// Stand-in for BepInEx's settings file: a small working replacement. The file is read when the
// ConfigFile is made; Bind takes the value the file holds for that section and key, else the
// default; values are clamped or checked by the entry's AcceptableValue; text is read and written
// with the invariant culture; Save writes each bound entry under [section] as `key = value`, with
// its description as # comment lines above it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.IndexOf('=') is int split && split > 0)
                    m_read[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        // While true, setting an entry's Value saves the file at once.
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase bound = m_entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_read.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.SetSerializedValue(text); }
                catch (FormatException) { entry.Value = defaultValue; }
            }
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append('\n');
                    // This stub writes only the description, each line after "# ". BepInEx writes
                    // description lines after "## " and adds comments giving the setting's type,
                    // default value and acceptable values.
                    foreach (string line in (entry.Description?.Description ?? "").Split('\n').Where(l => l.Length > 0))
                        text.Append("# ").Append(line).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                }
                text.Append('\n');
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static object Parse(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            m_file = file;
            m_value = Clamp(defaultValue);
        }

        public T Value
        {
            get => m_value;
            set
            {
                m_value = Clamp(value);
                // This stub saves on every set, even when the value is unchanged. BepInEx returns
                // early when the clamped value equals the current one, so it neither saves nor
                // raises SettingChanged.
                if (m_file.SaveOnConfigSet) m_file.Save();
            }
        }

        private T Clamp(T value) =>
            Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        public override string GetSerializedValue() => ConfigFile.Serialize(m_value);

        // Text that does not parse as T throws FormatException.
        public override void SetSerializedValue(string value)
        {
            try { Value = (T)ConfigFile.Parse(typeof(T), value); }
            catch (Exception e) when (e is InvalidCastException || e is OverflowException) { throw new FormatException(e.Message, e); }
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags argument is dropped here; BepInEx keeps it in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        // The value itself where it is acceptable, else the nearest acceptable one.
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    // Holds the values a setting may take; any other value becomes the first of them.
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// This stub accepts an empty list, and Clamp then throws on AcceptableValues[0]. BepInEx
        /// throws in the constructor when the list is null or empty.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) =>
            AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
    }
}
