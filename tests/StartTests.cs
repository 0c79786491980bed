/*
 * Checks how the plug-in starts inside a test host: the boot log, the config file it writes,
 * carrying over an older config, language switching, the shared settings window and diagnostic
 * logging. Most tests drive the fixture's long-lived host through _f.Host.Run, so any setting a
 * test changes is set back at the end for the tests after it. Tests that need their own config
 * file start a separate process on a fresh root with HostFixture.RunProcess.
 */
using System.IO;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    /// <summary>
    /// Every test class in the "host" collection shares one HostFixture and runs one at a time.
    /// </summary>
    [Collection("host")]
    public sealed class StartTests
    {
        private readonly HostFixture _f;
        public StartTests(HostFixture f) { _f = f; }

        // The plug-in starts in its host and writes every setting with its description.
        [Fact]
        public void StartWritesEverySettingUnderItsSection()
        {
            // The boot log names the default move key, LeftControl, because the fixture's config
            // is left at its defaults.
            Assert.Contains("GK2 Move Buildings 0.7.5 loaded (hold LeftControl in remove mode to move a building)", _f.BootLog);
            string cfg = File.ReadAllText(Path.Combine(_f.Root, "BepInEx", "config", "gk2.movebuilding.cfg"));
            // Only that each section header appears somewhere in the file is checked, not their
            // order.
            foreach (var section in new[] { "[1 Moving]", "[2 Upgrades]", "[3 Blueprints]", "[4 Extras]", "[Gamepad]", "[Language]", "[General]", "[Debug]" })
                Assert.Contains(section, cfg);
            Assert.Contains("## Hold this key in the game's remove mode", cfg);
            // The display name and order shown in the settings UI come from the first description
            // tag of the KeepMoving entry.
            var tag = _f.Host.Plugin.Config[new BepInEx.Configuration.ConfigDefinition("1 Moving", "KeepMoving")].Description.Tags[0] as ConfigurationManagerAttributes;
            Assert.Equal("Keep moving", tag.DispName);
            Assert.Equal(998, tag.Order);
        }

        // An old file's values land under the new sections; a one-shot left on is only
        // switched off.
        [Fact]
        public void OldSettingsAreCarriedOverAndOneShotsNotRun()
        {
            // A fresh root keeps the fixture's own config untouched.
            string root = HostFixture.NewRoot();
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            // Old layout: the move key under [Hotkeys], and CarryContents and GiveRustyTools under
            // [General], with the one-shot switched on.
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "gk2.movebuilding.cfg"),
                "[Hotkeys]\nMoveModifier = LeftAlt\n\n[General]\nCarryContents = false\nGiveRustyTools = true\n");
            string log = HostFixture.RunProcess(root, "config \"1 Moving\" MoveModifier\nconfig \"1 Moving\" CarryContents\nshow\n");
            // LeftAlt in the start text shows that the old [Hotkeys] value became 1
            // Moving.MoveModifier.
            Assert.Contains("hold LeftAlt in remove mode", log);
            Assert.Contains("1 Moving.CarryContents = false", log);
            Assert.DoesNotContain("Rusty tools", log);
            string cfg = File.ReadAllText(Path.Combine(root, "BepInEx", "config", "gk2.movebuilding.cfg"));
            Assert.DoesNotContain("[Hotkeys]", cfg);
            Assert.Contains("GiveRustyTools = false", cfg);
            // The carried value false survives the rewrite instead of falling back to the default
            // true.
            Assert.DoesNotContain("CarryContents = true", cfg);
        }

        // The Language setting switches the plug-in's texts, a Localization file beside
        // the DLL overrides a text, and empty follows the game's language.
        [Fact]
        public void LanguageSwitchesTheTexts()
        {
            // No built-in table knows the code zz, so "Shift it" can only come from this file.
            string file = Path.Combine(ExtLoc.Folder(), "zz.json");
            Directory.CreateDirectory(ExtLoc.Folder());
            File.WriteAllText(file, "{ \"Move\": \"Shift it\" }");
            try
            {
                // An empty Language follows the game's language, set here with lang de; the final
                // lang en returns the host to English.
                string log = _f.Host.Run("new\nspawn builder_desk 0 0\nconfig Language Language ru\ndesk builder_desk\nconfig Language Language zz\ndesk builder_desk\nconfig Language Language \"\"\nlang de\ndesk builder_desk\nlang en");
                Assert.Contains("entry: Перенести [", log);
                Assert.Contains("entry: Shift it [", log);
                Assert.Contains("entry: Versetzen [", log);
            }
            finally { File.Delete(file); }
        }

        // This plug-in hosts the shared settings window; F8 opens it with the plug-in's
        // settings by section; a change there changes the config entry; the FAQ opens its page.
        [Fact]
        public void SettingsWindow()
        {
            // Pressing "Keep moving" flips it to false, and picking Map from the "CharacterWindow
            // ▾" dropdown sets Gamepad.UpgradeKey; the two config lines then print both values.
            string log = _f.Host.Run("new\nkey F8 down\nkey F8 up\ngui\npress \"Keep moving\"\npress \"CharacterWindow ▾\"\npress Map\npress FAQ\nconfig \"1 Moving\" KeepMoving\nconfig Gamepad UpgradeKey");
            Assert.Contains("Settings window: this mod hosts it", _f.BootLog);
            Assert.Contains("image: icon_mb", log);
            Assert.Contains("label: Move Buildings  0.7.5", log);
            Assert.Contains("label: Moving\n", log);
            Assert.Contains("toggle: Carry the contents", log);
            Assert.Contains("label: On: chests, racks and shelves keep what they hold when moved", log);
            Assert.Contains("button: Follow the game ▾", log);
            Assert.Contains("1 Moving.KeepMoving = false", log);
            Assert.Contains("Gamepad.UpgradeKey = Map", log);
            Assert.Contains("[OpenURL] https://obtevik.github.io/gk2-mods-faq/move-buildings/?lang=en", log);
            // Both values are set back, and the second F8 press leaves no "Mod settings" window in
            // the dump.
            log = _f.Host.Run("config \"1 Moving\" KeepMoving true\nconfig Gamepad UpgradeKey CharacterWindow\nkey F8 down\nkey F8 up\ngui");
            Assert.DoesNotContain("Mod settings", log);
        }

        /// <summary>
        /// Places one grave place from the graveyard desk; rclick then leaves build mode.
        /// </summary>
        private const string PlaceGrave = "spawn graveyard_desk 25 0\nspawn graveyard_module_1 30 0\ndesk graveyard_desk\nchoose \"Grave place\"\ncursor 29 1\nframe 2\nrclick\n";

        // With diagnostics on, the start names the family plug-ins loaded, the shared
        // records and what this plug-in published; skipped decisions and a grave being placed
        // are logged too, and the grave lines only then.
        [Fact]
        public void Diagnostics()
        {
            // Diagnostics are off on the fixture's host, so placing a grave logs no GraveDiag
            // lines.
            Assert.DoesNotContain("GraveDiag", _f.Host.Run("new\n" + PlaceGrave));
            string root = HostFixture.NewRoot();
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "gk2.movebuilding.cfg"), "[Debug]\nDiagnostics = true\n");
            // Moves a chest, then tries a removal while Build Tools editing is on, then places a
            // grave and starts moving a grave stone, so each logged decision has a case to report.
            string log = HostFixture.RunProcess(root, "spawn builder_desk 0 0\nspawn chest_1 3 0\n"
                + "desk builder_desk\nchoose Move\ncursor 3 0\nclick\nframe 3\ncursor 3 3\nclick\nframe 3\nrclick\npeer buildtools edit on\ndesk builder_desk\nchoose Remove\ncursor 3 3\nclick\npeer buildtools edit off\nrclick\nwait 2\n"
                + PlaceGrave + "spawn grave_stone 29 -1\ndesk graveyard_desk\nchoose Move\ncursor 29 -1\nclick\nframe 3\ncursor 31 1\nframe 2\n", "buildtools");
            Assert.Contains("[Diag] [gk2.movebuilding 0.7.5] plugins loaded: gk2.BuildTools 1.0.0 | not loaded: gk2.ZombieChores", log);
            Assert.Contains("[Diag] [gk2.movebuilding 0.7.5] records at start: jobs.v1 absent", log);
            // The published record lists its four fields by name.
            Assert.Contains("published at start: gk2.movebuilding.v1 published, 4 fields (version,moved,lastMoves,onMoved); gk2.sydavik.settings.v1 published", log);
            Assert.Contains("[Diag] upgrade in place skipped on SetTarget: a move of ours is active", log);
            Assert.Contains("[Diag] skipped because of Build Tools", log);
            Assert.Contains("GraveDiag (move): active=True", log);
            Assert.Contains("GraveDiag (grave_empty_place_p): active=True", log);
        }
    }
}
