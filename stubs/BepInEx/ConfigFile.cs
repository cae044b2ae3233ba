// Stand-in for BepInEx's ConfigFile and ConfigEntry: settings bound from code, kept in BepInEx's
// plain .cfg text ([Section], comments, Key = Value), read at Bind and saved on each change.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Holds settings bound from code and mirrors them in a .cfg text file: the constructor parses
    /// any existing file into orphans keyed by section and key, Bind claims a saved value or falls
    /// back to the default, and Bind and every Value assignment rewrite the whole file through
    /// Save. Unclaimed orphans are written back alongside the bound entries.
    /// </summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        // Values read from the file that no Bind has claimed yet; they are written back as they were.
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (!line.StartsWith("#") && equals > 0)
                    {
                        orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            // With saveOnInit this stub writes the file even when one already exists, unlike
            // BepInEx, which saves on init only when no file is there yet.
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// A value saved in the file wins over the default; one that does not parse is ignored.
        /// Binding the same section and key again returns the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase bound in entries)
            {
                if (bound.Section == section && bound.Key == key)
                {
                    return (ConfigEntry<T>)bound;
                }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            string saved;
            if (orphans.TryGetValue((section, key), out saved))
            {
                orphans.Remove((section, key));
                try
                {
                    entry.value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(saved);
                }
                catch (Exception)
                {
                    entry.value = defaultValue;
                }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes every entry, sections and keys in sorted order, with a blank line after each.
        /// </summary>
        public void Save()
        {
            List<(string section, string key, string text)> blocks = new List<(string, string, string)>();
            foreach (ConfigEntryBase entry in entries)
            {
                StringBuilder block = new StringBuilder();
                if (!string.IsNullOrEmpty(entry.Description))
                {
                    block.AppendLine("## " + entry.Description);
                }
                block.AppendLine("# Setting type: " + entry.SettingType.Name);
                block.AppendLine("# Default value: " + ToText(entry.SettingType, entry.DefaultValue));
                block.Append(entry.Key + " = " + ToText(entry.SettingType, entry.BoxedValue));
                blocks.Add((entry.Section, entry.Key, block.ToString()));
            }
            foreach (KeyValuePair<(string, string), string> orphan in orphans)
            {
                blocks.Add((orphan.Key.Item1, orphan.Key.Item2, orphan.Key.Item2 + " = " + orphan.Value));
            }

            StringBuilder text = new StringBuilder();
            string current = null;
            foreach ((string section, string key, string body) in blocks.OrderBy(b => b.section, StringComparer.Ordinal).ThenBy(b => b.key, StringComparer.Ordinal))
            {
                if (section != current)
                {
                    current = section;
                    text.AppendLine("[" + section + "]");
                    text.AppendLine();
                }
                text.AppendLine(body);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        static string ToText(Type type, object value)
        {
            // A bool is written here as True or False, while BepInEx's own converter writes it in
            // lower case.
            return TypeDescriptor.GetConverter(type).ConvertToInvariantString(value);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal Type SettingType { get; }
        internal string Description { get; }
        internal abstract object BoxedValue { get; }

        /// <summary>
        /// Boxed in the setting's type, so a float entry's default is cast back with (float).
        /// </summary>
        public object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        /// <summary>
        /// Setting the value saves the file.
        /// </summary>
        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                ConfigFile.Save();
            }
        }

        internal override object BoxedValue
        {
            get { return value; }
        }
    }
}
