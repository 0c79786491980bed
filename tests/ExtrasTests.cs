using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class ExtrasTests
    {
        private readonly HostFixture _f;
        public ExtrasTests(HostFixture f) { _f = f; }

        private string Run(string script) { return _f.Host.Run(script); }

        // The rusty axe can be destroyed once a better one is carried and the setting is
        // on; the give-back switch returns each lost rusty tool, says so, turns itself off, and
        // with a full bag says there is no room.
        [Fact]
        public void RustyTools()
        {
            string log = Run("new\ngive axe_0 1\ngive axe_1 1\ngive hammer_0 1\ndestroy axe_0\nconfig \"4 Extras\" DestroyRustyTools true\ndestroy hammer_0\ndestroy axe_0\nconfig \"4 Extras\" DestroyRustyTools false");
            Assert.Contains("destroy axe_0: refused\n", log);
            Assert.Contains("destroy hammer_0: refused", log);
            Assert.Contains("destroy axe_0: destroyed", log);

            log = Run("spawn chest_1 3 0 pickaxe_0:1\nconfig \"4 Extras\" GiveRustyTools true\nconfig \"4 Extras\" GiveRustyTools\nsay\nshow");
            Assert.Contains("say: Back in your bag: Rusty axe, Rusty shovel, Rusty sword, Rusty armor.", log);
            Assert.Contains("4 Extras.GiveRustyTools = false", log);
            Assert.Contains("bag: axe_1x1, hammer_0x1, axe_0x1, shovel_0x1, sword_0x1, armor_0x1", log);

            log = Run("new\nfor\n".Replace("for\n", string.Concat(new[] { "wood", "stone", "iron", "clay", "flower", "plank", "nail", "coal", "log", "body", "axe_1", "axe_0" }.Select(i => "give " + i + " 1\n"))) + "config \"4 Extras\" GiveRustyTools true\nsay");
            Assert.Contains("say: No room in the bag for: Rusty pickaxe, Rusty hammer, Rusty shovel, Rusty sword, Rusty armor.", log);
        }

        // A remove click hides a garden's scarecrow and a load keeps it hidden; with the
        // move key it follows the cursor and the next click puts it down; bringing them back shows
        // every one where the game had it.
        [Fact]
        public void Scarecrows()
        {
            Run("new\nspawn builder_desk 0 0\nspawn garden_bed 5 5\nspawn garden_bed -5 5\ndesk builder_desk\nchoose Remove");
            string log = Run("cursor 6 6\nclick\nwait 0.6\nkey LeftControl down\ncursor -4 6\nclick\nkey LeftControl up\ncursor -6 3\nwait 0.6\nclick\nrclick\nload slot1\nwait 0.5\nshow\nsay");
            Assert.Contains("garden_bed 00000000-0000-0000-0000-000000000002 at (5, 5) rot 0 zone base items: empty scarecrow_on_stick at (6, 6) hidden", log);
            Assert.Contains("garden_bed 00000000-0000-0000-0000-000000000003 at (-5, 5) rot 0 zone base items: empty scarecrow_on_stick at (-6, 3)", log);
            Assert.Contains("say: Scarecrow removed.", log);
            log = Run("config \"4 Extras\" BringScarecrowsBack true\nshow");
            Assert.Contains("scarecrow_on_stick at (6, 6)\n", log);
            Assert.Contains("scarecrow_on_stick at (-4, 6)\n", log);
        }

        // On a loaded save bodies in garden beds drop beside them, a zombie whose station
        // names another is set free and a stale work spot is cleared; after a move porters and
        // orders point at the new place, a porter stuck on a building that is gone goes back to
        // its post, and a link to a building that is gone is dropped when build mode closes.
        [Fact]
        public void BackgroundRepairs()
        {
            string log = Run(@"new
spawn builder_desk 0 0
spawn garden_bed 5 5 body:2
spawn furnace_1 -3 0
spawn zombie -3 -1
spawn zombie -3 -2
work 00000000-0000-0000-0000-000000000004 furnace_1
work 00000000-0000-0000-0000-000000000005 furnace_1
spawn builder_clay_sand 8 -6
res builder_clay_sand clay_zombie_2 1
spawn chest_1 3 0
spawn porter_station 10 0
spawn zombie 9 1
work 00000000-0000-0000-0000-000000000009 porter_station
porter 00000000-0000-0000-0000-000000000009 chest_1
order chest_1 haul chest_1
spawn workbench -8 3
spawn workbench_vise -6 3
load slot1
wait 5.5
show");
            Assert.Contains("drop body x2 at (5, 5)", log);
            Assert.Contains("zombie 00000000-0000-0000-0000-000000000004 at (-3, -1) rot 0 zone base Free", log);
            Assert.Contains("work spot clay_zombie_2 was marked as taken with no zombie at it - freed", log);

            log = Run("desk builder_desk\nchoose Move\ncursor 3 0\nclick\nframe 3\ncursor 3 3\nclick\nframe 3\ncursor -6 3\nclick\nframe 3\ncursor -6 5\nclick\nframe 3\nrclick\nshow");
            Assert.Contains("AttachedToWork at porter_station target 00000000-0000-0000-0000-00000000000d", log);
            Assert.Contains("order haul -> 00000000-0000-0000-0000-00000000000d", log);
            Assert.Contains("workbench 00000000-0000-0000-0000-00000000000a at (-8, 3) rot 0 zone base extensions 00000000-0000-0000-0000-00000000000f", log);

            log = Run("desk builder_desk\nchoose Remove\ncursor -6 5\nclick\ncursor 3 3\nclick\nrclick\nwait 7\nshow");
            Assert.Contains("a porter was stuck on a building that is gone - sent back to its post", log);
            Assert.Contains("zombie 00000000-0000-0000-0000-000000000009 at (10, -1) rot 0 zone base AttachedToWork at porter_station\n", log);
            Assert.Contains("workbench 00000000-0000-0000-0000-00000000000a at (-8, 3) rot 0 zone base\n", log);

            // A station whose worker is another instance of the same zombie, as a load can give,
            // still has him: his work spot and the builder's point stay taken.
            Run("new\nspawn builder_clay_sand 8 -6\nspawn clay_zombie_crafter 3 0\nspawn zombie 3 -1\nwork zombie clay_zombie_crafter\nres builder_clay_sand clay_zombie_1 1");
            var z = (ZombieWgoData)MainGame.WorldData.GetWgoData("zombie");
            Traverse.Create(z.GameResStr).Field("values").GetValue<Dictionary<string, string>>()["clay_point"] = "clay_zombie_1";
            Traverse.Create(z.AttachedWgoData).Field("worker").SetValue(AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(z, null));
            Run("load slot1\nwait 5.5");
            Assert.Equal("clay_zombie_1", z.GameResStr.Get("clay_point", ""));
            Assert.Equal(1, MainGame.WorldData.GetWgoData("builder_clay_sand").GetGameResInt("clay_zombie_1"));
        }
    }
}
