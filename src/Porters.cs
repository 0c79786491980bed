using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GK2MoveBuilding {
    // Moving a building moves the building, not what was already going to it. A Caretaker or Assistant
    // Porter in the middle of carrying something finishes and stops - which reads as "my porter is broken"
    // if you did not know. So each one keeps its job with the building's new place.
    // The zombie's memory of the building is found by the names of its fields; the day those are renamed,
    // this falls back to doing nothing.
    internal static class Porters {
        private static List<FieldInfo> _targets;
        private static FieldInfo _orderTarget, _orders;
        private static FieldInfo _caretakerTarget, _caretakerMove;
        private static MethodInfo _stopOrder, _toStation, _zsdGetter, _getZombie;
        private static bool _broken;
        private static float _checkAt;

        private static bool Resolve() {
            if (_broken) return false;
            if (_targets != null) return true;
            try {
                _targets = AccessTools.GetDeclaredFields(typeof(ZombieWgoData))
                    .Where(f => !f.IsStatic && f.FieldType == typeof(SGuid) && f.Name.IndexOf("Target", StringComparison.Ordinal) >= 0)
                    .ToList();
                _orderTarget    = AccessTools.Field(typeof(OrderBase), "targetWgoUniqueId");
                _orders         = AccessTools.Field(typeof(WorldZoneData), "orders");
                _caretakerTarget = AccessTools.Field(typeof(ZombieWgoData), "caretakerCurrentTargetUniqueId");
                _caretakerMove   = AccessTools.Field(typeof(ZombieWgoData), "caretakerCurrentMovementTargetUniqueId");
                _stopOrder  = AccessTools.Method(typeof(ZombieWgoData), "CaretakerTryStopOrderExecution");
                _toStation  = AccessTools.Method(typeof(ZombieWgoData), "CaretakerTryMoveToStation");
                _zsdGetter  = AccessTools.PropertyGetter(typeof(MainGame), "ZombieSystemData");
                _getZombie  = AccessTools.Method(typeof(ZombieSystemData), "GetZombie", new[] { typeof(SGuid) });
                // Only the target fields, the zombie system getter and GetZombie are required; the
                // order and caretaker members may be missing, and only the parts that use them are
                // skipped.
                if (_targets.Count == 0 || _zsdGetter == null || _getZombie == null) { _broken = true; Plugin.Log.LogWarning("Porters: the game's zombie code has changed - porters are not re-pointed after a move"); return false; }
                return true;
            } catch (Exception ex) { _broken = true; Plugin.Log.LogWarning("Porters: " + ex.Message); return false; }
        }

        // Every zombie on the scene, as the game hands it back by its id.
        private static IEnumerable<ZombieWgoData> Zombies() {
            var zsd = _zsdGetter.Invoke(null, null) as ZombieSystemData;
            if (zsd != null) {
                if (zsd.zombieOnSceneWgoIds == null) yield break;
                // The id list is copied first so the game can add or remove zombies while this
                // walks it.
                foreach (var id in zsd.zombieOnSceneWgoIds.ToList()) {
                    ZombieWgoData z = null;
                    try { z = _getZombie.Invoke(zsd, new object[] { id }) as ZombieWgoData; } catch { }
                    if (z != null) yield return z;
                }
            }
        }

        /// <summary>
        /// False on a null, empty or mismatched id, and on any exception while comparing, so an
        /// empty target never matches an empty building id.
        /// </summary>
        private static bool Same(object guid, SGuid id) {
            var s = guid as SGuid;
            if (s == null || id == null) return false;
            try { return !s.IsEmpty && !id.IsEmpty && s.Guid == id.Guid; } catch { return false; }
        }

        // Point every porter and every order at the building's new place
        public static void Retarget(SGuid from, WorldZoneData oldZone, WgoData to) {
            if (from == null || to == null || !Resolve()) return;
            int zombies = 0, orders = 0;
            try {
                foreach (var zombie in Zombies()) {
                    foreach (var field in _targets) {
                        if (!Same(field.GetValue(zombie), from)) continue;
                        // A fresh SGuid is written into each matching field, so no zombie shares
                        // the building's own id object.
                        field.SetValue(zombie, new SGuid(to.UniqueId.Guid));
                        zombies++;
                    }
                }
                if (_orderTarget != null && _orders != null) {
                    // Orders are searched in the old zone and the new one; Distinct keeps a move
                    // within one zone from counting each order twice.
                    foreach (var zone in new[] { oldZone, to.WorldZoneData }.Where(x => x != null).Distinct()) {
                        var list = _orders.GetValue(zone) as List<OrderBase>;
                        if (list == null) continue;
                        foreach (var order in list) {
                            if (order == null || !Same(_orderTarget.GetValue(order), from)) continue;
                            _orderTarget.SetValue(order, new SGuid(to.UniqueId.Guid));
                            orders++;
                        }
                    }
                }
                if (zombies + orders > 0) Plugin.Log.LogInfo("Porters: " + zombies + " zombie target(s) and " + orders + " order(s) now point at the moved " + to.id);
            } catch (Exception ex) { Plugin.Log.LogWarning("Porters: re-pointing failed: " + ex.Message); }
        }

        // The safety net. A zombie that points at a building that is no longer found by its id - the
        // member above did not reach it, or the building went some other way - is stopped the game's own way
        // and sent back to its station. A porter with a real job is left strictly alone; so is the first
        // sighting (it is collected one pass later).
        // Every few seconds, and cheap while playing, since it only walks the porters and the amount kept below.
        public static void Tick() {
            if (Time.unscaledTime < _checkAt) return;
            _checkAt = Time.unscaledTime + 3f;
            try {
                var gm = MainGame.Instance;
                // Leaving the game forgets every suspect, so a zombie from another save is never
                // freed on its first sighting.
                if (gm == null || gm.gameState != MainGame.GameState.Game) { Suspects.Clear(); return; }
                if (_caretakerTarget == null && !Resolve()) return;
                if (_caretakerTarget == null || _stopOrder == null || _toStation == null) return;
                var world = MainGame.WorldData;
                if (world == null) return;
                var now = new HashSet<ZombieWgoData>();
                foreach (var zombie in Zombies()) {
                    var tgt = _caretakerTarget.GetValue(zombie) as SGuid;
                    if (tgt == null || tgt.IsEmpty) continue;
                    WgoData wgo = null;
                    try { wgo = world.GetWgoData(tgt); } catch { }
                    if (wgo != null) continue;
                    // A zombie seen stuck for the first time is only noted; it is freed only if it
                    // is still stuck on the next pass, about three seconds later.
                    if (!Suspects.Contains(zombie)) { now.Add(zombie); continue; }
                    try {
                        // The order is stopped before the targets are cleared, and the zombie is
                        // sent to its station only after both are empty.
                        _stopOrder.Invoke(zombie, null);
                        _caretakerTarget.SetValue(zombie, SGuid.Empty);
                        if (_caretakerMove != null) _caretakerMove.SetValue(zombie, SGuid.Empty);
                        _toStation.Invoke(zombie, null);
                        Plugin.Log.LogInfo("Porters: a porter was stuck on a building that is gone - sent back to its post");
                    } catch (Exception ex) { Plugin.Log.LogWarning("Porters: could not free a porter: " + ex.Message); }
                }
                // Suspects that were freed or whose building came back are dropped; only this
                // pass's new sightings remain.
                Suspects.Clear();
                foreach (var z in now) Suspects.Add(z);
            } catch (Exception ex) { Plugin.Log.LogWarning("Porters: check failed: " + ex.Message); _checkAt = Time.unscaledTime + 30f; }
        }

        private static readonly HashSet<ZombieWgoData> Suspects = new HashSet<ZombieWgoData>();
    }
}
