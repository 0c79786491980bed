using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class UpgradeRuleTests
    {
        private readonly HostFixture _f;
        public UpgradeRuleTests(HostFixture f) { _f = f; }

        private static string Tier(string id)
        {
            string line; int tier;
            return Upgrade.TierOf(id, out line, out tier) ? line + " " + tier : null;
        }

        // The lines of tiers come from the catalogue: _rough is tier 0, chest_good is the
        // chests' tier 2, an id and its _place are one building, a line whose members share one
        // tier and the Skip prefixes are left out; the next tier is the lowest higher one, and
        // a site has none.
        [Fact]
        public void TiersAreReadFromTheCatalogue()
        {
            var me = GameBalance.Me;
            var tiers = AccessTools.Field(typeof(Upgrade), "_tiers");
            object kept = tiers.GetValue(null);
            var g = new GameBalance();
            foreach (var id in new[] { "bench_rough", "bench_1", "chest_1", "chest_good", "furnace_1", "furnace_2_place", "furnace_4", "furnace_4_place",
                                       "statue", "statue_1", "graveyard_module_1", "graveyard_module_2", "conveyor_a_1", "conveyor_a_2",
                                       "test_a_1", "test_a_2", "grave_a_1", "grave_a_2", "mf_a_1", "mf_a_2" })
                g.buildableWgos[id] = new BuildingDef { id = id + "_p", wgoId = id };
            try
            {
                GameBalance.Me = g;
                tiers.SetValue(null, null);

                Assert.Equal("bench 0", Tier("bench_rough"));
                Assert.Equal("chest 2", Tier("chest_good"));
                Assert.Equal("furnace 2", Tier("furnace_2"));
                Assert.Equal("furnace 2", Tier("furnace_2_place"));
                Assert.Null(Tier("statue"));
                Assert.Null(Tier("statue_1"));
                foreach (var prefix in new[] { "graveyard_module_", "conveyor_a_", "test_a_", "grave_a_", "mf_a_" }) Assert.Null(Tier(prefix + "1"));
                Assert.Equal(new[] { "bench_1", "chest_good", "furnace_2", "furnace_4", null },
                    new[] { "bench_rough", "chest_1", "furnace_1", "furnace_2", "furnace_4" }.Select(Upgrade.NextTier));
                Assert.Null(Upgrade.NextTier("furnace_2_place"));
            }
            finally
            {
                GameBalance.Me = me;
                tiers.SetValue(null, kept);
            }
        }

        // While a higher tier is placed, only the first older building under the cursor leaves
        // the hits: a second older one still blocks, and a site is never taken out.
        [Fact]
        public void FilterTakesOutOnlyTheFirstOlderBuilding()
        {
            var placing = AccessTools.Field(typeof(Upgrade), "_placing");
            object kept = placing.GetValue(null);
            try
            {
                _f.Host.Run("new");
                Collider[] Cols(string id, float x) { return GameScene.GetWgoViewGlobal(MainGame.Spawn(id, new Vector3(x, 0f, 0f), 0).UniqueId).GetComponentsInChildren<Collider>(); }
                var site = Cols("furnace_2_place", 0f);
                var first = Cols("furnace_1", 5f);
                var second = Cols("furnace_1", 10f);
                var hits = site.Concat(first).Concat(second).ToArray();
                int count = hits.Length;
                _f.Host.Run("frame");
                placing.SetValue(null, "furnace_3_place");

                Upgrade.Filter(hits, ref count);

                Assert.Equal(site.Concat(second), hits.Take(count));
                Assert.All(hits.Skip(count), h => Assert.Null(h));
            }
            finally { placing.SetValue(null, kept); }
        }
    }
}
