using System.IO;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class StartTests
    {
        private readonly HostFixture _f;
        public StartTests(HostFixture f) { _f = f; }

        // Job 1: the plug-in starts in its host and writes every setting with its description.
        [Fact]
        public void StartWritesEverySettingUnderItsSection()
        {
            Assert.Contains("GK2 Move Buildings 0.7.5 loaded (hold LeftControl in remove mode to move a building)", _f.BootLog);
            string cfg = File.ReadAllText(Path.Combine(_f.Root, "BepInEx", "config", "gk2.movebuilding.cfg"));
            foreach (var section in new[] { "[1 Moving]", "[2 Upgrades]", "[3 Blueprints]", "[4 Extras]", "[Gamepad]", "[Language]", "[General]", "[Debug]" })
                Assert.Contains(section, cfg);
            Assert.Contains("## Hold this key in the game's remove mode", cfg);
            var tag = _f.Host.Plugin.Config[new BepInEx.Configuration.ConfigDefinition("1 Moving", "KeepMoving")].Description.Tags[0] as ConfigurationManagerAttributes;
            Assert.Equal("Keep moving", tag.DispName);
            Assert.Equal(998, tag.Order);
        }

        // Job 1: an old file's values land under the new sections; a one-shot left on is only
        // switched off.
        [Fact]
        public void OldSettingsAreCarriedOverAndOneShotsNotRun()
        {
            string root = HostFixture.NewRoot();
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "gk2.movebuilding.cfg"),
                "[Hotkeys]\nMoveModifier = LeftAlt\n\n[General]\nCarryContents = false\nGiveRustyTools = true\n");
            string log = HostFixture.RunProcess(root, "config \"1 Moving\" MoveModifier\nconfig \"1 Moving\" CarryContents\nshow\n");
            Assert.Contains("hold LeftAlt in remove mode", log);
            Assert.Contains("1 Moving.CarryContents = false", log);
            Assert.DoesNotContain("Rusty tools", log);
            string cfg = File.ReadAllText(Path.Combine(root, "BepInEx", "config", "gk2.movebuilding.cfg"));
            Assert.DoesNotContain("[Hotkeys]", cfg);
            Assert.Contains("GiveRustyTools = false", cfg);
            Assert.DoesNotContain("CarryContents = true", cfg);
        }
    }
}
