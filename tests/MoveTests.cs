using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class MoveTests
    {
        private readonly HostFixture _f;
        public MoveTests(HostFixture f) { _f = f; }

        private string Run(string script) { return _f.Host.Run(script); }

        // With the move key a chest goes to a new place, contents, facing and all, free;
        // without the key the click demolishes; the clerk's desk and an object the game can't
        // build are refused and stay.
        [Fact]
        public void MoveKeyCarriesAChestWithItsContents()
        {
            Run("new\nspawn builder_desk 0 0\nspawn chest_1 3 0 1 wood:3 coal:2\nspawn kl_clerk_desk -3 3\nspawn statue_old 3 3\nspawn chest_1 -3 -3 iron:1\ngive wood 5\ndesk builder_desk\nchoose Remove");
            string log = Run("key LeftControl down\ncursor 3 0\nclick\nkey LeftControl up\nframe 3\ncursor 6 2\nframe 2\nclick\nrclick\nshow\nrecord");
            Assert.Matches(@"chest_1 [0-9a-f-]+ at \(6, 2\) rot 1 zone base items: woodx3, coalx2", log);
            Assert.DoesNotContain("at (3, 0)", log);
            Assert.DoesNotContain("drop ", log);
            Assert.Contains("bag: woodx5", log);
            Assert.Matches(@"moved 00000000-0000-0000-0000-000000000002 -> [0-9a-f-]+ \(chest_1\)", log);

            log = Run("desk builder_desk\nchoose Remove\nkey LeftControl down\ncursor -3 3\nclick\ncursor 3 3\nclick\nkey LeftControl up\ncursor -3 -3\nclick\nrclick\nshow\nsay");
            Assert.Contains("say: The clerk's and reporter's desks can't be moved.", log);
            Assert.Contains("say: This can't be moved.", log);
            Assert.Contains("kl_clerk_desk 00000000-0000-0000-0000-000000000003 at (-3, 3)", log);
            Assert.Contains("statue_old 00000000-0000-0000-0000-000000000004 at (3, 3)", log);
            Assert.DoesNotContain("chest_1 00000000-0000-0000-0000-000000000005", log);
            Assert.Contains("drop iron x1 at (-3, -3)", log);
        }

        // The Move entry of a desk's build window shows a move icon, never the remove one,
        // and picks up with a plain click; keep moving picks the next one; with it off build mode
        // closes after placing.
        [Fact]
        public void MoveButtonKeepsMovingUntilLeft()
        {
            string log = Run("new\nspawn builder_desk 0 0\nspawn chest_1 3 0\nspawn chest_1 -3 0\nconfig General MoveIcon icon_hammer\ndesk builder_desk\nconfig General MoveIcon \"\"\ndesk builder_desk");
            Assert.Contains("entry: Move [icon_arrows_move]", log);
            Assert.Contains("icon icon_arrows_move; candidates: icon_arrows_move, icon_move_hand (", log);
            log = Run("choose Move\ncursor 3 0\nclick\nframe 3\ncursor 5 3\nclick\nframe 3\ncursor -3 0\nclick\nframe 3\ncursor -5 3\nclick\nframe 3\nshow");
            Assert.Contains("at (5, 3)", log);
            Assert.Contains("at (-5, 3)", log);
            Assert.Contains("build mode: RemovePointer", log);
            log = Run("rclick\nconfig \"1 Moving\" KeepMoving false\ndesk builder_desk\nchoose Move\ncursor 5 3\nclick\nframe 3\ncursor 7 3\nclick\nframe 3\nshow\nconfig \"1 Moving\" KeepMoving true");
            Assert.Contains("at (7, 3)", log);
            Assert.Contains("build mode: off", log);
        }

        // A grave keeps its data and changes zone place; a factory piece moves with its
        // contents on the conveyor pointer while a machine's start belt is refused; a station
        // with crafts moves crafts and all and its zombie is let go; a workbench's extension is
        // linked again at its new place.
        [Fact]
        public void SpecialMoves()
        {
            Run(@"new
spawn graveyard_desk 25 0
spawn graveyard_module_1 30 0
spawn grave_stone 29 -1 body:1
spawn mf_desk -30 0
spawn conveyor_chest -28 2 plank:3
spawn mf_sawmill -25 -2
spawn builder_desk 0 0
spawn furnace_1 -2 5 coal:1
craft furnace_1 iron_bar 2
spawn zombie -2 4
work zombie furnace_1
spawn workbench -6 0
spawn workbench_vise -4 0");
            string log = Run(@"desk graveyard_desk
choose Move
cursor 29 -1
click
frame 3
cursor 31 1
click
frame 3
rclick
desk mf_desk
choose Move
cursor -28 2
click
frame 3
cursor -28 5
click
frame 3
cursor -23.5 -2
click
rclick
desk builder_desk
choose Move
cursor -2 5
click
frame 3
cursor 2 8
click
frame 3
cursor -4 0
click
frame 3
cursor -8 2
click
frame 3
rclick
show
say");
            Assert.Contains("grave_stone 00000000-0000-0000-0000-000000000003 at (31, 1) rot 0 zone graveyard items: bodyx1", log);
            Assert.Matches(@"conveyor_chest [0-9a-f-]+ at \(-28, 5\) rot 0 zone factory items: plankx3", log);
            Assert.Contains("conveyor_start cannot be moved (a machine's own start belt)", log);
            Assert.Contains("conveyor_start 00000000-0000-0000-0000-000000000007 at (-23.5, -2)", log);
            Assert.Contains("furnace_1 00000000-0000-0000-0000-000000000009 at (2.5, 8) rot 0 zone base items: coalx1 crafts: iron_barx2", log);
            Assert.Contains("zombie 00000000-0000-0000-0000-00000000000a at (-2, 4) rot 0 zone base Free", log);
            Assert.Matches(@"workbench_vise [0-9a-f-]+ at \(-8, 2\) rot 0 zone base workbenches 00000000-0000-0000-0000-00000000000b", log);
            Assert.Matches(@"workbench 00000000-0000-0000-0000-00000000000b at \(-6, 0\) rot 0 zone base extensions [0-9a-f-]+", log);
        }

        // With CarryContents off the items drop at the old place; only fuel goes along.
        [Fact]
        public void WithoutCarryOnlyFuelGoesAlong()
        {
            string log = Run("new\nconfig \"1 Moving\" CarryContents false\nspawn builder_desk 0 0\nspawn furnace_1 3 0 coal:2 iron:1\ndesk builder_desk\nchoose Move\ncursor 3 0\nclick\nframe 3\ncursor 5 4\nclick\nframe 3\nrclick\nshow\nconfig \"1 Moving\" CarryContents true");
            Assert.Matches(@"furnace_1 [0-9a-f-]+ at \(5.5, 4\) rot 0 zone base items: coalx2", log);
            Assert.Contains("drop iron x1 at (3, 0)", log);
        }

        // A refused removal says why; an empty protected layout can go once unlocked; with
        // the move key a layout holding only empty grave places is cleared, places and layout.
        [Fact]
        public void RemoveHintsAndProtectedLayouts()
        {
            Run("new\nspawn graveyard_desk 25 0\nspawn graveyard_module_1 30 0\nspawn grave_stone 29 -1\nspawn grave_empty_place 31 1\nspawn graveyard_module_2 30 8\nspawn graveyard_module_1 35 8\nspawn grave_empty_place 35 8\nspawn grave_empty_place 36 9\ndesk graveyard_desk\nchoose Remove");
            string log = Run("cursor 30 0\nclick\nwait 1.1\ncursor 30 8\nclick\nwait 1.1\nsay");
            Assert.Contains("say: Clear this area first: Grave, Grave place.", log);
            Assert.Contains("say: The game protects this layout. Move Buildings can unlock it in its settings.", log);
            log = Run("key LeftControl down\ncursor 34.2 7.2\nclick\nkey LeftControl up\nwait 1.1\nconfig \"1 Moving\" UnlockLayouts true\ncursor 30 8\nclick\nconfig \"1 Moving\" UnlockLayouts false\nrclick\nshow");
            Assert.Contains("removed graveyard_module_1 with 2 empty grave place(s)", log);
            Assert.DoesNotContain("graveyard_module_2", log.Substring(log.IndexOf("rclick") >= 0 ? 0 : 0).Split("build mode")[0].Split("UnlockLayouts = false")[1]);
            Assert.DoesNotContain("grave_empty_place 00000000-0000-0000-0000-000000000007", log);
            Assert.Contains("graveyard_module_1 00000000-0000-0000-0000-000000000002 at (30, 0)", log);
        }
    }
}
