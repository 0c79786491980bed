/*
 * Moves stored values from settings that were renamed or moved to a new section onto their new
 * names, and deletes stored values for settings that no longer exist. It works on the ConfigFile's
 * OrphanedEntries table, which holds values read from the file that no bound setting has claimed.
 * Run calls Carry and Drop in a fixed sequence, and each call looks up that table again. Each call
 * catches and logs its own failure, so one bad step does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace GK2MoveBuilding
{
    // Moves a user's stored value from a renamed setting over to its new name,
    // and removes settings that no longer exist.
    internal static class CfgMigrate
    {
        public static void Run(ConfigFile cfg)
        {
            Carry(cfg, "Hotkeys", "MoveModifier", "1 Moving", "MoveModifier");

            Carry(cfg, "General", "CarryContents", "1 Moving", "CarryContents");
            Carry(cfg, "General", "KeepMoving", "1 Moving", "KeepMoving");
            Carry(cfg, "General", "UnlockLayouts", "1 Moving", "UnlockLayouts");

            Carry(cfg, "General", "UpgradeInPlace", "2 Upgrades", "UpgradeInPlace");
            Carry(cfg, "General", "UpgradeIcon", "2 Upgrades", "UpgradeIcon");

            Carry(cfg, "General", "Blueprints", "3 Blueprints", "Blueprints");

            Carry(cfg, "General", "DestroyRustyTools", "4 Extras", "DestroyRustyTools");
            Drop(cfg, "General", "GiveRustyTools");
            Drop(cfg, "General", "BringScarecrowsBack");

            Carry(cfg, "General", "Language", "Language", "Language");

            Drop(cfg, "General", "PutWorkerDown");
        }

        private static void Carry(ConfigFile cfg, string oldSection, string oldKey, string newSection, string newKey)
        {
            try
            {
                var oldDef = new ConfigDefinition(oldSection, oldKey);
                var newDef = new ConfigDefinition(newSection, newKey);

                var orphans = Orphans(cfg);
                if (orphans == null)
                {
                    return;
                }
                // If the old name was never stored, for example on a fresh install, there is
                // nothing to move.
                if (!orphans.TryGetValue(oldDef, out var v))
                {
                    return;
                }
                // If the file already holds a value under the new name, that value wins. The old
                // entry is still removed so it does not linger.
                if (!orphans.ContainsKey(newDef))
                {
                    orphans[newDef] = v;
                }
                orphans.Remove(oldDef);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settings: could not carry " + oldSection + "." + oldKey + " over: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null if the property is missing or is not this dictionary type, and callers then
        /// do nothing. The table is returned by reference, so edits change the ConfigFile's own
        /// state.
        /// </summary>
        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile cfg)
        {
            var p = typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p == null)
            {
                return null;  // carrying a setting across is a convenience; never fatal
            }
            return p.GetValue(cfg, null) as Dictionary<ConfigDefinition, string>;
        }

        private static void Drop(ConfigFile cfg, string section, string key)
        {
            try
            {
                var orphans = Orphans(cfg);
                if (orphans != null)
                {
                    // Removing a key that is absent is a no-op.
                    orphans.Remove(new ConfigDefinition(section, key));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settings: could not drop " + section + "." + key + ": " + e.Message);
            }
        }
    }
}
