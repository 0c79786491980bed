/*
 * Lists the collection's mods and the other recommended mods as plugin GUID, display name, text
 * key and mod-page number. IsInstalled tells whether a GUID is among the plugins BepInEx has
 * loaded, for example to mark entries of these lists.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;

namespace GK2MoveBuilding
{
    // The mods of this collection, and the other makers' mods recommended beside them.
    internal static class SaOthers
    {
        /// <summary>
        /// An exact key lookup in the chainloader's plugin table. Any exception, such as the table
        /// not being ready, counts as not installed.
        /// </summary>
        internal static bool IsInstalled(string guid)
        {
            try { return Chainloader.PluginInfos.ContainsKey(guid); }
            catch { return false; }
        }

        /// <summary>
        /// One listed mod. Only the page number is turned into something else: the full address in
        /// Url. The other values are kept as given.
        /// </summary>
        internal sealed class Info
        {
            public string Guid, Name, DescKey, Url;
            public Info(string guid, string name, string descKey, int nexus)
            {
                Guid = guid; Name = name; DescKey = descKey;
                // The page number is appended to the mod site's base address, so 57 gives an
                // address ending in "/mods/57".
                Url = "https://www.nexusmods.com/graveyardkeeper2/mods/" + nexus;
            }
        }

        // The collection's own mods.
        internal static readonly Info[] Ours = new Info[]
        {
            new Info("gk2.codex", "Codex", "codex", 49),
            new Info("gk2.shoppinglist", "Shopping List", "shoppinglist", 45),
            new Info("gk2.movebuilding", "Move Buildings", "movebuilding", 57),
            new Info("gk2.thoughtfulweek", "Thoughtful Week", "thoughtfulweek", 112),
            new Info("gk2.fasterdoors", "Faster Doors", "fasterdoors", 173),
            new Info("gk2.zombieplusplus", "Zombie++", "zombieplusplus", 225),
        };

        // Other makers' mods on Nexus.
        internal static readonly Info[] Melletor = new Info[]
        {
            new Info("gk2.Almanac", "Almanac", "Almanac", 343),
            new Info("gk2.UnofficialPatch", "Unofficial Patch", "UnofficialPatch", 295),
            new Info("gk2.ZombieChores", "Zombie Chores", "ZombieChores", 371),
            new Info("gk2.StockLimits", "Stock Limits", "StockLimits", 186),
            new Info("gk2.BuildTools", "Build Tools", "BuildTools", 246),
            new Info("gk2.StorageAccess", "Storage Access", "StorageAccess", 262),
            new Info("gk2.SmartBags", "Smart Bags", "SmartBags", 261),
            new Info("gk2.ZombieCare", "Zombie Care", "ZombieCare", 354),
            new Info("gk2.ClerkDesk", "Clerk Desk", "ClerkDesk", 276),
            new Info("gk2.ReporterDesk", "Reporter Desk", "ReporterDesk", 277),
            new Info("gk2.CarouselVeterans", "Carousel Veterans", "CarouselVeterans", 258),
            new Info("gk2.NoSleepNoTomorrow", "No Sleep, No Tomorrow", "NoSleepNoTomorrow", 159),
            new Info("gk2.SortedChests", "Sorted Chests", "SortedChests", 389),
            new Info("gk2.KeyboardComfort", "Keyboard Comfort", "KeyboardComfort", 396),
            new Info("gk2.BattleComfort", "Battle Comfort", "BattleComfort", 397),
        };
    }
}
