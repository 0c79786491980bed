// Stands in for BepInEx's ConfigFile. Here it reads and writes a real .cfg file: [Section] heads,
// "Key = value" lines and "#" comments. Values the file holds but no code has bound yet wait in
// OrphanedEntries; Bind takes its value from there, and Save writes entries and orphans back with
// each entry's description, type and default as comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The entries, the orphans and the file are only touched under _ioLock. Bind calls Save while
    /// it holds that lock, which works because Monitor locks are reentrant. Reading the file in the
    /// constructor fills OrphanedEntries before any Bind, so a later Bind finds its stored text
    /// there, and a second Bind of the same definition returns the first entry cast to the
    /// requested type.
    /// </summary>
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;

        internal string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // Non-public as in BepInEx; the plug-in reaches it by reflection.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null)
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_ioLock) return _entries.Keys.ToList(); }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return _entries[key]; }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        internal ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var bound))
                {
                    return (ConfigEntry<T>)bound;
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                // A value the file already held for this setting wins over the default.
                if (OrphanedEntries.TryGetValue(configDefinition, out var raw))
                {
                    entry.Load(raw);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        /// <summary>
        /// Private here and with no ConfigReloaded event, unlike BepInEx, where Reload is public
        /// and raises ConfigReloaded after reading the file.
        /// </summary>
        private void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0)
                    {
                        continue;
                    }
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var entry))
                    {
                        entry.Load(value);
                    }
                    else
                    {
                        OrphanedEntries[def] = value;
                    }
                }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                var text = new StringBuilder();
                if (_owner != null)
                {
                    text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                    text.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n');
                    text.Append('\n');
                }
                // Bound entries and orphans are written together, sorted by section and key.
                var all = _entries.Keys.Concat(OrphanedEntries.Keys)
                    .OrderBy(d => d.Section, StringComparer.Ordinal)
                    .ThenBy(d => d.Key, StringComparer.Ordinal);
                string section = null;
                foreach (var def in all)
                {
                    if (section != def.Section)
                    {
                        section = def.Section;
                        text.Append('[').Append(section).Append("]\n\n");
                    }
                    if (_entries.TryGetValue(def, out var entry))
                    {
                        WriteEntry(text, entry);
                    }
                    else
                    {
                        text.Append(def.Key).Append(" = ").Append(OrphanedEntries[def]).Append("\n\n");
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        private static void WriteEntry(StringBuilder text, ConfigEntryBase entry)
        {
            string description = entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
            {
                foreach (string line in description.Replace("\r", "").Split('\n'))
                {
                    text.Append("## ").Append(line).Append('\n');
                }
            }
            text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(ValueText.Write(entry.DefaultValue, entry.SettingType)).Append('\n');
            // No acceptable-values line follows the default here, unlike BepInEx, which writes one
            // from the description's AcceptableValues when they are set.
            text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
        }

        internal void OnSettingChanged(ConfigEntryBase changed)
        {
            // This only saves, while BepInEx's ConfigFile also raises its own SettingChanged event
            // for the changed entry at this point; this stub has no such event.
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }
}
