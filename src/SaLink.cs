/*
 * Describes this mod to the shared settings window. Join fills a SaMod with this class's callbacks
 * and hands it to SaSettings.Join, after which the window asks for settings by their "Section.Key"
 * string. Keys, Label, Help, Option and Control all look these strings up in one Def list, which
 * is built on first use, sorted and cached. Text goes through T at each call, so labels and help
 * follow the current language. Join must run first, because Keys and EntryOf read the plugin it
 * stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace GK2MoveBuilding
{
    // This mod's settings and description for the shared settings window: every
    // listed setting with its label and help, the mod's name and version, and the
    // README. See SaSettings.cs.
    internal static class SaLink
    {
        /// <summary>
        /// One setting's entry. Label and Help are functions, so the text is translated each time
        /// it is read rather than once at start-up. Order sorts entries within a section, and a
        /// Step above zero asks the window for a slider with that step.
        /// </summary>
        private sealed class Def
        {
            public readonly string Sec, Key;
            public readonly Func<string> Label, Help;
            public readonly int Order;
            public readonly float Step;
            public Def(string sec, string key, Func<string> label, Func<string> help, int order, float step)
            {
                Sec = sec; Key = key; Label = label; Help = help; Order = order; Step = step;
            }
            /// <summary>
            /// The setting's "Section.Key" name, built the same way Keys builds names from the
            /// config, for example "1 Moving.MoveModifier".
            /// </summary>
            public string SK { get { return Sec + "." + Key; } }
        }

        private const string Folder = "GK2MoveBuilding";
        /// <summary>
        /// Set by Join and read by Keys and EntryOf. Calling those before Join throws.
        /// </summary>
        private static BepInEx.BaseUnityPlugin _plugin;
        /// <summary>
        /// Both caches are filled once and never cleared. A setting bound to the config after the
        /// first call to Keys stays out of the list.
        /// </summary>
        private static List<Def> _defs;
        private static string[] _keys;

        private static string Lang() { return ExtLoc.Lang(); }
        /// <summary>
        /// Translates English source text into the language in effect at the moment of the call.
        /// </summary>
        private static string T(string en) { return FwText.At(en, Lang()); }

        internal static void Join(BepInEx.BaseUnityPlugin plugin, Action openOwn)
        {
            _plugin = plugin;
            // Order 40 places this mod in the window's list. The name is a fixed string, unlike
            // the translated description.
            var mod = new SaMod
            {
                Guid = Plugin.Guid,
                Version = Plugin.Version,
                Order = 40,
                Nexus = "https://www.nexusmods.com/graveyardkeeper2/mods/57",
                FaqPage = "move-buildings",
                Name = () => "Move Buildings",
                Description = Describe,
                Config = plugin.Config,
                Dir = SaHelp.ModDir(Folder),
                Keys = Keys,
                Label = Label,
                Help = Help,
                Long = LongHelp,
                Block = Block,
                Option = Option,
                Control = Control,
                Icon = () => SaIcons.Get("mb"),
                Master = null,
                OpenOwn = openOwn,
            };
            SaSettings.Join(plugin, mod);
        }

        private static string Describe()
        {
            return T("Moves buildings with a Move button in the build menu, upgrades a building in place, and copies and pastes parts of the underground factory as blueprints.");
        }

        private static List<Def> Defs()
        {
            if (_defs != null) return _defs;
            var list = new List<Def>();
            // If Build throws, the warning is logged and the empty list is cached, so the window
            // shows no settings and Build is not tried again.
            try { list.AddRange(Build()); }
            catch (Exception e) { Plugin.Log.LogWarning("Settings window: the settings list failed: " + e.Message); }
            // The sections are sorted by ordinal comparison, which puts names with digits before
            // names with letters: "1 Moving" < "2 Upgrades" < "3 Blueprints" < "4 Extras" <
            // "Gamepad" < "Language". Within a section, entries follow Order.
            _defs = list.OrderBy(d => d.Sec, StringComparer.Ordinal).ThenBy(d => d.Order).ToList();
            return _defs;
        }

        private static string[] Keys()
        {
            if (_keys != null) return _keys;
            var config = _plugin.Config;
            // The config's bound entries, as "Section.Key" strings. Only settings that exist in
            // the config file are offered, in the order Defs gives them.
            var have = new HashSet<string>(config.Keys.Select(k => k.Section + "." + k.Key));
            _keys = Defs().Where(d => have.Contains(d.SK)).Select(d => d.SK).ToArray();
            return _keys;
        }

        private static Def Find(string sk)
        {
            return Defs().FirstOrDefault(d => d.SK == sk);
        }

        private static string Label(string sk)
        {
            // A setting missing from the list shows its raw "Section.Key" name, and its help
            // (below) is empty.
            var d = Find(sk); return d == null ? sk : d.Label();
        }

        private static string Help(string sk)
        {
            var d = Find(sk); return d == null ? "" : d.Help();
        }

        // The setting's longer help, from the mod's folder.
        private static string LongHelp(string sk)
        {
            return SaHelp.Long(SaHelp.ModDir(Folder), Lang(), sk);
        }

        private static string Block(string section)
        {
            return SectionNames.Title(section, Lang());
        }

        private static ConfigEntryBase EntryOf(string sk)
        {
            try
            {
                // The name is split at the last dot. A name without a dot makes Substring throw,
                // and so does a setting that isn't bound in the config; the catch turns both into
                // null.
                int dot = sk.LastIndexOf('.');
                var def = new ConfigDefinition(sk.Substring(0, dot), sk.Substring(dot + 1));
                return _plugin.Config[def];
            }
            catch { return null; }
        }

        private static string Option(string sk, string value)
        {
            // An empty Language value means "follow the game" and gets that caption. Any other
            // language code is shown as it is, untranslated.
            if (sk.EndsWith(".Language", StringComparison.Ordinal))
                return value.Length == 0 ? SaText.T("FollowGame") : value;
            // Every other value is itself the text key. For example, "RightStick" is shown as
            // T("RightStick").
            return T(OptionKey(sk, value));
        }

        // The gamepad keys and actions a gamepad setting can take.
        private static readonly string[] PadChoices = new string[]
        {
            "None",
            "RightStick", "LeftStick", "RightBumper", "RightTrigger", "LeftTrigger",
            "RightTrigger+RightStick", "RightTrigger+LeftStick", "LeftTrigger+RightStick", "LeftTrigger+LeftStick", "LeftTrigger+RightBumper",
            "Fold", "Inventory", "ChangeWeapon", "Map", "QuestTree", "TechTree", "Inspirations", "Plant", "StartResurrection", "AlchemyBoost",
            "SaveImport", "AcceptVendorDeal", "MoveAllItemsFromPlayer", "MoveAllItemsToPlayer", "EndPrefight", "AttackFocus", "FoldAdditionalInfo", "PrevSubTab", "NextSubTab", "CharacterWindow", "Rotate",
        };

        /// <summary>
        /// The leading empty string is the "follow the game" choice.
        /// </summary>
        private static readonly string[] LanguageChoices = new string[] { "", "en", "ru", "de", "fr", "es", "pt-br", "pl", "tr", "ja", "zh-cn", "ko" };

        private static Dictionary<string, object> Control(string sk)
        {
            // A null result leaves the setting to the window's default editor, both here and when
            // the entry has no config entry.
            var d = Find(sk); var cfg = EntryOf(sk);
            if (d == null || cfg == null) return null;

            // The gamepad keys and the language take a known set of values, so they
            // become a choice rather than a text box. A value that isn't on the list
            // is shown first and keeps its meaning.
            if (cfg.SettingType == typeof(string))
            {
                // Every string setting in the Gamepad section counts as a gamepad choice. Language
                // is matched by key alone.
                bool pad = d.Sec == "Gamepad";
                bool lang = d.Key == "Language";
                if (pad || lang)
                {
                    var seen = new List<string>(pad ? PadChoices : LanguageChoices);
                    // For example, a stored "LeftStick+Rotate" is not on the list. It is inserted
                    // at index 0, so the choice still shows and keeps the current value.
                    string current = Convert.ToString(cfg.BoxedValue) ?? "";
                    if (!seen.Contains(current)) seen.Insert(0, current);
                    return new Dictionary<string, object> { { "kind", "choice" }, { "options", seen.ToArray() } };
                }
            }

            // A slider for a measured range, a number box otherwise.
            return d.Step > 0f ? new Dictionary<string, object> { { "step", d.Step } } : null;
        }

        private static string OptionKey(string sk, string value)
        {
            return value;
        }

        /// <summary>
        /// The digit prefixes on the section names fix the section order used in Defs. Each entry's
        /// Step is 0, so every non-choice setting gets the default editor.
        /// </summary>
        private static IEnumerable<Def> Build()
        {
            return new[]
            {
                new Def("1 Moving", "MoveModifier", () => T("Move key"), () => T("Hold this key in the game's remove mode and click a building to move it instead of demolishing it."), 0, 0f),
                new Def("1 Moving", "CarryContents", () => T("Carry the contents"), () => T("Chests, racks and shelves keep what they hold when moved, instead of dropping it on the ground."), 1, 0f),
                new Def("1 Moving", "KeepMoving", () => T("Keep moving"), () => T("After a building is moved, stay in move mode to pick up the next one. Esc or a right click leaves it as usual."), 2, 0f),
                new Def("1 Moving", "UnlockLayouts", () => T("Unlock protected layouts"), () => T("Some graveyard layouts are protected by the game and can't be removed. With this on, a protected layout can be removed or moved once it's empty. Off by default: why the game protects them is unknown, so make a save first."), 3, 0f),
                new Def("2 Upgrades", "UpgradeInPlace", () => T("Upgrade in place"), () => T("Place a better building of the same kind (chest II, furnace II, a bench, a church shrine...) right on the old one. The old one hides under the construction site; when the site is finished it becomes the new one, keeping what it held and its crafts, and its usual demolition refund drops. Tear the site down and the old one is back."), 0, 0f),
                new Def("2 Upgrades", "UpgradeIcon", () => T("Upgrade arrow"), () => T("Show the Upgrade arrow in a station's window (next to its close button) when the station has a better tier. Off hides the arrow; the gamepad key still upgrades, and building the better tier on the old one by hand still works."), 1, 0f),
                new Def("3 Blueprints", "Blueprints", () => T("Blueprint buttons"), () => T("Show \"Copy area\" and \"Paste blueprint\" in the underground factory's build window. Off hides the two buttons; Esc or a right click always leaves copy and paste."), 0, 0f),
                new Def("4 Extras", "DestroyRustyTools", () => T("Destroy rusty tools"), () => T("The game won't let you destroy the rusty starting tools. With this on, the inventory's Destroy works on a rusty axe, pickaxe, hammer, shovel, sword or armor once you carry a better one of the same kind."), 0, 0f),
                new Def("4 Extras", "GiveRustyTools", () => T("Give back the rusty tools (one-shot)"), () => T("Turn on to get back the rusty starting tools you destroyed (to research them, say). Each one that is nowhere in the save goes into your bag, one of each, if there's room. It turns itself off again."), 1, 0f),
                new Def("4 Extras", "BringScarecrowsBack", () => T("Bring the scarecrows back (one-shot)"), () => T("Turn on to put every garden scarecrow you removed or moved back where the game had it. It turns itself off again."), 2, 0f),
                new Def("Gamepad", "UpgradeKey", () => T("Upgrade a station"), () => T("Gamepad action that presses the Upgrade arrow in a station's window. CharacterWindow is the game's Create / View button, which it doesn't use in these windows; None leaves upgrading to the mouse. Other action names: see Settings.txt."), 0, 0f),
                new Def("Language", "Language", () => T("Language"), () => T("Language of this mod's texts: a code such as en, ru, pt-br, zh_cn, or your own with a file in the mod's Localization folder. Empty follows the game."), 0, 0f),
            };
        }
    }
}
