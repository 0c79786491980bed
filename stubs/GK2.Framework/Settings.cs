// Stands in for the GK2 Mod Framework's settings list. Here each Add binds (or takes the already
// bound) entry of that section and key in the mod's own ConfigFile and lists it, so reading or
// writing a setting through the framework reads or writes the mod's own config entry.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace GK2.Framework
{
    internal class Gk2Setting
    {
        internal string Section { get; }
        internal string Label { get; }
        internal int Order { get; }
        internal ConfigEntryBase Entry { get; }

        internal Gk2Setting(string section, string label, int order, ConfigEntryBase entry)
        {
            Section = section;
            Label = label;
            Order = order;
            Entry = entry;
        }
    }

    public class Gk2Settings
    {
        private readonly ConfigFile _config;
        private readonly List<Gk2Setting> _all = new List<Gk2Setting>();

        internal Gk2Settings(ConfigFile config)
        {
            _config = config;
        }

        internal IReadOnlyList<Gk2Setting> All
        {
            get { return _all; }
        }

        public void AddToggle(string section, string key, bool defaultValue, string label, string description, int order)
        {
            Add(section, key, defaultValue, label, description, order);
        }

        public void AddKeybind(string section, string key, KeyboardShortcut defaultValue, string label, string description, int order)
        {
            Add(section, key, defaultValue, label, description, order);
        }

        public void AddText(string section, string key, string defaultValue, string label, string description, int order)
        {
            Add(section, key, defaultValue, label, description, order);
        }

        private void Add<T>(string section, string key, T defaultValue, string label, string description, int order)
        {
            var entry = _config.Bind(section, key, defaultValue, new ConfigDescription(description ?? ""));
            _all.Add(new Gk2Setting(section, label, order, entry));
        }
    }
}
