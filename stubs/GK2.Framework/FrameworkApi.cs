// Stands in for the GK2 Mod Framework's registry. Here RegisterMod lets the mod declare its
// settings, keeps it in the list and logs it; Describe prints every registered mod with its
// settings by translated section for the host program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace GK2.Framework
{
    public static class FrameworkApi
    {
        private static readonly List<RegisteredMod> Registered = new List<RegisteredMod>();
        private static readonly ManualLogSource Log = Logger.CreateLogSource("GK2 Mod Framework");

        public static IEnumerable<RegisteredMod> Mods
        {
            get { return Registered.AsReadOnly(); }
        }

        public static void RegisterMod(Gk2ModBase mod, ConfigFile config)
        {
            if (mod == null)
            {
                throw new ArgumentNullException(nameof(mod));
            }
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            var meta = mod.Metadata;
            if (meta == null || string.IsNullOrEmpty(meta.Id))
            {
                throw new ArgumentException("A mod needs metadata with an id", nameof(mod));
            }
            if (Registered.Any(m => string.Equals(m.Metadata.Id, meta.Id, StringComparison.OrdinalIgnoreCase)))
            {
                Log.LogWarning(meta.Id + " is registered already");
                return;
            }
            var context = new Gk2ModContext(config);
            mod.OnRegister(context);
            Registered.Add(new RegisteredMod(mod, context));
            Log.LogInfo("Registered " + meta.Id + " " + meta.Version + " (" + context.Settings.All.Count + " settings)");
        }

        public static string Describe()
        {
            var text = new StringBuilder();
            foreach (var mod in Registered)
            {
                var meta = mod.Metadata;
                text.Append(meta.Name).Append(" (").Append(meta.Id).Append(' ').Append(meta.Version).Append(") by ").Append(meta.Author).Append('\n');
                // Sections keep the order they were first added in; settings sort by their order.
                foreach (var section in mod.Settings.All.GroupBy(s => s.Section))
                {
                    text.Append('[').Append(FrameworkLocalization.Translate(section.Key)).Append("]\n");
                    foreach (var s in section.OrderBy(s => s.Order))
                    {
                        text.Append("  ").Append(s.Label).Append(" = ").Append(s.Entry.GetSerializedValue()).Append('\n');
                    }
                }
            }
            return text.ToString();
        }
    }
}
