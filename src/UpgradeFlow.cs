/*
 * Runs an upgrade in two steps that share static state (_station, _nextName, _stage, _startedAt).
 * Begin checks the request, finds a desk and a recipe, and opens build mode. Tick then finishes
 * the job once the game's build pointer exists. Only one upgrade can be pending at a time: Begin
 * refuses while _stage is non-zero, and Tick does nothing until Begin has set it to 1. Much of the
 * build manager and pointer is reached by member name through HarmonyLib's Traverse and
 * AccessTools, so a renamed game member surfaces as an exception that the catch blocks log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GK2MoveBuilding
{
    // Upgrades a station in place. The next tier's build definition is looked
    // up, and the nearest desk of the kinds that build it is chosen, preferring
    // the kind the station's own world zone builds from. The recipe is checked
    // against the player's and the desk's inventories before build mode is
    // opened. Tick then turns the build pointer to match the station, moves it
    // over the station and builds the site there.
    internal static class UpgradeFlow
    {
        private static Wgo _station;
        private static string _nextName;
        private static int _stage;         // 0 = idle, 1 = waiting for the pointer
        /// <summary>
        /// Uses Time.unscaledTime rather than Time.time, so Tick's two-second timeout still runs
        /// while game time is paused or slowed.
        /// </summary>
        private static float _startedAt;
        /// <summary>
        /// True from the moment Begin arms the stage until Tick either places the site, gives up or
        /// fails.
        /// </summary>
        public static bool Busy { get { return _stage != 0; } }
        public static void Begin(Wgo station)
        {
            // Refuses during a move or while another upgrade is pending, so the shared static
            // fields are never overwritten mid-flow.
            if (station == null || station.Data == null || Move.Active || _stage != 0) return;
            if (BuildToolsLink.PlanOn) { Ui.SayPlanBusy(); return; }
            string current = station.Data.id;
            // A null result means there is no higher tier, so the message names the current tier
            // instead.
            string next = Upgrade.NextTier(current);
            if (next == null) { Ui.Say(string.Format(Ui.PickText(Upgrade.NoneText, "UpgradeNone"), Upgrade.Name(current))); return; }
            string nextName = Upgrade.Name(next);
            try
            {
                BuildingDef def = null;
                // The "_place" key is tried first and the bare id second. Only a definition with a
                // non-empty buildsIn list is accepted. For next "x", the lookup tries "x_place"
                // and then "x".
                foreach (string key in new[] { next + "_place", next })
                {
                    BuildingDef d; if (GameBalance.Me.buildableWgos.TryGetValue(key, out d) && d != null && d.buildsIn != null && d.buildsIn.Count > 0) { def = d; break; }
                }
                if (def == null) { Plugin.Log.LogWarning("Upgrade: no build definition for " + next); Ui.Say(string.Format(Ui.PickText(Upgrade.NoneText, "UpgradeNone"), Upgrade.Name(current))); return; }
                string zone = OwnZoneBuilder(station);
                // Two running minimums are kept: best and builder over every accepted desk kind,
                // and ownBest and ownBuilder only over desks whose id equals the zone's builder
                // id.
                Wgo builder = null, ownBuilder = null; float best = float.MaxValue, ownBest = float.MaxValue;
                var kinds = new System.Collections.Generic.HashSet<string>(def.buildsIn ?? new List<string>());
                // Scans every Wgo in the scene, so the cost grows with the number of objects.
                foreach (Wgo w in UnityEngine.Object.FindObjectsOfType<Wgo>())
                {
                    if (w == null || w.Data == null || !kinds.Contains(w.Data.id)) continue;
                    float d = Vector3.Distance(w.transform.position, station.transform.position);
                    // The strict < means that of two desks at equal distance, the one found first
                    // is kept.
                    if (d < best) { best = d; builder = w; }
                    if (zone != null && w.Data.id == zone && d < ownBest) { ownBest = d; ownBuilder = w; }
                }
                // The zone's own desk wins even when farther away. With the own desk 30 units off
                // and another kind 5 units off, the desk 30 units off is used.
                if (ownBuilder != null) builder = ownBuilder;
                else if (zone != null) Plugin.Log.LogInfo("Upgrade: " + next + " isn't built from " + zone + " (the station's zone), using " + (builder != null ? builder.Data.id : "none"));
                if (builder == null) { Ui.Say(string.Format(Ui.PickText(NoDeskText, "UpgradeNoDesk"), nextName)); return; }
                BuildManager bm = BuildManager.Instance;
                Traverse bt = Traverse.Create(bm);
                // Slot 1 receives the method's out parameter, because reflection writes out values
                // back into the argument array.
                object[] zoneArgs = new object[] { builder, null };
                MethodInfo tryZone = AccessTools.Method(typeof(WgoExtensions), "TryGetNearestBuilderWorldZone");
                // A missing method, a false result or a null zone all end with the same no-desk
                // message.
                if (tryZone == null || !(bool)tryZone.Invoke(null, zoneArgs) || zoneArgs[1] == null)
                { Ui.Say(string.Format(Ui.PickText(NoDeskText, "UpgradeNoDesk"), nextName)); return; }
                // The manager's zone is set before FormBuildData runs for this desk.
                bm.WorldZone = (WorldZone)zoneArgs[1];
                // A failure here is only logged; the player gets no message.
                if (!bt.Method("FormBuildData", new object[] { builder }).GetValue<bool>())
                { Plugin.Log.LogWarning("Upgrade: the desk's build list could not be made"); return; }
                // re-form the additional inventories (null clears the cached
                // delegate) and take what comes back
                bt.Field("getAdditionalInventories").SetValue(null);
                bt.Method("RefreshAdditionalInventories").GetValue();
                List<Inventory> extras = bt.Field("additionalInventories").GetValue<List<Inventory>>() ?? new List<Inventory>();
                List<BuildData> all = bt.Field("buildDataList").GetValue<List<BuildData>>();
                // Matches by reference to the exact definition found above, not by id.
                BuildData chosen = all == null ? null : all.FirstOrDefault(b => b != null && b.Definition == def);
                if (chosen == null) { Ui.Say(string.Format(Ui.PickText(Upgrade.NoneText, "UpgradeNone"), Upgrade.Name(current))); return; }
                // the recipe is counted against the player's inventory and the
                // desk's additional inventories together
                MultiInventory stocks = new MultiInventory(MainGame.PlayerController.PlayerData, true);
                // Null entries are skipped so they never reach the combined inventory.
                foreach (Inventory eb in extras) if (eb != null) stocks.Add(eb);
                List<NeedItemData> checkItems = new List<NeedItemData>();
                foreach (NeedItemData n in chosen.NeedItems ?? new List<NeedItemData>())
                {
                    // A UI cell is built only to read the item it settles on for these stocks. If
                    // that item is null, the original requirement n is used.
                    UICraftItemCellData shown = new UICraftItemCellData(n, stocks, null, 0f, "", null);
                    checkItems.Add(Traverse.Create(shown).Field("currentItem").GetValue<NeedItemData>() ?? n);
                }
                // An empty recipe skips the check. Otherwise every item must be present in the
                // combined stocks at multiplier 1.
                if (checkItems.Count > 0 && !stocks.HasItemsById(checkItems, 1, null))
                { Ui.Say(string.Format(Ui.PickText(NotEnoughText, "UpgradeNotEnough"), nextName)); return; }
                // The state is armed before EnableBuildMode. If that call throws, the catch below
                // resets _stage so Begin can run again.
                _station = station; _nextName = nextName; _stage = 1; _startedAt = Time.unscaledTime;
                bm.EnableBuildMode(builder, chosen, checkItems, extras);
                Plugin.Log.LogInfo("Upgrade: " + current + " -> " + next + ", putting the site on it");
            }
            catch (Exception e) { _stage = 0; Plugin.Log.LogError("Upgrade: could not start: " + e); }
        }
        // Once the build pointer is up, it is turned to the station's rotation,
        // moved over the station (centred on the station's bounds by whole grid
        // steps, falling back to the station's own spot) and the site is built
        // with the pointer's build action. If the pointer does not come up
        // within two seconds, the upgrade is dropped.
        public static void Tick()
        {
            if (_stage == 0) return;
            Wgo station = _station;
            try
            {
                // The pointer is reached through the controller's private buildPointer field and
                // its PointerObject property. Any missing link leaves withWgo null.
                BuildController bc = Move.Controller();
                BuildPointer bp = bc != null ? Traverse.Create(bc).Field("buildPointer").GetValue<BuildPointer>() : null;
                WgoBuildPointer withWgo = bp != null ? Traverse.Create(bp).Property("PointerObject").GetValue() as WgoBuildPointer : null;
                // Covers both an unready pointer and a station that has gone away. For example, if
                // Begin ran at 10.0 s, a Tick at 12.1 s gives up.
                if (withWgo == null || station == null || station.Data == null)
                {
                    if (Time.unscaledTime - _startedAt > 2.0f) { _stage = 0; Plugin.Log.LogWarning("Upgrade: the build pointer did not come up"); }
                    return;
                }
                // The stage is cleared before placing, so there is exactly one attempt; a failure
                // below is not retried.
                _stage = 0;
                Traverse bw = Traverse.Create(withWgo);
                Traverse bpt = Traverse.Create(bp);
                try
                {
                    // Without main part data the wanted rotation is 0.
                    int want = station.Data.MainWgoPartData != null ? station.Data.MainWgoPartData.rotationIndex : 0;
                    // Calls Rotate at most four times, one full turn, stopping once the target's
                    // rotation index matches. If it never matches, the last turn is left as it is.
                    for (int i = 0; i < 4; i++)
                    {
                        Wgo tw = bw.Field("target").GetValue<Wgo>();
                        WgoPartData tpd = tw != null && tw.MainWgoPart != null ? tw.MainWgoPart.WgoPartData : null;
                        if (tpd == null || tpd.rotationIndex == want) break;
                        bpt.Method("Rotate").GetValue();
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Upgrade: could not turn the site: " + e.Message); }
                Vector3 offset = bw.Field("offset").GetValue<Vector3>();
                // The pointer's offset is subtracted from the station's position before the
                // pointer is moved there.
                Vector3 pos = station.Data.Position - offset;
                Vector3 stationIdeal = pos; // the station's own spot - the fallback when the centred site doesn't fit
                bpt.Method("UpdatePos", new object[] { pos }).GetValue();
                // Each UpdatePos is followed by UnderIs(station) and then UpdateAvailability, in
                // that order, so the availability check runs after UnderIs for the new spot.
                Upgrade.UnderIs(station);
                bpt.Method("UpdateAvailability").GetValue();
                // centre the site on the station's bounds, by whole grid steps
                Bounds sb = Upgrade.BoundsOf(station), pb = bw.Property("WorldRoundedBounds").GetValue<Bounds>();
                // Zero-size bounds on either side skip centring, and the station's own spot is
                // kept.
                if (sb.size != Vector3.zero && pb.size != Vector3.zero)
                {
                    Vector3 step = VisualConsts.XYZ_STEP;
                    Vector3 d = sb.center - pb.center;
                    // The difference is snapped to whole steps; for example d.x = 0.9 with step.x
                    // = 0.5 gives Round(1.8) = 2, so dx = 1.0. A zero step leaves that axis
                    // unmoved.
                    float dx = step.x > 0f ? Mathf.Round(d.x / step.x) * step.x : 0f;
                    float dz = step.z > 0f ? Mathf.Round(d.z / step.z) * step.z : 0f;
                    // When the centres already agree to the nearest step, the pointer is not moved
                    // again.
                    if (dx != 0f || dz != 0f)
                    {
                        pos += new Vector3(dx, 0f, dz);
                        bpt.Method("UpdatePos", new object[] { pos }).GetValue();
                        Upgrade.UnderIs(station);
                        bpt.Method("UpdateAvailability").GetValue();
                        // when the centred site doesn't fit, it goes back to
                        // the station's own spot
                        if (!bw.Field("shownAsActive").GetValue<bool>())
                        {
                            Plugin.Log.LogInfo("Upgrade: centred by " + dx + ", " + dz + " (station bounds " + sb.center + " size " + sb.size + ") it doesn't fit; trying the station's own spot");
                            pos = stationIdeal;
                            bpt.Method("UpdatePos", new object[] { pos }).GetValue();
                            Upgrade.UnderIs(station);
                            bpt.Method("UpdateAvailability").GetValue();
                        }
                    }
                }
                // Short-circuit: the build action is only tried when the pointer shows the spot as
                // valid.
                if (bw.Field("shownAsActive").GetValue<bool>() && bw.Method("TryDoBuildAction").GetValue<bool>())
                {
                    // On success build mode is left, the cursor is reset and a rescan is queued.
                    Move.LeaveBuildModeToWorld();
                    Move.ResetCursor();
                    Upgrade.ScanSoon();
                    Plugin.Log.LogInfo("Upgrade: the site of " + _nextName + " is up on " + station.Data.id);
                }
                else
                {
                    // Build mode stays open here, so the player can still place the site by hand.
                    Plugin.Log.LogInfo("Upgrade: " + _nextName + " doesn't fit on " + station.Data.id + " as it stands - the pointer is left to the player");
                    Ui.Say(string.Format(Ui.PickText(NoRoomText, "UpgradeNoRoom"), _nextName));
                }
            }
            catch (Exception e)
            { _stage = 0; Plugin.Log.LogError("Upgrade: placing the site failed: " + e); }
        }
        // the kind of desk the station's own world zone builds from
        private static string OwnZoneBuilder(Wgo station)
        {
            // Returns null when the zone data, its definition or its builderId is missing or
            // empty, which tells Begin to use the nearest desk of any kind.
            try { WorldZoneData wzd = station.Data.WorldZoneData; WorldZoneDef def = wzd != null ? wzd.Definition : null; return def != null && !string.IsNullOrEmpty(def.builderId) ? def.builderId : null; }
            catch (Exception e) { Plugin.Log.LogWarning("Upgrade: the station's zone is unknown: " + e.Message); return null; }
        }
        /// <summary>
        /// Format strings whose {0} receives the next tier's name; Ui.PickText chooses one of the
        /// entries.
        /// </summary>
        internal static readonly string[] NoDeskText =
        {
            "There's no builder's desk nearby to build {0}.",
            "Рядом нет стола строителя, чтобы построить {0}.",
            "In der Nähe gibt es keinen Bautisch für {0}.",
            "Aucun établi de construction à proximité pour bâtir {0}.",
            "No hay ninguna mesa de obras cerca para construir {0}.",
            "Não há mesa de obras por perto para construir {0}.",
            "W pobliżu nie ma stołu budowniczego, by zbudować {0}.",
            "Yakında {0} inşa edecek bir yapı masası yok.",
            "近くに{0}を建てる建築台がない。",
            "附近没有能建造{0}的建造台。",
            "근처에 {0}을(를) 지을 건축대가 없다."
        };
        /// <summary>
        /// Shown by Begin when the combined player and desk stocks fail the recipe check.
        /// </summary>
        internal static readonly string[] NotEnoughText =
        {
            "Not enough materials for {0}.",
            "Не хватает материалов на {0}.",
            "Nicht genug Material für {0}.",
            "Pas assez de matériaux pour {0}.",
            "No hay materiales suficientes para {0}.",
            "Materiais insuficientes para {0}.",
            "Za mało materiałów na {0}.",
            "{0} için yeterli malzeme yok.",
            "{0}の材料が足りない。",
            "建造{0}的材料不够。",
            "{0}에 필요한 재료가 부족하다."
        };
        /// <summary>
        /// Shown by Tick when neither the centred spot nor the station's own spot yields a
        /// successful build action.
        /// </summary>
        internal static readonly string[] NoRoomText =
        {
            "{0} doesn't fit right here - place it yourself.",
            "{0} не встаёт ровно на это место - поставьте сами.",
            "{0} passt hier nicht genau hin - setz es selbst.",
            "{0} ne tient pas pile ici - placez-le vous-même.",
            "{0} no cabe justo aquí: colócalo tú.",
            "{0} não cabe bem aqui - coloque você mesmo.",
            "{0} nie mieści się dokładnie tutaj - postaw sam.",
            "{0} tam buraya sığmıyor - kendiniz yerleştirin.",
            "{0}はここにぴったり収まらない。自分で置こう。",
            "{0}放不进这里——请自己摆放。",
            "{0}이(가) 여기 딱 맞지 않는다. 직접 놓자."
        };
    }
}
