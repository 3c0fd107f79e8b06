// Stand-in for BepInEx's configuration: a settings file of [Section] headers, "# " description
// lines and "Key = value" lines, read and written for real.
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

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\0" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigDefinition definition, Type type, object defaultValue, string description)
        {
            Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }

        // The lines Save writes above the setting itself.
        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description)) writer.WriteLine("# " + Description.Replace("\n", "\n# "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + Convert.ToString(DefaultValue, CultureInfo.InvariantCulture));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description)
            : base(definition, typeof(T), defaultValue, description) => value = defaultValue;

        /// <summary>
        /// Setting Value here only stores it; BepInEx's ConfigEntry also clamps through its
        /// AcceptableValue, raises SettingChanged and, with SaveOnConfigSet on, saves the file.
        /// </summary>
        public T Value { get => value; set => this.value = value; }

        public override object BoxedValue { get => value; set => this.value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file, bound or not; unbound ones are written back as they were.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => entries.Keys.ToList();

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        /// <summary>
        /// This stub never saves on Bind, unlike BepInEx, which saves after binding a new entry
        /// when SaveOnConfigSet is on (its default); here the file is written only by Save or by
        /// the constructor when the file is missing.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(def, defaultValue, description);
            entries[def] = entry;
            if (orphans.TryGetValue(def, out var text)) { entry.SetSerializedValue(text); orphans.Remove(def); }
            return entry;
        }

        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;
                var def = new ConfigDefinition(section, split[0].Trim());
                if (entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(split[1].Trim());
                else orphans[def] = split[1].Trim();
            }
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var all = entries.Keys.Concat(orphans.Keys);
            using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                foreach (var section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var def in section)
                    {
                        writer.WriteLine();
                        if (entries.TryGetValue(def, out var entry))
                        {
                            entry.WriteDescription(writer);
                            writer.WriteLine(def.Key + " = " + entry.GetSerializedValue());
                        }
                        else writer.WriteLine(def.Key + " = " + orphans[def]);
                    }
                    writer.WriteLine();
                }
        }
    }
}
