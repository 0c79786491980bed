using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class UpgradeTests
    {
        private readonly HostFixture _f;
        public UpgradeTests(HostFixture f) { _f = f; }

        private string Run(string script) { return _f.Host.Run(script); }

        private const string SiteOverChest = "new\nspawn builder_desk 0 0\nspawn chest_1 3 0 wood:2 coal:1\ngive wood 3\ngive iron 1\ndesk builder_desk\nchoose \"Sturdy chest\"\ncursor 3 0\nclick\nrclick\nwait 1.2\n";

        // A site of the next tier built over a chest hides it; finishing the site leaves
        // one better chest holding the old items and the old one's refund drops; tearing the site
        // down shows the old chest again; with UpgradeInPlace off nothing is hidden.
        [Fact]
        public void UpgradeInPlace()
        {
            string log = Run(SiteOverChest + "show\nopen chest_1");
            Assert.Contains("chest_1 00000000-0000-0000-0000-000000000002 at (3, 0) rot 0 hidden zone base items: woodx2, coalx1", log);
            Assert.Contains("can't use chest_1", log);
            log = Run("finish chest_2_place\nwait 1.5\nshow");
            Assert.Contains("chest_2 00000000-0000-0000-0000-000000000002 at (3, 0) rot 0 zone base items: woodx2, coalx1", log);
            Assert.DoesNotContain("chest_2_place", log);
            Assert.Contains("drop wood x1 at (3, 0)", log);

            log = Run(SiteOverChest + "desk builder_desk\nchoose Remove\ncursor 3 0\nclick\nrclick\nwait 1.2\nshow");
            Assert.Contains("chest_1 is back - its site is gone", log);
            Assert.Contains("chest_1 00000000-0000-0000-0000-000000000002 at (3, 0) rot 0 zone base items: woodx2", log);

            log = Run("config \"2 Upgrades\" UpgradeInPlace false\n" + SiteOverChest + "show\nsay\nconfig \"2 Upgrades\" UpgradeInPlace true");
            Assert.DoesNotContain("hidden", log);
            Assert.DoesNotContain("chest_2_place 0", log);
            Assert.Contains("say: Can't build here.", log);
        }

        // The arrow on a station's window puts the next tier's site on it, paid from the
        // bag and the desk's stores; each mistake says why; the pad action presses it too.
        [Fact]
        public void UpgradeArrow()
        {
            string log = Run("new\nspawn builder_desk 0 0\nspawn furnace_1 3 0\nspawn chest_1 -3 0 stone:2\ngive stone 2\ngive iron 2\nopen furnace_1\nbutton Button\nwait 0.6\nshow");
            Assert.Contains("Upgrade: the site of Furnace II is up on furnace_1", log);
            Assert.Contains("furnace_2_place 00000000-0000-0000-0000-000000000005 at (3, 0)", log);
            Assert.Contains("chest_1 00000000-0000-0000-0000-000000000003 at (-3, 0) rot 0 zone base items: empty", log);
            Assert.Contains("bag: empty", log);

            log = Run("new\nspawn builder_desk 0 0\nspawn furnace_1 3 0\nopen furnace_1\nbutton Button\nwait 0.6\n"
                + "new\nspawn furnace_1 3 0\nopen furnace_1\nbutton Button\nwait 0.6\n"
                + "new\nspawn builder_desk 0 0\nspawn furnace_2 3 0\nopen furnace_2\nbutton Button\nwait 0.6\nsay");
            Assert.Contains("say: Not enough materials for Furnace II.", log);
            Assert.Contains("say: There's no builder's desk nearby to build Furnace II.", log);
            Assert.Contains("say: Nothing better than Furnace II can be built here yet.", log);

            log = Run("new\nspawn builder_desk 0 0\nspawn furnace_1 3 0\ngive stone 4\ngive iron 2\npad on\nopen furnace_1\npadkey CharacterWindow\nwait 0.6\npad off\nshow");
            Assert.Contains("furnace_2_place 00000000-0000-0000-0000-000000000004 at (3, 0)", log);

            // A window whose canvas is nested, with no sorting of its own, draws at its root
            // canvas's order: the arrow goes one above that.
            Run("new\nspawn furnace_1 3 0\nopen furnace_1");
            var nest = new GameObject("Root", typeof(RectTransform));
            nest.AddComponent<Canvas>().sortingOrder = 10;
            ((Component)LazyWindowsStackController.ActiveWindow).transform.SetParent(nest.transform, false);
            Run("frame");
            Assert.Equal(11, ((Canvas)AccessTools.Field(typeof(UpgradeIcon), "_canvas").GetValue(null)).sortingOrder);
            Run("close");
            UnityEngine.Object.Destroy(nest);
        }
    }
}
