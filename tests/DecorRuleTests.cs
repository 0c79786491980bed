/*
 * Tests Decor's kept file of scarecrow states per garden, and how it names save slots. The first
 * test writes the file in the BepInEx config folder and clears Decor's private cached _entries, so
 * the file is read fresh. It lets the game loop run so the entries are applied, then checks each
 * garden's scarecrow and the file Decor writes back. Any existing file is saved beforehand and
 * then restored, or deleted if there was none. The second test swaps the save slot's name and
 * calls the private Slot method through reflection.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class DecorRuleTests
    {
        private readonly HostFixture _f;
        public DecorRuleTests(HostFixture f) { _f = f; }

        private static string FilePath { get { return Path.Combine(Paths.ConfigPath, "gk2.movebuilding.decor.txt"); } }

        /// <summary>
        /// Finds the scarecrow as a child of the garden's view, by its transform name.
        /// </summary>
        private static Transform Scarecrow(WgoData garden) { return GameScene.GetWgoViewGlobal(garden.UniqueId).transform.Find("scarecrow_on_stick"); }

        // The kept file: "hidden", "restore" and x;y;z positions read back and are applied to
        // their gardens; a malformed line is skipped while the lines after it still load.
        [Fact]
        public void KeptFileReadsBackAndSkipsMalformedLines()
        {
            string kept = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
            var entries = AccessTools.Field(typeof(Decor), "_entries");
            try
            {
                _f.Host.Run("new");
                WgoData bad = MainGame.Spawn("garden_bed", new Vector3(-10f, 0f, 0f), 0), hidden = MainGame.Spawn("garden_bed", new Vector3(-5f, 0f, 0f), 0);
                WgoData moved = MainGame.Spawn("garden_bed", new Vector3(0f, 0f, 0f), 0), restored = MainGame.Spawn("garden_bed", new Vector3(5f, 0f, 0f), 0);
                // Hidden first, so the "restore" line has something visible to undo.
                Scarecrow(restored).gameObject.SetActive(false);
                File.WriteAllLines(FilePath, new[]
                {
                    "slot1\t" + bad.UniqueId + "\t1;2\t1;0;1\tw",
                    "slot1\tno state",
                    "slot1\t" + hidden.UniqueId + "\thidden\t1;0;1\tw",
                    "slot1\t" + moved.UniqueId + "\t2.5;0;-3\t1;0;1\tw",
                    "slot1\t" + restored.UniqueId + "\trestore\t0.5;0;-0.5\tw",
                });
                // With the cache cleared, the next access reads the file just written.
                entries.SetValue(null, null);

                _f.Host.Run("wait 0.5");

                // The first line's state "1;2" is malformed and skipped, so this scarecrow stays
                // shown where the spawn put it.
                Assert.True(Scarecrow(bad).gameObject.activeSelf);
                Assert.Equal(new Vector3(-9f, 0f, 1f), Scarecrow(bad).position);
                Assert.False(Scarecrow(hidden).gameObject.activeSelf);
                Assert.Equal(new Vector3(2.5f, 0f, -3f), Scarecrow(moved).position);
                Assert.True(Scarecrow(restored).gameObject.activeSelf);
                // The restore line's 0.5;0;-0.5 is taken from the bed at (5, 0, 0): 5 + 0.5 = 5.5,
                // 0, 0 - 0.5 = -0.5.
                Assert.Equal(new Vector3(5.5f, 0f, -0.5f), Scarecrow(restored).position);
                string file = File.ReadAllText(FilePath);
                // Once applied, a restore entry leaves the file, while the hidden entry is written
                // back.
                Assert.DoesNotContain(restored.UniqueId.ToString(), file);
                Assert.Contains(hidden.UniqueId + "\thidden", file);
            }
            finally
            {
                // Cleared again so later tests don't keep entries from this test's file.
                entries.SetValue(null, null);
                if (kept != null) File.WriteAllText(FilePath, kept); else File.Delete(FilePath);
            }
        }

        // A backup slot keeps its entries under its main slot's name.
        [Fact]
        public void BackupSlotSharesItsMainSlot()
        {
            var slot = MainGame.Instance.SaveSlotData;
            string name = slot.slotName;
            var of = AccessTools.Method(typeof(Decor), "Slot");
            try
            {
                // A "_backup_" name with a number maps to the part before it.
                slot.slotName = "slot1_backup_3";
                Assert.Equal("slot1", of.Invoke(null, null));
                // Plain "_backup" with no number keeps its whole name.
                slot.slotName = "slot1_backup";
                Assert.Equal("slot1_backup", of.Invoke(null, null));
            }
            finally { slot.slotName = name; }
        }
    }
}
