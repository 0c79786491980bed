using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class SettingsRuleTests
    {
        private readonly HostFixture _f;
        public SettingsRuleTests(HostFixture f) { _f = f; }

        private static Dictionary<string, object> Root { get { return SaSettings.Root(false); } }
        private static List<Dictionary<string, object>> Candidates { get { return (List<Dictionary<string, object>>)Root["candidates"]; } }
        private static Dictionary<string, Dictionary<string, object>> Mods { get { return (Dictionary<string, Dictionary<string, object>>)Root["mods"]; } }

        private static Dictionary<string, object> Candidate(string guid, int level, bool failed = false)
        {
            return new Dictionary<string, object> { { "guid", guid }, { "level", level }, { "failed", failed } };
        }

        // The election picks the highest level, then the ordinally smallest guid, and passes a
        // failed candidate over.
        [Fact]
        public void ElectionTakesHighestLevelThenSmallestGuid()
        {
            var mine = new[] { Candidate("test.b", 99), Candidate("Test.a", 100, true), Candidate("Test.z", 99), Candidate("A.low", 98) };
            lock (Candidates) Candidates.AddRange(mine);
            try
            {
                Assert.Equal("Test.z", AccessTools.Method(typeof(SaSettings), "Elected").Invoke(null, new object[] { Root }));
            }
            finally { lock (Candidates) Candidates.RemoveAll(c => mine.Contains(c)); }
        }

        // Settings.txt: a head's key is the part of "[...]" before a comma and holds a dot; its
        // indented lines are joined with single spaces; dividers and unindented text are
        // skipped; a key met twice keeps its first text.
        [Fact]
        public void HelpFileParsesHeadsAndIndentedText()
        {
            string text = "Title [Not a key]\n    intro\n" +
                          "==================== [Div.key]\n    divider text\n" +
                          "Move key [1 Moving.MoveModifier, shown]\n    Hold it\n\t  and click.  \n" +
                          "Loose text\n" +
                          "No text [4 Extras.Bare]\nunindented line\n    stray\n" +
                          "Again [1 Moving.MoveModifier]\n    second text\n";

            var map = (Dictionary<string, string>)AccessTools.Method(typeof(SaHelp), "Parse").Invoke(null, new object[] { text });

            Assert.Equal(new[] { "1 Moving.MoveModifier", "4 Extras.Bare" }, map.Keys.OrderBy(k => k));
            Assert.Equal("Hold it and click.", map["1 Moving.MoveModifier"]);
            Assert.Equal("", map["4 Extras.Bare"]);
        }

        // Leave takes back only what is still its own: a candidate and a mods record that a
        // later join under the same guid put in their place stay.
        [Fact]
        public void LeaveKeepsWhatAnotherJoinReplaced()
        {
            var names = new[] { "_me", "_record", "_cand", "_driver", "_active" };
            var kept = names.ToDictionary(n => n, n => AccessTools.Field(typeof(SaSettings), n).GetValue(null));
            void Set(string n, object v) { AccessTools.Field(typeof(SaSettings), n).SetValue(null, v); }
            var driver = (SaDriver)kept["_driver"];
            Dictionary<string, object> ownRecord = new Dictionary<string, object>(), ownCand = Candidate("test.leave", 1);
            Dictionary<string, object> newRecord = new Dictionary<string, object>(), newCand = Candidate("test.leave", 1);
            try
            {
                // This copy joined as test.leave; a later join replaced its candidate and record.
                Set("_me", new SaMod { Guid = "test.leave" });
                Set("_record", ownRecord);
                Set("_cand", ownCand);
                Set("_active", false);
                lock (Candidates) Candidates.Add(newCand);
                lock (Mods) Mods["test.leave"] = newRecord;

                SaSettings.Leave(driver);
                Assert.Same(newRecord, Mods["test.leave"]);
                Assert.Contains(newCand, Candidates);

                lock (Candidates) { Candidates.Remove(newCand); Candidates.Add(ownCand); }
                lock (Mods) Mods["test.leave"] = ownRecord;
                SaSettings.Leave(driver);
                Assert.False(Mods.ContainsKey("test.leave"));
                Assert.DoesNotContain(ownCand, Candidates);
            }
            finally
            {
                foreach (var kv in kept) Set(kv.Key, kv.Value);
                lock (Candidates) Candidates.RemoveAll(c => c == ownCand || c == newCand);
                lock (Mods) Mods.Remove("test.leave");
            }
        }
    }
}
