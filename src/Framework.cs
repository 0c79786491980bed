/*
 * Registers this mod with the GK2 Mod Framework, but only when an assembly named GK2.Framework is
 * already loaded. TryRegister does that probe and calls Register, which returns if the framework
 * already lists this mod's GUID. Otherwise Register runs SectionNames.Install and hands an Entry
 * to the framework along with the plugin's ConfigFile. Entry supplies the mod's metadata and one
 * dependency, then declares its settings in OnRegister, grouped into named sections. Any failure
 * is logged at info level, and the mod runs without the framework.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using GK2.Framework;
using UnityEngine;

namespace GK2MoveBuilding
{
    // Optional integration with the GK2 Mod Framework.
    //
    // The assembly reference is weak on purpose: if the framework is not there, FrameworkApi
    // never JITs (TryRegister checks the AppDomain first), so a vanilla install never
    // touches it.
    internal static class Framework
    {
        /// <summary>
        /// Also the id of the single dependency Entry declares.
        /// </summary>
        public const string FrameworkGuid = "ru.superman4eg.gk2.framework";

        public static void TryRegister(BaseUnityPlugin plugin)
        {
            try
            {
                // Compares the simple assembly name exactly and case-sensitively, and only against
                // assemblies that are already loaded.
                bool has = System.Linq.Enumerable.Any(AppDomain.CurrentDomain.GetAssemblies(),
                    a => a.GetName().Name == "GK2.Framework");
                if (!has) return;
                Register(plugin);
            }
            catch (Exception ex) { Plugin.Log.LogInfo("Mod Framework not used: " + ex.Message); }
        }

        // noinline so the framework assembly is only reached once the probe above found it loaded.
        [MethodImpl(MethodImplOptions.NoInlining)]

        private static void Register(BaseUnityPlugin plugin)
        {
            // Makes a second call harmless. Null entries and entries with null metadata are passed
            // over, and the GUID match is case-insensitive.
            foreach (RegisteredMod m in FrameworkApi.Mods) if (m?.Metadata != null && string.Equals(m.Metadata.Id, Plugin.Guid, StringComparison.OrdinalIgnoreCase)) return;
            SectionNames.Install();
            // The plugin's own ConfigFile goes with the entry, and Install runs before
            // registration.
            FrameworkApi.RegisterMod(new Entry(), plugin.Config);
            Plugin.Log.LogInfo("Registered in GK2 Mod Framework");
        }

        // The entry the framework lists: its metadata, its dependency on the framework, and
        // the settings it shows, declared per section (see OnRegister).
        private sealed class Entry : Gk2ModBase
        {
            private readonly Gk2ModMetadata _meta = new Gk2ModMetadata(
                Plugin.Guid, "GK2 Move Buildings", "Mod Author", Plugin.Version,
                FwText.L("Moves buildings with a Move button in the build menu, upgrades a building in place, and copies and pastes parts of the underground factory as blueprints."), false, false);
            /// <summary>
            /// One dependency, on the framework by its GUID, given the version strings "0.1.0" and
            /// "0.2.0".
            /// </summary>
            private readonly System.Collections.Generic.IReadOnlyList<Gk2ModDependency> _deps = new[] { new Gk2ModDependency(FrameworkGuid, "0.1.0", "0.2.0", false) };

            public override Gk2ModMetadata Metadata { get { return _meta; } }
            public override System.Collections.Generic.IReadOnlyList<Gk2ModDependency> Dependencies { get { return _deps; } }
            public Entry() { }

            /// <summary>
            /// Each call names a section, a key, a default, a title and a description. The trailing
            /// number counts up from 0 within each section and restarts in the next.
            /// </summary>
            public override void OnRegister(Gk2ModContext context)
            {
                Gk2Settings s = context.Settings;
                // The only keybind, with Left Control as its default.
                s.AddKeybind("1 Moving", "MoveModifier", new KeyboardShortcut(KeyCode.LeftControl), FwText.L("Move key"),
                    FwText.L("Hold this key in the game's remove mode and click a building to move it instead of demolishing it."), 0);
                s.AddToggle("1 Moving", "CarryContents", true, FwText.L("Carry the contents"),
                    FwText.L("Chests, racks and shelves keep what they hold when moved, instead of dropping it on the ground."), 1);
                s.AddToggle("1 Moving", "KeepMoving", true, FwText.L("Keep moving"),
                    FwText.L("After a building is moved, stay in move mode to pick up the next one. Esc or a right click leaves it as usual."), 2);
                s.AddToggle("1 Moving", "UnlockLayouts", false, FwText.L("Unlock protected layouts"),
                    FwText.L("Some graveyard layouts are protected by the game and can't be removed. With this on, a protected layout can be removed or moved once it's empty. Off by default: why the game protects them is unknown, so make a save first."), 3);

                s.AddToggle("2 Upgrades", "UpgradeInPlace", true, FwText.L("Upgrade in place"),
                    FwText.L("Place a better building of the same kind (chest II, furnace II, a bench, a church shrine...) right on the old one. The old one hides under the construction site; when the site is finished it becomes the new one, keeping what it held and its crafts, and its usual demolition refund drops. Tear the site down and the old one is back."), 0);
                s.AddToggle("2 Upgrades", "UpgradeIcon", true, FwText.L("Upgrade arrow"),
                    FwText.L("Show the Upgrade arrow in a station's window (next to its close button) when the station has a better tier. Off hides the arrow; the gamepad key still upgrades, and building the better tier on the old one by hand still works."), 1);

                s.AddToggle("3 Blueprints", "Blueprints", true, FwText.L("Blueprint buttons"),
                    FwText.L("Show \"Copy area\" and \"Paste blueprint\" in the underground factory's build window. Off hides the two buttons; Esc or a right click always leaves copy and paste."), 0);

                s.AddToggle("4 Extras", "DestroyRustyTools", false, FwText.L("Destroy rusty tools"),
                    FwText.L("The game won't let you destroy the rusty starting tools. With this on, the inventory's Destroy works on a rusty axe, pickaxe, hammer, shovel, sword or armor once you carry a better one of the same kind."), 0);
                s.AddToggle("4 Extras", "GiveRustyTools", false, FwText.L("Give back the rusty tools (one-shot)"),
                    FwText.L("Turn on to get back the rusty starting tools you destroyed (to research them, say). Each one that is nowhere in the save goes into your bag, one of each, if there's room. It turns itself off again."), 1);
                s.AddToggle("4 Extras", "BringScarecrowsBack", false, FwText.L("Bring the scarecrows back (one-shot)"),
                    FwText.L("Turn on to put every garden scarecrow you removed or moved back where the game had it. It turns itself off again."), 2);

                // Free text with "CharacterWindow" as its default.
                s.AddText("Gamepad", "UpgradeKey", "CharacterWindow", FwText.L("Upgrade a station"),
                    FwText.L("Gamepad action that presses the Upgrade arrow in a station's window. CharacterWindow is the game's Create / View button, which it doesn't use in these windows; None leaves upgrading to the mouse. Other action names: see Settings.txt."), 0);

                // The empty default is what ExtLoc.Lang treats as following the game's own
                // language.
                s.AddText("Language", "Language", "", FwText.L("Language"),
                    FwText.L("Language of this mod's texts: a code such as en, ru, pt-br, zh_cn, or your own with a file in the mod's Localization folder. Empty follows the game."), 0);
            }
        }
    }
}
