using System;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class PeerTests
    {
        private readonly HostFixture _f;
        public PeerTests(HostFixture f) { _f = f; }

        // Without the framework nothing of it is touched; loaded first, the plug-in
        // registers once, with its settings under the translated section titles.
        [Fact]
        public void FrameworkRegistersOnce()
        {
            Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "GK2.Framework");
            Assert.DoesNotContain("Registered in GK2 Mod Framework", _f.BootLog);
            string log = HostFixture.RunProcess(HostFixture.NewRoot(), "lang ru\npeer framework\n", "framework");
            Assert.Single(log.Split('\n'), l => l.Contains("Registered in GK2 Mod Framework"));
            Assert.Contains("[Перенос]\n  Move key = LeftControl", log);
        }

        private const string PasteFactory = "spawn mf_desk -30 0\nspawn conveyor_chest -28 2\nspawn conveyor_belt -27 2\ndesk mf_desk\nchoose \"Copy area\"\ncursor -28 2\nclick\ncursor -27 2\nclick\npress Save\n"
            + "desk mf_desk\nchoose \"Paste blueprint\"\npress Paste\ncursor -28 -5\nclick\ndialog\n";

        // Each peer mod, loaded before the plug-in: Shopping List takes a paste's cost;
        // Build Tools busy lets the game's removal run and its plan mode keeps the plug-in's click
        // out; Linked Storage's pointer table lets a move's pointer go; Full Building Refund gives
        // the upgrade refund.
        [Fact]
        public void PeerMods()
        {
            string log = HostFixture.RunProcess(HostFixture.NewRoot(), PasteFactory + "answer \"Cancel, add the cost to Shopping List\"\npeer shoppinglist\nsay", "shoppinglist");
            Assert.Contains("| Build what I can afford | Cancel, add the cost to Shopping List | Cancel", log);
            Assert.Contains("shopping list: Blueprint", log);
            Assert.Contains(": plank x3, nail x1 (pasted 0 of 2)", log);
            Assert.Contains("say: The remaining pieces' cost is on the Shopping List.", log);

            log = HostFixture.RunProcess(HostFixture.NewRoot(), "spawn builder_desk 0 0\nspawn chest_1 3 0\nspawn chest_1 -3 0\ndesk builder_desk\nchoose Remove\nkey LeftControl down\npeer buildtools plan on\ncursor 3 0\nclick\npeer buildtools plan off\npeer buildtools edit on\ncursor -3 0\nclick\nkey LeftControl up\nshow\nsay", "buildtools");
            Assert.Contains("say: Build Tools is planning - leave its plan mode first.", log);
            Assert.Contains("chest_1 00000000-0000-0000-0000-000000000002 at (3, 0)", log);
            Assert.DoesNotContain("chest_1 00000000-0000-0000-0000-000000000003 at (-3, 0) rot", log);

            log = HostFixture.RunProcess(HostFixture.NewRoot(), "spawn builder_desk 0 0\nspawn chest_1 3 0\ndesk builder_desk\nchoose Move\ncursor 3 0\nclick\nframe 3\ncursor 3 3\nclick\nrclick\nshow", "linkedstorage");
            Assert.Contains("Linked Storage found - moves bypass its build checks", log);
            Assert.Matches(@"chest_1 [0-9a-f-]+ at \(3, 3\)", log);

            log = HostFixture.RunProcess(HostFixture.NewRoot(), "spawn builder_desk 0 0\nspawn chest_1 3 0\ngive wood 3\ngive iron 1\ndesk builder_desk\nchoose \"Sturdy chest\"\ncursor 3 0\nclick\nrclick\nwait 1.2\nfinish chest_2_place\nwait 1.5\nshow", "fullrefund");
            Assert.Contains("Full Building Refund found - upgrade in place gives its refund", log);
            Assert.Contains("drop wood x2 at (3, 0)", log);
        }
    }
}
