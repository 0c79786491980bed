using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class ConfigRuleTests
    {
        private readonly HostFixture _f;
        public ConfigRuleTests(HostFixture f) { _f = f; }

        // CfgMigrate: an old value lands under its new key unless the new key already holds
        // one; the old key goes either way, a retired key is dropped, and the saved file keeps
        // none of the old keys.
        [Fact]
        public void MigrationCarriesOldKeysAndDropsRetiredOnes()
        {
            string dir = HostFixture.NewRoot();
            string path = Path.Combine(dir, "old.cfg");
            File.WriteAllText(path, "[Hotkeys]\nMoveModifier = LeftAlt\n\n[General]\nCarryContents = false\nKeepMoving = false\n" +
                "GiveRustyTools = true\nPutWorkerDown = true\n\n[1 Moving]\nKeepMoving = true\n");
            try
            {
                var cfg = new ConfigFile(path, false);

                CfgMigrate.Run(cfg);

                Assert.Equal(KeyCode.LeftAlt, cfg.Bind("1 Moving", "MoveModifier", new KeyboardShortcut(KeyCode.LeftControl)).Value.MainKey);
                Assert.False(cfg.Bind("1 Moving", "CarryContents", true).Value);
                Assert.True(cfg.Bind("1 Moving", "KeepMoving", false).Value);
                cfg.Save();
                string text = File.ReadAllText(path);
                Assert.DoesNotContain("[Hotkeys]", text);
                Assert.DoesNotContain("[General]", text);
                Assert.DoesNotContain("GiveRustyTools", text);
                Assert.DoesNotContain("PutWorkerDown", text);
                Assert.DoesNotContain("KeepMoving = false", text);
            }
            finally { Directory.Delete(dir, true); }
        }

        // A one-shot switch set on at run time runs its act once and turns itself off again.
        [Fact]
        public void OneShotSwitchRunsOnceAndTurnsOff()
        {
            string file = Path.Combine(Paths.ConfigPath, "gk2.movebuilding.decor.txt");
            string kept = File.Exists(file) ? File.ReadAllText(file) : null;
            var entries = AccessTools.Field(typeof(Decor), "_entries");
            entries.SetValue(null, null);
            try
            {
                string log = _f.Host.Run("config \"4 Extras\" BringScarecrowsBack true");
                Assert.Single(Regex.Matches(log, "bring the scarecrows back"));
                Assert.Contains("4 Extras.BringScarecrowsBack = false", log);
                Assert.False((bool)_f.Host.Plugin.Config[new ConfigDefinition("4 Extras", "BringScarecrowsBack")].BoxedValue);
            }
            finally
            {
                entries.SetValue(null, null);
                if (kept != null) File.WriteAllText(file, kept); else File.Delete(file);
            }
        }
    }
}
