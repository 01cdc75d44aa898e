// Stand-in for BepInEx: not the real BepInEx; just enough for the plug-in to run here.
// A settings file of sections and "Key = value" lines, bound to typed entries (bool, int, float, enums).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<IConfigEntry> _entries = new List<IConfigEntry>();
        /// <summary>The values read from the file, by section and key.</summary>
        private readonly Dictionary<(string Section, string Key), string> _read = new Dictionary<(string, string), string>();

        /// <summary>Reads the file at <paramref name="configPath"/> if it exists.</summary>
        public ConfigFile(string configPath)
        {
            _path = Path.GetFullPath(configPath);
            if (File.Exists(_path)) Read();
        }

        /// <summary>
        /// The entry under section and key: the one already bound as it is, or a new one with the value written
        /// in the file (brought within its range) or else its default. Then the file is written again.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_read.TryGetValue((section, key), out var raw) && TryParse(typeof(T), raw, out var read)) entry.Load((T)read);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry, grouped by section.</summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.Select(e => e.Section).Distinct())
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.Append('[').Append(section).AppendLine("]");
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    sb.AppendLine();
                    e.WriteTo(sb);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();   // the last one written counts
            }
        }

        internal static bool TryParse(Type t, string s, out object value)
        {
            value = null;
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(bool)) { if (bool.TryParse(s, out var b)) value = b; }
            else if (t == typeof(int)) { if (int.TryParse(s, NumberStyles.Integer, inv, out var i)) value = i; }
            else if (t == typeof(float)) { if (float.TryParse(s, NumberStyles.Float, inv, out var f)) value = f; }
            else if (t.IsEnum)
            {
                var name = Enum.GetNames(t).FirstOrDefault(n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase));
                if (name != null) value = Enum.Parse(t, name);
            }
            return value != null;
        }

        internal static string Format(object v) =>
            v is bool b ? (b ? "true" : "false")
            : v is float f ? f.ToString("R", CultureInfo.InvariantCulture)
            : v is IFormattable x ? x.ToString(null, CultureInfo.InvariantCulture)
            : v?.ToString() ?? "";
    }

    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        void WriteTo(StringBuilder sb);
    }

    /// <summary>One setting of a <see cref="ConfigFile"/>.</summary>
    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private readonly ConfigDescription _description;
        private readonly string _section, _key;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            _section = section;
            _key = key;
            _default = defaultValue;
            _description = description;
            _value = Clamp(defaultValue);
        }

        string IConfigEntry.Section => _section;
        string IConfigEntry.Key => _key;

        /// <summary>Raised when <see cref="Value"/> is set to a different value (after the file is saved).</summary>
        public event EventHandler SettingChanged;

        /// <summary>The setting. Setting it brings the value within the acceptable range; a change is saved and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>A value read from the file at Bind: clamped, neither saved nor announced.</summary>
        internal void Load(T value) => _value = Clamp(value);

        private T Clamp(T value) => _description.AcceptableValues != null ? (T)_description.AcceptableValues.Clamp(value) : value;

        void IConfigEntry.WriteTo(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(_description.Description))
                sb.Append("## ").AppendLine(_description.Description.Replace("\r\n", "\n").Replace("\n", Environment.NewLine + "## "));
            sb.Append("# Setting type: ").AppendLine(typeof(T).Name);
            sb.Append("# Default value: ").AppendLine(ConfigFile.Format(_default));
            if (_description.AcceptableValues != null)
                sb.AppendLine(_description.AcceptableValues.Describe());
            else if (typeof(T).IsEnum)
                sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(typeof(T))));
            sb.Append(_key).Append(" = ").AppendLine(ConfigFile.Format(_value));
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>What values a setting accepts.</summary>
    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value.</summary>
        internal abstract object Clamp(object value);
        /// <summary>The comment line written above the setting in the file.</summary>
        internal abstract string Describe();
    }

    /// <summary>Values from min to max, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            return _min.CompareTo(v) > 0 ? _min : _max.CompareTo(v) < 0 ? _max : v;
        }

        internal override string Describe() =>
            $"# Acceptable value range: From {ConfigFile.Format(_min)} to {ConfigFile.Format(_max)}";
    }
}
