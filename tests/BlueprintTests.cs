using System.IO;
using System.Linq;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class BlueprintTests
    {
        private readonly HostFixture _f;
        public BlueprintTests(HostFixture f) { _f = f; }

        private string Run(string script) { return _f.Host.Run(script); }

        // A factory with a chest (filtered), a belt and a sawmill at work; the blueprints folder
        // and the clipboard start empty.
        private void Factory(string extra = "")
        {
            if (Directory.Exists(Blueprint.Folder)) Directory.Delete(Blueprint.Folder, true);
            Blueprint.LastText = null;
            Run("new\nclipboard none\nspawn mf_desk -30 0\nspawn conveyor_chest -28 2\nfilter conveyor_chest Up plank\nspawn conveyor_belt -27 2 1\nspawn mf_sawmill -25 2\ncraft mf_sawmill plank 3 infinite\n" + extra);
        }

        private const string CopyAll = "desk mf_desk\nchoose \"Copy area\"\ncursor -28 2\nclick\ncursor -25 2\nclick\n";

        // Two clicks span an area, a name is asked, the text goes to the clipboard and a
        // file; it decodes to each piece's id, offset, rotation, filters and craft. An empty area
        // says so; Blueprints off hides the entries.
        [Fact]
        public void CopyArea()
        {
            Factory();
            string log = Run("desk mf_desk");
            Assert.Contains("entry: Copy area", log);
            Assert.Contains("entry: Paste blueprint", log);
            log = Run(CopyAll + "gui\ntype Line\npress Save\nclipboard");
            Assert.Contains("textfield[bp_name]: Blueprint ", log);
            Assert.Contains("Blueprint copied: 3 pieces.", log);
            string clip = log.Split("clipboard: ")[1].Trim();
            string file = Directory.GetFiles(Blueprint.Folder).Single();
            Assert.EndsWith("_Line_3pcs.txt", file);
            Assert.Equal(clip, File.ReadAllText(file));
            var bp = Blueprint.Decode(clip, out string error);
            Assert.Equal("Line", bp.Name);
            Assert.Equal(new[] { "conveyor_chest 0,0 r0 Up=plank", "conveyor_belt 100,0 r1", "mf_sawmill 300,0 r0 plank x3 inf" },
                bp.Pieces.Select(p => p.Id + " " + p.X + "," + p.Y + " r" + p.R + (p.Filters != null ? " " + string.Join(",", p.Filters.Select(f => f.Key + "=" + f.Value)) : "")
                    + (p.CraftId != null ? " " + p.CraftId + " x" + p.CraftCount + (p.CraftInfinite ? " inf" : "") : "")).ToArray());

            log = Run("desk mf_desk\nchoose \"Copy area\"\ncursor -35 -10\nclick\ncursor -33 -8\nclick\nrclick\nsay");
            Assert.Contains("say: No factory pieces in that area.", log);
            log = Run("config \"3 Blueprints\" Blueprints false\ndesk mf_desk\nconfig \"3 Blueprints\" Blueprints true");
            Assert.DoesNotContain("entry: Copy area", log);
            Assert.DoesNotContain("entry: Paste blueprint", log);
        }

        // A paste turned once places every piece at its offset and rotation with its
        // filters and craft, the cost taken; the checked mistakes each say why.
        [Fact]
        public void PasteBlueprint()
        {
            Factory("give plank 6\ngive nail 1\ngive iron 1\n");
            Run(CopyAll + "press Save");
            string log = Run("desk mf_desk\nchoose \"Paste blueprint\"\npress Paste\ncursor -28 -5\nkey R down\nkey R up\ngui\ncursor -30 -6\nclick\nshow\nsay");
            Assert.Contains("label: Paste blueprint, 3 pieces", log);
            Assert.Contains("conveyor_chest 00000000-0000-0000-0000-00000000000f at (-30, -6) rot 1 zone factory items: empty filters: Right=plank", log);
            Assert.Contains("conveyor_belt 00000000-0000-0000-0000-000000000011 at (-30, -7) rot 2", log);
            Assert.Contains("mf_sawmill 00000000-0000-0000-0000-000000000013 at (-30, -9) rot 0 zone factory items: empty crafts: plankx3 (infinite)", log);
            Assert.Contains("bag: empty", log);
            Assert.Contains("say: Sawmill won't line up turned this way", log);
            Assert.Contains("say: Pasted 3 of 3 pieces.", log);

            log = Run("give plank 1\ndesk mf_desk\nchoose \"Paste blueprint\"\npress Paste\ncursor -28 2\nclick\ncursor -28 -12\nclick\ndialog\nanswer Cancel\ncursor -38 -12\nclick\nanswer \"Build what I can afford\"\nsay");
            Assert.Contains("say: 3 pieces don't fit here (blocked, or outside the factory). Move the blueprint and try again.", log);
            Assert.Contains("dialog: Not enough materials | The blueprint needs more than you have: / plank x6 / nail x1 / iron x1 | Build what I can afford | Cancel", log);
            Assert.Contains("say: Pasted 1 of 3 pieces.", log);

            log = Run("spawn mf_kiln -22 -12\ndesk mf_desk\nchoose \"Copy area\"\ncursor -22 -12\nclick\ncursor -22 -12\nclick\npress Save\ndesk mf_desk\nchoose \"Paste blueprint\"\npress Paste\ncursor -30 12\nclick\nrclick\nsay");
            Assert.Contains("say: Not unlocked yet: Kiln.", log);

            Directory.Delete(Blueprint.Folder, true);
            Blueprint.LastText = null;
            log = Run("clipboard none\ndesk mf_desk\nchoose \"Paste blueprint\"\nsay\nshow");
            Assert.Contains("say: No blueprint to paste.", log);
            Assert.Contains("build mode: off", log);
        }

        // The library saves the clipboard's blueprint, renames a file (the file follows),
        // copies its text out and deletes it on a second click.
        [Fact]
        public void Library()
        {
            Factory();
            var text = new Blueprint { Name = "Loose" };
            text.Pieces.Add(new BpPiece { Id = "conveyor_belt" });
            string log = Run("clipboard " + text.Encode() + "\ndesk mf_desk\nchoose \"Paste blueprint\"\ngui\npress \"Save to library\"\npress Rename\ntype Kept\npress Save\ngui");
            Assert.Contains("label: Loose   (clipboard)", log);
            Assert.EndsWith("_Kept_1pcs.txt", Directory.GetFiles(Blueprint.Folder).Single());
            Assert.Contains("label: Kept", log);
            log = Run("clipboard none\npress \"Copy text\"\nclipboard\npress Delete\npress Sure?\nrclick");
            Assert.Equal("Kept", Blueprint.Decode(log.Split("clipboard: ")[1].Trim(), out string error).Name);
            Assert.Empty(Directory.GetFiles(Blueprint.Folder));
        }

        // A turned blueprint: offsets turn a quarter clockwise seen from above per turn, and a
        // chest slot's side walks Up, Right, Down, Left; a side it doesn't know stays.
        [Fact]
        public void TurnedBlueprintOffsetsAndSides()
        {
            var v = new UnityEngine.Vector3(1f, 0f, 2f);
            Assert.Equal(new[] { "(1.00, 0.00, 2.00)", "(2.00, 0.00, -1.00)", "(-1.00, 0.00, -2.00)", "(-2.00, 0.00, 1.00)", "(1.00, 0.00, 2.00)" },
                Enumerable.Range(0, 5).Select(n => BpPaste.Turn(v, n).ToString()));
            Assert.Equal(new[] { "Up", "Right", "Down", "Left" }, Enumerable.Range(0, 4).Select(n => BpPaste.TurnSide("Up", n)));
            Assert.Equal("Up", BpPaste.TurnSide("Left", 1));
            Assert.Equal("Middle", BpPaste.TurnSide("Middle", 2));
        }
    }
}
