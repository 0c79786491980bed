using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class RecordRuleTests
    {
        private readonly HostFixture _f;
        public RecordRuleTests(HostFixture f) { _f = f; }

        private static Dictionary<string, object> Rec { get { return (Dictionary<string, object>)AppDomain.CurrentDomain.GetData(MoveRecord.Key); } }
        private static string Moved(WgoData d) { return ((Func<string, string>)Rec["moved"])(d.UniqueId.ToString()); }
        private static string[][] Last() { return ((Func<int, string[][]>)Rec["lastMoves"])(1000); }
        private static void Move(WgoData from, WgoData to) { MoveRecord.Add(from.UniqueId, to); }
        private static WgoData New() { return new WgoData("chest_1"); }

        // The record's moves, emptied for a test and put back after it.
        private static void WithEmptyRecord(Action test)
        {
            var moves = (List<string[]>)AccessTools.Field(typeof(MoveRecord), "Moves").GetValue(null);
            var byOld = (Dictionary<string, string>)AccessTools.Field(typeof(MoveRecord), "ByOld").GetValue(null);
            var keptMoves = moves.ToList();
            var keptByOld = byOld.ToList();
            moves.Clear(); byOld.Clear();
            try { test(); }
            finally
            {
                moves.Clear(); moves.AddRange(keptMoves);
                byOld.Clear(); foreach (var kv in keptByOld) byOld[kv.Key] = kv.Value;
            }
        }

        // "moved" follows a chain to its end, doesn't believe a loop (a loop of three, as with
        // two the answer is the same either way), and a placement that reuses the old id is not
        // recorded.
        [Fact]
        public void MovedFollowsChainsButNotLoops()
        {
            WithEmptyRecord(() =>
            {
                WgoData a = New(), b = New(), c = New(), x = New(), y = New(), z = New(), same = New();
                Move(a, b); Move(b, c);
                Move(x, y); Move(y, z); Move(z, x);
                Move(same, same);

                Assert.Equal(c.UniqueId.ToString(), Moved(a));
                Assert.Equal(z.UniqueId.ToString(), Moved(x));
                Assert.Null(Moved(same));
                Assert.Equal(5, Last().Length);
            });
        }

        // Every onMoved listener is called, even after one that throws.
        [Fact]
        public void ListenersAreCalledPastAFailingOne()
        {
            var hooks = (List<Action<string, string>>)Rec["onMoved"];
            var heard = new List<string>();
            Action<string, string> bad = (o, n) => { throw new InvalidOperationException("listener down"); };
            Action<string, string> good = (o, n) => heard.Add(o + ">" + n);
            lock (hooks) { hooks.Add(bad); hooks.Add(good); }
            try
            {
                WithEmptyRecord(() =>
                {
                    WgoData a = New(), b = New();
                    Move(a, b);
                    Assert.Equal(new[] { a.UniqueId + ">" + b.UniqueId }, heard);
                });
            }
            finally { lock (hooks) { hooks.Remove(bad); hooks.Remove(good); } }
        }

        // Past 200 moves the oldest go, but a newer move of the same old id is still answered.
        [Fact]
        public void TrimmingKeepsANewerMoveOfTheSameId()
        {
            WithEmptyRecord(() =>
            {
                WgoData k = New(), m = New(), g = New(), first = New(), second = New();
                Move(k, m);
                Move(g, first);
                Move(g, second);
                for (int i = 0; i < 199; i++) Move(New(), New());

                var last = Last();
                Assert.Equal(200, last.Length);
                Assert.Equal(new[] { g.UniqueId.ToString(), second.UniqueId.ToString(), "chest_1" }, last[0]);
                Assert.Null(Moved(k));
                Assert.Equal(second.UniqueId.ToString(), Moved(g));
            });
        }
    }
}
