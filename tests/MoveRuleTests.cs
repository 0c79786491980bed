using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class MoveRuleTests
    {
        private readonly HostFixture _f;
        public MoveRuleTests(HostFixture f) { _f = f; }

        private static object Call(string method, params object[] args) { return AccessTools.Method(typeof(Move), method).Invoke(null, args); }
        private static void Set(string field, object value) { AccessTools.Field(typeof(Move), field).SetValue(null, value); }

        private static void Idle()
        {
            Move.State = MoveState.Idle;
            Move.Source = null;
            Set("_def", null);
            Set("_replaceTo", null);
            Set("_conveyor", false);
        }

        // Only an object of the moved kind counts as the placed building: the same id, the
        // picked-up id's site, or the definition's id without "_p"; never the source itself.
        [Fact]
        public void WhatCountsAsTheMovedKind()
        {
            _f.Host.Run("new\nspawn chest_2 3 0");
            try
            {
                Move.Source = GameScene.GetWgoViewGlobal(MainGame.WorldData.GetWgoData("chest_2").UniqueId);
                Set("_def", GameBalance.Me.buildableWgos["chest_2_place"]);
                Set("_replaceTo", "chest_2");
                bool Kind(WgoData d) { return (bool)Call("IsTheMovedKind", d); }
                Assert.True(Kind(new WgoData("chest_2")));
                Assert.True(Kind(new WgoData("chest_2_place")));
                Assert.False(Kind(Move.Source.Data));
                Assert.False(Kind(new WgoData("zombie")));
                Set("_replaceTo", null);
                Set("_def", GameBalance.Me.buildableWgos["chest_1"]);
                Assert.False(Kind(new WgoData("chest_2_place")));
                Assert.True(Kind(new WgoData("chest_1")));
            }
            finally { Idle(); }
        }

        // A finished craft gives back only the input beyond the recipe's need; a second stack of
        // the same id then counts in full.
        [Fact]
        public void CraftLeftovers()
        {
            var ce = new CraftElementBase(new CraftDefBase("boards", 1, new OutputItems(), new NeedItemData("plank", 3)), 1, false);
            ce.Load(new[] { new Item("plank", 5), new Item("plank", 2), new Item("nail", 1) });
            var into = new List<ItemCount>();
            Call("AddLeftovers", ce, null, into);
            Assert.Equal(new[] { "plankx2", "plankx2", "nailx1" }, into.Select(i => i.ToString()));
        }

        // While placing, the moved building's own colliders (and its built-in belt cells) leave
        // the overlap hits; the rest close up in order and the tail is cleared.
        [Fact]
        public void OwnCollidersAreFilteredOut()
        {
            _f.Host.Run("new\nspawn mf_sawmill -25 0\nspawn conveyor_belt -28 0");
            try
            {
                var hits = new Collider[5];
                int n = Physics.OverlapBoxNonAlloc(new Vector3(-25, 1, 0), new Vector3(5, 2, 1), hits, Quaternion.identity, 1 << 8);
                Assert.Equal(3, n);
                var belt = hits.First(h => h != null && h.GetComponentInParent<Wgo>().Data.id == "conveyor_belt");
                Move.Source = GameScene.GetWgoViewGlobal(MainGame.WorldData.GetWgoData("mf_sawmill").UniqueId);
                Move.State = MoveState.Placing;
                int count = n;
                Move.FilterOwnColliders(hits, ref count);
                Assert.Equal(1, count);
                Assert.Same(belt, hits[0]);
                Assert.All(hits.Skip(1), h => Assert.Null(h));
            }
            finally { Idle(); }
        }

        // A placing pointer of a kind the move can't finish calls the move off; the player is told
        // on the next tick, and nothing was changed.
        [Fact]
        public void RefusedPointerCallsTheMoveOff()
        {
            _f.Host.Run("new\nspawn chest_1 3 0");
            try
            {
                Move.Source = GameScene.GetWgoViewGlobal(MainGame.WorldData.GetWgoData("chest_1").UniqueId);
                Move.State = MoveState.Placing;
                var go = new GameObject("pointer");
                Assert.False(Move.RefuseSpecialPointer(go.AddComponent<WgoBuildPointer>()));
                Assert.True(Move.RefuseSpecialPointer(go.AddComponent<ConveyorBuildPointer>()));
                Assert.Equal(MoveState.Idle, Move.State);
                Assert.Null(Move.Source);
                Move.TickAbort();
                Assert.Contains("say: This can't be moved.", _f.Host.Run("say\nshow"));
                Object.Destroy(go);
            }
            finally { Idle(); }
        }

        // Links to buildings that are gone, or that the move has just removed, are dropped; a link
        // to a live building stays.
        [Fact]
        public void DeadLinksArePruned()
        {
            _f.Host.Run("new\nspawn workbench 0 0\nspawn workbench_vise 2 0\nspawn workbench_vise -2 0");
            var world = MainGame.WorldData;
            var bench = world.GetWgoData("workbench");
            var vises = world.All.Where(d => d.id == "workbench_vise").ToList();
            try
            {
                foreach (var v in vises) bench.AddWorkbenchExtension(v.UniqueId);
                bench.AddWorkbenchExtension(SGuid.New());
                Set("_removed", vises[1]);
                Assert.Equal(2, (int)Call("PruneDeadLinks", bench));
                Assert.Equal(new[] { vises[0].UniqueId }, bench.AttachedWorkbenchExtensions);
            }
            finally { Set("_removed", null); }
        }
    }
}
