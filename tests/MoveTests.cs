using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class MoveTests
    {
        private readonly HostFixture _f;
        public MoveTests(HostFixture f) { _f = f; }

        // Job 2: with the move key a chest goes to a new place, contents, facing and all, free.
        [Fact]
        public void MoveKeyCarriesAChestWithItsContents()
        {
            _f.Host.Run("new\nspawn builder_desk 0 0\nspawn chest_1 3 0 1 wood:3 coal:2\ngive wood 5\ndesk builder_desk\nchoose Remove");
            string log = _f.Host.Run(@"key LeftControl down
cursor 3 0
click
key LeftControl up
frame 3
cursor 6 2
frame 2
click
rclick
show
record");
            Assert.Matches(@"chest_1 ([0-9a-f-]+) at \(6, 2\) rot 1 zone base items: woodx3, coalx2", log);
            Assert.DoesNotContain("at (3, 0)", log);
            Assert.DoesNotContain("drop ", log);
            Assert.Contains("bag: woodx5", log);
            Assert.Matches(@"moved 00000000-0000-0000-0000-000000000002 -> [0-9a-f-]+ \(chest_1\)", log);
        }
    }
}
