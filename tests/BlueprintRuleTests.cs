/*
 * Tests the blueprint text format and the choice of what to paste, running in xUnit's "host"
 * collection with the shared HostFixture. Raw wraps hand-written JSON the way Decode expects, so a
 * test can feed it payloads that Encode would never produce. Named builds a blueprint with one
 * piece, whose name shows which source ForPaste picked. The paste test changes process-wide state:
 * the clipboard, Blueprint.LastText and files in Blueprint.Folder. It restores all of these in its
 * finally block, whether its asserts pass or fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    /// <summary>
    /// Being in the host collection makes xUnit run these tests one after another with the other
    /// tests there. This matters because the paste test changes the clipboard and
    /// Blueprint.LastText.
    /// </summary>
    [Collection("host")]
    public sealed class BlueprintRuleTests
    {
        private readonly HostFixture _f;
        public BlueprintRuleTests(HostFixture f) { _f = f; }

        /// <summary>
        /// The keys follow the format Decode reads: "v" is the version, "p" the piece list, "i" a
        /// piece's id and "x" its X, as the decode test below shows.
        /// </summary>
        private static string Raw(string json) { return Blueprint.Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)); }

        /// <summary>
        /// The single conveyor_belt piece keeps Decode from refusing the text with "no pieces".
        /// </summary>
        private static Blueprint Named(string name) { var bp = new Blueprint { Name = name }; bp.Pieces.Add(new BpPiece { Id = "conveyor_belt" }); return bp; }

        // Encode and Decode give back name, pieces, filters and crafts (infinite and finite),
        // even with whitespace in the pasted text; what a piece doesn't carry stays absent.
        [Fact]
        public void BlueprintTextRoundTrips()
        {
            var bp = new Blueprint { Name = "Saw line" };
            bp.Pieces.Add(new BpPiece { Id = "conveyor_chest", X = 250, Y = -80, R = 3, Filters = new Dictionary<string, string> { { "Left", "wood" } } });
            bp.Pieces.Add(new BpPiece { Id = "mf_sawmill", X = -100, Y = 160, R = 1, CraftId = "plank", CraftCount = 2, CraftInfinite = true });
            bp.Pieces.Add(new BpPiece { Id = "mf_kiln", CraftId = "brick", CraftCount = 5 });
            bp.Pieces.Add(new BpPiece { Id = "conveyor_belt", X = 100 });
            string text = bp.Encode();
            // Adds a leading space, a CRLF with indentation after the first four characters, and a
            // trailing newline. Decode must strip all of this whitespace before it checks the
            // prefix.
            string pasted = " " + text.Substring(0, 4) + "\r\n  " + text.Substring(4) + "\n";

            string error;
            var back = Blueprint.Decode(pasted, out error);

            Assert.Null(error);
            Assert.Equal("Saw line", back.Name);
            // Pieces come back in the order they were added.
            Assert.Equal(new[] { "conveyor_chest", "mf_sawmill", "mf_kiln", "conveyor_belt" }, back.Pieces.Select(p => p.Id));
            var chest = back.Pieces[0];
            Assert.Equal((250, -80, 3), (chest.X, chest.Y, chest.R));
            Assert.Equal("wood", chest.Filters["Left"]);
            // A piece without a craft gets a null CraftId, and the sawmill below, which has no
            // filters, gets null Filters rather than an empty dictionary.
            Assert.Null(chest.CraftId);
            var saw = back.Pieces[1];
            Assert.Equal((-100, 160, 1), (saw.X, saw.Y, saw.R));
            Assert.Equal(("plank", 2, true), (saw.CraftId, saw.CraftCount, saw.CraftInfinite));
            Assert.Null(saw.Filters);
            // The kiln never set CraftInfinite, so it must decode as false while still keeping its
            // count of 5.
            Assert.Equal(("brick", 5, false), (back.Pieces[2].CraftId, back.Pieces[2].CraftCount, back.Pieces[2].CraftInfinite));
            Assert.Null(back.Pieces[3].Filters);
            Assert.Null(back.Pieces[3].CraftId);
        }

        // Decode refuses a wrong prefix, a wrong version and pieces that all lack an id, each
        // with its error; a piece without an id is dropped from the others.
        [Fact]
        public void DecodeRefusesBadTextAndDropsPiecesWithoutId()
        {
            string error;
            // Swaps the first seven characters of a valid text for another tag, so the payload
            // itself is fine and only the prefix fails.
            Assert.Null(Blueprint.Decode("GK2BP2:" + Raw("{\"v\":1,\"p\":[{\"i\":\"conveyor_belt\"}]}").Substring(7), out error));
            Assert.Equal("not a blueprint", error);
            Assert.Null(Blueprint.Decode(Raw("{\"v\":2,\"p\":[{\"i\":\"conveyor_belt\"}]}"), out error));
            Assert.Equal("version 2", error);
            // The first piece has no "i" and the second has an empty one. Both are dropped, none
            // is left, and Decode refuses the blueprint.
            Assert.Null(Blueprint.Decode(Raw("{\"v\":1,\"p\":[{\"x\":1},{\"i\":\"\"}]}"), out error));
            Assert.Equal("no pieces", error);

            var bp = Blueprint.Decode(Raw("{\"v\":1,\"p\":[{\"x\":1},{\"i\":\"conveyor_belt\",\"x\":2}]}"), out error);
            Assert.Null(error);
            // Only the second piece survives, which its X of 2 proves.
            Assert.Equal(2, bp.Pieces.Single().X);
        }

        // ForPaste takes the clipboard first, then Blueprint.LastText, then the newest file in
        // the blueprints folder; a clipboard blueprint that doesn't decode falls through.
        [Fact]
        public void ForPasteTakesClipboardThenLastTextThenNewestFile()
        {
            // Keeps the global values so that finally can put them back.
            string clip = GUIUtility.systemCopyBuffer, last = Blueprint.LastText;
            string top = Path.GetDirectoryName(Blueprint.Folder);
            // Records which folders existed beforehand, so cleanup removes only folders this test
            // created, and only if they are empty.
            bool madeTop = !Directory.Exists(top), madeFolder = !Directory.Exists(Blueprint.Folder);
            Directory.CreateDirectory(Blueprint.Folder);
            string older = Path.Combine(Blueprint.Folder, "rule-test-older.txt");
            string newest = Path.Combine(Blueprint.Folder, "rule-test-newest.txt");
            try
            {
                File.WriteAllText(older, Named("older file").Encode());
                // Write times one and two days ahead make these files newer than any file already
                // in the folder with a present-day time. The explicit times also fix which of the
                // two is newest, whatever order they were written in.
                File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddDays(1));
                File.WriteAllText(newest, Named("newest file").Encode());
                File.SetLastWriteTimeUtc(newest, DateTime.UtcNow.AddDays(2));
                string text;

                GUIUtility.systemCopyBuffer = Named("clipboard").Encode();
                Blueprint.LastText = Named("last").Encode();
                Assert.Equal("clipboard", Blueprint.ForPaste(out text).Name);
                // The text passed out is the clipboard string exactly as it was.
                Assert.Equal(GUIUtility.systemCopyBuffer, text);

                // The prefix is right but the rest doesn't decode, so ForPaste moves on to
                // LastText.
                GUIUtility.systemCopyBuffer = Blueprint.Prefix + "not base64!";
                Assert.Equal("last", Blueprint.ForPaste(out text).Name);
                Assert.Equal(Blueprint.LastText, text);

                // Without the prefix the clipboard is skipped; with LastText null, the newest file
                // wins over the older one.
                GUIUtility.systemCopyBuffer = "some other text";
                Blueprint.LastText = null;
                Assert.Equal("newest file", Blueprint.ForPaste(out text).Name);
            }
            finally
            {
                GUIUtility.systemCopyBuffer = clip;
                Blueprint.LastText = last;
                File.Delete(older);
                File.Delete(newest);
                // Deletes folders only when this test made them and nothing else has been put in
                // them.
                if (madeFolder && Directory.GetFileSystemEntries(Blueprint.Folder).Length == 0) Directory.Delete(Blueprint.Folder);
                if (madeTop && Directory.GetFileSystemEntries(top).Length == 0) Directory.Delete(top);
            }
        }
    }
}
