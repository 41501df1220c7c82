// Stand-in for the mod loader (BepInEx): config files (<GUID>.cfg) and their entries. Written from the plug-ins' calls; not the loader's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One plug-in's settings file. The file is plain text: "[Section]" headers, "## " description
    /// lines, "# " comment lines and "Key = Value" lines. Bind reads a value already in the file
    /// and otherwise uses the default; the file is rewritten after each Bind and each change of a
    /// value, keeping values of keys not bound (yet).
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string, string)> fileOrder = new List<(string, string)>();
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly List<ConfigEntryBase> entryOrder = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = (section, key);
            if (entries.TryGetValue(id, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException($"[{section}] {key} is already bound with type {existing.SettingType.Name}");
            }

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (fileValues.TryGetValue(id, out string text))
            {
                entry.SetFromText(text);
            }
            entries[id] = entry;
            entryOrder.Add(entry);
            Save();
            return entry;
        }

        private void Reload()
        {
            fileValues.Clear();
            fileOrder.Clear();
            if (!File.Exists(ConfigFilePath)) return;

            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                if (!fileValues.ContainsKey(id)) fileOrder.Add(id);
                fileValues[id] = line.Substring(eq + 1).Trim();
            }
        }

        internal void Save()
        {
            // Bound entries first, in binding order, then any keys only found in the file.
            var sections = new List<string>();
            var lines = new Dictionary<string, StringBuilder>();
            StringBuilder For(string section)
            {
                if (!lines.TryGetValue(section, out StringBuilder sb))
                {
                    sb = new StringBuilder();
                    lines[section] = sb;
                    sections.Add(section);
                }
                return sb;
            }

            foreach (ConfigEntryBase entry in entryOrder)
            {
                StringBuilder sb = For(entry.Section);
                if (!string.IsNullOrEmpty(entry.Description))
                {
                    foreach (string d in entry.Description.Split('\n')) sb.AppendLine("## " + d.TrimEnd('\r'));
                }
                // BepInEx also writes a "# Setting type:" line above the default value; this stub
                // writes only the "## " description lines, the default-value line and the key
                // line.
                sb.AppendLine("# Default value: " + entry.DefaultText);
                sb.AppendLine(entry.Key + " = " + entry.ValueText);
                sb.AppendLine();
            }
            foreach (var id in fileOrder)
            {
                if (entries.ContainsKey(id)) continue;
                For(id.Item1).AppendLine(id.Item2 + " = " + fileValues[id]).AppendLine();
            }

            var text = new StringBuilder();
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]").AppendLine();
                text.Append(lines[section]);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public string Description { get; }

        internal abstract Type SettingType { get; }

        internal abstract string ValueText { get; }

        internal abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            // BepInEx also converts enums, double, long and other types through its type
            // converters; this stub accepts only int, float, bool and string, and throws
            // ArgumentException for every other type.
            if (typeof(T) != typeof(int) && typeof(T) != typeof(float) && typeof(T) != typeof(bool) && typeof(T) != typeof(string))
            {
                throw new ArgumentException($"Config type {typeof(T).Name} is not supported (int, float, bool, string)");
            }
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T DefaultValue { get; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                // This stub raises no SettingChanged event and always saves on a change. BepInEx
                // raises that event and saves only while SaveOnConfigSet is on.
                ConfigFile.Save();
            }
        }

        internal override Type SettingType => typeof(T);

        internal override string ValueText => ToText(value);

        internal override string DefaultText => ToText(DefaultValue);

        internal void SetFromText(string text)
        {
            object parsed = null;
            if (typeof(T) == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) parsed = i;
            else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) parsed = f;
            else if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool b)) parsed = b;
            else if (typeof(T) == typeof(string)) parsed = text;
            // A value that does not parse leaves the default in place (and the file is rewritten
            // with it).
            if (parsed != null) value = (T)parsed;
        }

        private static string ToText(T v)
        {
            if (v is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            if (v is int i) return i.ToString(CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "true" : "false";
            return v?.ToString() ?? "";
        }
    }
}
