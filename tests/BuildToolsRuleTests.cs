/*
 * Checks how BuildToolsLink reads the Build Tools mod's busy and plan states. Without a record it
 * uses the plugin's own properties, set here with host peer commands. A dictionary of delegates
 * published as AppDomain data takes priority over them. The link's private static lookup fields
 * are captured by reflection first and written back last, and the mod is unloaded again only if
 * this test loaded it, so later tests in the shared host find the link as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GK2MoveBuilding.Tests
{
    [Collection("host")]
    public sealed class BuildToolsRuleTests
    {
        /// <summary>
        /// Name under which the record is stored with SetData; storing null withdraws it.
        /// </summary>
        private const string RecordKey = "gk2.buildtools.v1";
        private readonly HostFixture _f;
        public BuildToolsRuleTests(HostFixture f) { _f = f; }

        /// <summary>
        /// Each call replaces the whole record, so a key left out of the dictionary is simply
        /// absent on the next read.
        /// </summary>
        private static void Publish(Dictionary<string, object> record)
        {
            AppDomain.CurrentDomain.SetData(RecordKey, record);
            Loop.Run(3.6f);   // read again within 2 s, then past the 1.5 s busy hold
        }

        // The Build Tools record, when there is one, wins over Build Tools' own properties;
        // Busy holds for 1.5 s after the last busy reading; a throwing or missing delegate
        // reads as idle.
        [Fact]
        public void RecordWinsAndBusyHoldsForAMoment()
        {
            // Build Tools is looked up once (and again 5 s after a miss); its lookup is put back
            // afterwards.
            var found = new[] { "_searched", "_retryAt", "_edit", "_move", "_switching", "_plan" }
                .ToDictionary(n => n, n => AccessTools.Field(typeof(BuildToolsLink), n).GetValue(null));
            // Decides the cleanup: only a mod this test loaded is destroyed and removed from
            // Chainloader's table.
            bool wasLoaded = Chainloader.PluginInfos.ContainsKey("gk2.BuildTools");
            try
            {
                if (!wasLoaded) _f.Host.LoadMod("buildtools");
                _f.Host.Run("peer buildtools edit on\npeer buildtools plan on");
                // 5.1 s is past the 5 s retry, so a link that missed before the mod was loaded
                // finds it now.
                Loop.Run(5.1f);
                Assert.True(BuildToolsLink.Busy);
                Assert.True(BuildToolsLink.PlanOn);

                bool busy = false;
                // The lambda captures the local busy, so changing that local changes what the
                // delegate returns without publishing again.
                Publish(new Dictionary<string, object> { { "busy", (Func<bool>)(() => busy) }, { "planMode", (Func<bool>)(() => false) } });
                Assert.False(BuildToolsLink.Busy);
                Assert.False(BuildToolsLink.PlanOn);

                busy = true;
                // A busy reading shows at once with no wait; only the return to idle is held.
                Assert.True(BuildToolsLink.Busy);
                busy = false;
                // After 1 s of idle readings the hold (1 < 1.5 s) still reports busy; 0.6 s more
                // makes it 1.6 s, past the hold.
                Loop.Run(1f);
                Assert.True(BuildToolsLink.Busy);
                Loop.Run(0.6f);
                Assert.False(BuildToolsLink.Busy);

                Func<bool> broken = () => { throw new InvalidOperationException("Build Tools down"); };
                Publish(new Dictionary<string, object> { { "busy", broken }, { "planMode", broken } });
                Assert.False(BuildToolsLink.Busy);
                Assert.False(BuildToolsLink.PlanOn);

                _f.Host.Run("peer buildtools edit off\npeer buildtools plan off");
                // The peers are off first, so the fallback properties also read false.
                Publish(new Dictionary<string, object> { { "busy", "not a delegate" } });
                Assert.False(BuildToolsLink.Busy);
                Assert.False(BuildToolsLink.PlanOn);
            }
            finally
            {
                AppDomain.CurrentDomain.SetData(RecordKey, null);
                _f.Host.Run("peer buildtools edit off\npeer buildtools plan off");
                if (!wasLoaded)
                {
                    UnityEngine.Object.Destroy(Chainloader.PluginInfos["gk2.BuildTools"].Instance);
                    Chainloader.PluginInfos.Remove("gk2.BuildTools");
                }
                // Lets the link read again without the record before its lookup fields are put
                // back.
                Loop.Run(2.1f);
                foreach (var kv in found) AccessTools.Field(typeof(BuildToolsLink), kv.Key).SetValue(null, kv.Value);
            }
        }
    }
}
