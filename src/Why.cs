/*
 * Explains remove clicks that the game refused, using the cursor position that Hover stores.
 * AfterClick tries three things in turn: picking up a grave when the move key is held or moving is
 * armed, letting Decor handle the click, and finally showing a localized hint from Explain.
 * Explain finds objects under the cursor, first through colliders and then through zone data, and
 * Reason checks each one against the game's own removability test, lock flags and build-area
 * occupancy. When a graveyard layout holds only empty grave places, Reason records it in
 * _clearable and _clearWith. A click with the move key held then makes ClearLayout remove those
 * places and the layout through the game's own remove call, with Bypass set. Hints are shown at
 * most once per second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2MoveBuilding
{
    // RemovePointer refuses some removals without saying why. After a failed
    // click, ask the game what is under the cursor and tell the player.
    internal static class Why
    {
        /// <summary>
        /// The last cursor position passed to Hover; it is only meaningful once _haveCenter is
        /// true.
        /// </summary>
        static Vector3 _center;
        static bool _haveCenter;
        /// <summary>
        /// Makes sure the "no cursor position" message is logged only once per session.
        /// </summary>
        static bool _warned;

        const string EmptyPlace = "grave_empty_place"; // a slot marker, not a grave

        // A layout under the cursor that holds nothing but empty grave places,
        // and those places.
        static Wgo _clearable;
        /// <summary>
        /// The occupants that go with _clearable. Explain resets both at every call, so a layout
        /// found on an earlier click is never cleared by a later one.
        /// </summary>
        static List<WgoData> _clearWith;

        // Set while ClearLayout removes the empty places and their layout.
        internal static bool Bypass;

        /// <summary>
        /// Reflected private methods, looked up on first use and cached for later calls.
        /// </summary>
        static MethodInfo _areaRect;
        static MethodInfo _undestroyable;

        /// <summary>
        /// Must run before AfterClick can explain anything; until the first call, AfterClick only
        /// logs once and returns.
        /// </summary>
        public static void Hover(Vector3 center)
        {
            _center = center;
            _haveCenter = true;
            Decor.Hovered();
        }

        internal static Vector3 Center { get { return _center; } }
        internal static bool HaveCenter { get { return _haveCenter; } }

        public static void AfterClick(bool result)
        {
            // A true result means the game removed something. While a move, a Decor action or an
            // armed blueprint copy is in progress, the click belongs to that feature.
            if (result || Move.Active || Decor.Busy || BpCopy.Armed) return;
            // With the move key held or moving armed, a grave under the cursor is picked up
            // instead of explained. If there is no grave, the code falls through to the checks
            // below.
            if ((Move.Armed || Input.GetKey(Plugin.MoveModifier.Value.MainKey)) && PickGraveUnderCursor()) return;
            if (!_haveCenter)
            {
                if (!_warned) { _warned = true; Plugin.Log.LogInfo("Remove: no cursor position yet - no hint"); }
                return;
            }

            try
            {
                // Decor gets the click next and returns true when it handled it. Its errors are
                // logged, and the explanation still runs.
                if (Decor.Click(_center, Move.Armed || Input.GetKey(Plugin.MoveModifier.Value.MainKey)))
                    return;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Decor: " + e.Message); }

            // Throttle. _lastAt is only set when a hint was found, so any click within one second
            // after a hint is ignored.
            if (Time.unscaledTime - _lastAt < 1f) return;
            try
            {
                // Reads the private static selection of RemovePointer through Harmony. A non-null
                // value means the game did pick something, so this code does not explain the
                // failure.
                var sel = Traverse.Create(typeof(RemovePointer)).Field("currentRemovingSelection").GetValue();
                if (sel != null)
                {
                    var w = sel as Wgo;
                    string what = w != null ? w.Data.id : sel.GetType().Name;
                    Plugin.Log.LogInfo("Remove: the click hit " + what + " - the game handles it");
                    return;
                }
                string text = Explain();
                if (text == null) return;
                // The timestamp is set before the clearing branch, so a clear also starts the
                // one-second throttle.
                _lastAt = Time.unscaledTime;
                // Clears only if this very Explain call found a clearable layout and the move key
                // is held or moving is armed; otherwise the hint is shown.
                if (_clearable != null
                    && (Move.Armed || Input.GetKey(Plugin.MoveModifier.Value.MainKey)))
                {
                    ClearLayout(_clearable, _clearWith);
                    return;
                }
                if (_clearable != null)
                    text += " " + string.Format(Ui.PickText(ClearableText, "RemoveClearable"), KeyName());
                Ui.Say(text);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Remove: could not tell why: " + e.Message); }
        }

        // Returns the hint text, or null when there is nothing to explain.
        static string Explain()
        {
            // Reset first, so that a layout recorded on an earlier click cannot be cleared by this
            // one.
            _clearable = null;
            _clearWith = null;
            // Several colliders can belong to one Wgo, so views lets Reason run only once per
            // object.
            var views = new HashSet<Wgo>();
            var seen = new List<string>();

            // A narrow probe: a tenth of the build cast box in width and depth and its full
            // height, centered on the cursor.
            Vector3 h = Vector3.Scale(BuildConsts.CASTING_BOX_HALF_EXTENTS, new Vector3(0.1f, 1f, 0.1f));
            int n = Physics.OverlapBoxNonAlloc(_center, h, Hits, Quaternion.identity, 655616);
            for (int t = 0; t < n && t < Hits.Length; t++)
            {
                Collider c = Hits[t];
                if (c == null) continue;
                Wgo w = c.GetComponentInParent<Wgo>();
                if (w == null || w.Data == null || !views.Add(w)) continue;
                seen.Add(w.Data.id);
                string reason = Reason(w);
                // The first object with a reason decides; the remaining hits are not examined.
                if (reason != null) return reason;
            }

            var z = CurrentZone();
            if (z != null)
            {
                // A 0.2 by 0.2 square around the cursor, with world z as the rect's y. For
                // example, a cursor at (10, 4) covers x 9.9 to 10.1 and z 3.9 to 4.1.
                var fromData = new HashSet<WgoData>(z.GetWgoDataByRect(new Rect(_center.x - 0.1f, _center.z - 0.1f, 0.2f, 0.2f)).Where(d => d != null));
                // Data already examined through colliders is dropped. The scene-wide
                // FindObjectsOfType scan then runs only for data that had no collider hit.
                foreach (var w in views) fromData.Remove(w.Data);
                if (fromData.Count > 0)
                    foreach (var w in UnityEngine.Object.FindObjectsOfType<Wgo>())
                    {
                        if (w == null || w.Data == null || !fromData.Contains(w.Data)) continue;
                        // The asterisk marks, in the log, the ids found through zone data rather
                        // than through colliders.
                        seen.Add(w.Data.id + "*");
                        string reason = Reason(w);
                        if (reason != null) return reason;
                    }
            }

            Plugin.Log.LogInfo("Remove: nothing to explain under the cursor at (" + _center.x.ToString("0.0") + ", " + _center.z.ToString("0.0") + "); looked at: " + (seen.Count > 0 ? string.Join(", ", seen.ToArray()) : "nothing"));
            return null;
        }

        // The chain of names above a transform, at most eight deep.
        static string PathOf(Transform t)
        {
            var parts = new List<string>();
            // Inserting at the front puts the root first. Only the object and up to seven
            // ancestors are kept, so a deeper path is cut off at its top.
            for (int i = 0; t != null && i < 8; i++, t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts.ToArray());
        }

        // The MonoBehaviour types on the object and its ancestors.
        static string Kinds(Component c)
        {
            var kinds = new List<string>();
            for (Transform t = c.transform; t != null; t = t.parent)
                foreach (var b in t.GetComponents<MonoBehaviour>())
                {
                    if (b == null) continue;
                    string k = b.GetType().Name;
                    if (!kinds.Contains(k)) kinds.Add(k);
                }
            // Distinct type names in order from the object upward, limited to the first ten.
            return string.Join(",", kinds.Take(10).ToArray());
        }

        /// <summary>
        /// Writes a diagnostic dump to the log. It lists up to 12 colliders, including triggers on
        /// every layer, in a 1.2 by 40 by 1.2 box. It also lists up to 15 enabled renderers near
        /// the point and up to 10 transforms whose name contains "scarecrow".
        /// </summary>
        static void DecorProbe(Vector3 p)
        {
            var sb = new System.Text.StringBuilder("Decor probe at (" + p.x.ToString("0.0") + ", " + p.z.ToString("0.0") + "):");
            foreach (var c in Physics.OverlapBox(p, new Vector3(0.6f, 20f, 0.6f), Quaternion.identity, -1, QueryTriggerInteraction.Collide).Take(12))
                sb.Append("\n  collider " + PathOf(c.transform) + " layer " + LayerMask.LayerToName(c.gameObject.layer) + " [" + Kinds(c) + "]");
            int n = 0;
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled) continue;
                var b = r.bounds;
                // A renderer is kept when the point lies within its bounds widened by 0.3 on x and
                // z.
                if (p.x < b.min.x - 0.3f || p.x > b.max.x + 0.3f || p.z < b.min.z - 0.3f || p.z > b.max.z + 0.3f) continue;
                // Renderers wider or deeper than 6 units are skipped, since they would cover the
                // point without telling anything.
                if (b.size.x > 6f || b.size.z > 6f) continue;
                sb.Append("\n  renderer " + PathOf(r.transform) + " " + r.GetType().Name + " [" + Kinds(r) + "]");
                if (++n >= 15) break;
            }
            int k = 0;
            foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (t == null || t.name.IndexOf("scarecrow", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Resources.FindObjectsOfTypeAll also returns objects that are not in a loaded
                // scene; the scene check keeps only the ones that are.
                if (!t.gameObject.scene.IsValid()) continue;
                sb.Append("\n  scarecrow " + PathOf(t) + " at (" + t.position.x.ToString("0.0") + ", " + t.position.z.ToString("0.0") + ") active " + t.gameObject.activeInHierarchy + " scene " + t.gameObject.scene.name + " [" + Kinds(t) + "]");
                if (++k >= 10) break;
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        // Picks up the grave under the cursor, if there is one.
        static bool PickGraveUnderCursor()
        {
            if (!_haveCenter) return false;
            try
            {
                Vector3 h = Vector3.Scale(BuildConsts.CASTING_BOX_HALF_EXTENTS, new Vector3(0.1f, 1f, 0.1f));
                // Uses the same narrow probe and the same shared Hits buffer as Explain.
                int n = Physics.OverlapBoxNonAlloc(_center, h, Hits, Quaternion.identity, 655616);
                for (int t = 0; t < n && t < Hits.Length; t++)
                {
                    Collider c = Hits[t];
                    if (c == null) continue;
                    Wgo w = c.GetComponentInParent<Wgo>();
                    if (w == null || !Move.IsGrave(w.Data)) continue;
                    // Only the first grave found is tried. If TryPickUp fails, the result is
                    // false, and AfterClick goes on to its other checks.
                    return Move.TryPickUp(w);
                }

                var z = CurrentZone();
                if (z == null) return false;
                // Zone-data fallback for graves without a collider under the cursor; it uses the
                // same 0.2-unit square as Explain.
                var hits = new HashSet<WgoData>(z.GetWgoDataByRect(new Rect(_center.x - 0.1f, _center.z - 0.1f, 0.2f, 0.2f)).Where(Move.IsGrave));
                if (hits.Count == 0) return false;
                foreach (var w in UnityEngine.Object.FindObjectsOfType<Wgo>())
                    if (w != null && w.Data != null && hits.Contains(w.Data))
                        return Move.TryPickUp(w);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Move: could not pick up a grave: " + e.Message); }
            return false;
        }

        /// <summary>
        /// The zone of the current build manager, or null when there is none or the lookup throws.
        /// </summary>
        static WorldZoneData CurrentZone()
        {
            try
            {
                var bm = LazySingleton<BuildManager>.Instance;
                return bm != null && bm.WorldZone != null ? bm.WorldZone.Data : null;
            }
            catch { return null; }
        }

        static string Reason(Wgo w)
        {
            var data = w.Data;
            string id = data.id;
            var gb = GameBalance.Me;
            BuildingDef build = null, rdef = null;
            if (gb.buildableWgos != null) gb.buildableWgos.TryGetValue(id, out build);
            if (gb.removableWgos != null) gb.removableWgos.TryGetValue(id, out rdef);

            // An id that is in neither the build table nor the remove table gets no hint.
            if (rdef == null && build == null) return null;

            // Ask the game itself first. If it will remove this one, there is
            // nothing to explain.
            if (w.IsBuildRemovable()) return null;
            // Conveyor builds marked as not removable are refused without a hint.
            if (data.GetGameResInt("conveyor_build_is_not_removable") > 0) return null;
            if (data.GetGameResInt("lock_building_removal") > 0)
            {
                // A locked layout falls through to the area check only when the UnlockLayouts
                // setting is on. Any other locked object gets the "protected" text, and a layout
                // gets the variant that mentions the setting.
                if (!IsLayout(id) || !Plugin.UnlockLayouts.Value)
                {
                    Plugin.Log.LogInfo("Remove: " + id + " is protected by the game (lock_building_removal)");
                    return IsLayout(id) ? Ui.PickText(LockedLayoutText, "RemoveLockedLayout") : Ui.PickText(LockedText, "RemoveLocked");
                }
            }

            // A building with its own build area can't go while something
            // still occupies that area.
            if (rdef != null && build != null && rdef.chooseCustomBuildAreaType == BuildingDef.BuildAreaChoosingType.PlaceFromAnotherPlace
                && !string.IsNullOrEmpty(build.customBuildAreaId))
            {
                var occupants = Occupants(w, build);
                var ids = occupants.Select(o => o.id).ToList();
                if (ids.Count > 0)
                {
                    // A layout that holds nothing but empty grave places can be
                    // cleared together with them.
                    if (IsLayout(id) && occupants.All(o => o.id == EmptyPlace))
                    {
                        _clearable = w;
                        _clearWith = occupants;
                    }
                    Plugin.Log.LogInfo("Remove: " + id + " still holds " + string.Join(", ", ids.ToArray()));
                    // Names are localized and made distinct before three are kept. For example,
                    // occupant names A, B, B, C, D give "A, B, C" followed by the "and 1 more"
                    // text.
                    var names = ids.Select(Name).Distinct().ToList();
                    string list = string.Join(", ", names.Take(3).ToArray());
                    if (names.Count > 3) list += " " + string.Format(Ui.PickText(MoreText, "RemoveMore"), names.Count - 3);
                    return string.Format(Ui.PickText(BusyText, "RemoveBusy"), list);
                }
            }

            // No known cause matched, so the reason is logged but no hint is shown.
            Plugin.Log.LogInfo("Remove: the game refuses to remove " + id + " right now, reason unknown");
            return null;
        }

        static bool IsLayout(string id) { return id != null && id.StartsWith("graveyard_module_"); }

        /// <summary>
        /// True only for a locked layout without the conveyor flag that has a remove definition
        /// and, when it has a custom build area, no occupants in it. Any exception gives false.
        /// </summary>
        public static bool RemovableIfUnlocked(Wgo w)
        {
            try
            {
                var d = w != null ? w.Data : null;
                if (d == null || !IsLayout(d.id)) return false;
                if (d.GetGameResInt("lock_building_removal") <= 0) return false;
                if (d.GetGameResInt("conveyor_build_is_not_removable") > 0) return false;
                var gb = GameBalance.Me;
                BuildingDef build = null, rdef = null;
                if (gb.buildableWgos != null) gb.buildableWgos.TryGetValue(d.id, out build);
                if (gb.removableWgos != null) gb.removableWgos.TryGetValue(d.id, out rdef);
                if (rdef == null) return false;
                if (build != null && rdef.chooseCustomBuildAreaType == BuildingDef.BuildAreaChoosingType.PlaceFromAnotherPlace
                    && !string.IsNullOrEmpty(build.customBuildAreaId) && Occupants(w, build).Count > 0) return false;
                return true;
            }
            catch { return false; }
        }

        // What occupies the building's own build area, by the game's own test.
        static List<WgoData> Occupants(Wgo w, BuildingDef build)
        {
            var r = new List<WgoData>();
            object[] args = { default(Rect) };
            // TryGetCustomBuildAreaRect is private and has an out parameter; after Invoke,
            // reflection writes the rect back into args[0].
            var m = _areaRect ?? (_areaRect = AccessTools.Method(typeof(Wgo), "TryGetCustomBuildAreaRect"));
            // The list is empty when the method is missing or reports no custom area.
            if (m == null || !(bool)m.Invoke(w, args)) return r;

            Rect area = (Rect)args[0];
            var z = w.Data.WorldZoneData;
            // Data without its own zone falls back to the current build manager's zone.
            if (z == null)
            {
                var bm = LazySingleton<BuildManager>.Instance;
                if (bm != null && bm.WorldZone != null) z = bm.WorldZone.Data;
            }
            if (z == null) return r;
            foreach (var d in z.GetWgoDataByRect(area))
                if (d != null && Wgo.IsOccupyingWgoOnBuildArea(d, w.Data.UniqueId, build, true))
                    r.Add(d);
            return r;
        }

        static string KeyName()
        {
            // Left and right modifiers share one label; any other key uses its enum name, so
            // KeyCode.F gives "F".
            KeyCode key = Plugin.MoveModifier.Value.MainKey;
            switch (key)
            {
                case KeyCode.RightControl:
                case KeyCode.LeftControl:
                    return "Ctrl";
                case KeyCode.RightShift:
                case KeyCode.LeftShift:
                    return "Shift";
                case KeyCode.RightAlt:
                case KeyCode.LeftAlt:
                    return "Alt";
                default:
                    return key.ToString();
            }
        }

        // Removes the empty grave places first, then the layout, all the way
        // the game does it; stops at the first one the game won't take.
        static void ClearLayout(Wgo layout, List<WgoData> places)
        {
            try
            {
                var gb = GameBalance.Me;
                BuildingDef rdef = null;
                // Without a remove definition for the layout, nothing is touched.
                if (layout == null || layout.Data == null || gb.removableWgos == null
                    || !gb.removableWgos.TryGetValue(layout.Data.id, out rdef) || rdef == null)
                {
                    Plugin.Log.LogWarning("Remove: the layout has no remove definition - nothing removed");
                    return;
                }

                var wanted = new HashSet<WgoData>(places);
                var found = new List<Wgo>();
                foreach (var w in UnityEngine.Object.FindObjectsOfType<Wgo>())
                    if (w != null && w.Data != null && wanted.Contains(w.Data))
                        found.Add(w);
                // Every recorded place must have a live Wgo in the scene, or nothing is removed.
                if (found.Count != wanted.Count)
                {
                    Plugin.Log.LogWarning("Remove: found " + found.Count + " of " + wanted.Count + " grave places in the scene - nothing removed");
                    return;
                }
                // All places are checked before anything is removed, so a place the game refuses
                // stops the whole clear with nothing removed.
                foreach (var w in found)
                    if (!w.IsBuildRemovable() || !gb.removableWgos.ContainsKey(w.Data.id))
                    {
                        Plugin.Log.LogWarning("Remove: the game won't remove a grave place (" + w.Data.id + ") - nothing removed");
                        return;
                    }

                string id = layout.Data.id;
                int removed = 0;
                // Bypass is set around the removals and reset in finally, so it is never left set
                // after a return or an exception.
                Bypass = true;
                try
                {
                    foreach (var w in found)
                        if (RemoveTheGameWay(w, gb.removableWgos[w.Data.id])) removed++;
                    // Places already removed stay removed; the layout is kept if any place did not
                    // go.
                    if (removed != found.Count)
                    {
                        Plugin.Log.LogWarning("Remove: only " + removed + " of " + found.Count + " grave places went - the layout stays");
                        return;
                    }
                    // The layout is removed only after the game itself agrees that it is now
                    // removable.
                    if (!layout.IsBuildRemovable())
                    {
                        Plugin.Log.LogWarning("Remove: the grave places are gone but the game still keeps " + id + " - it stays");
                        return;
                    }
                    if (!RemoveTheGameWay(layout, rdef))
                    {
                        Plugin.Log.LogWarning("Remove: the game did not remove " + id);
                        return;
                    }
                }
                finally { Bypass = false; }
                Plugin.Log.LogInfo("Remove: removed " + id + " with " + removed + " empty grave place(s)");
                // The pointer is refreshed only after a full success.
                RefreshPointer();
            }
            catch (Exception e)
            {
                Bypass = false;
                Plugin.Log.LogWarning("Remove: clearing the layout failed: " + e);
            }
        }

        static bool RemoveTheGameWay(Wgo w, BuildingDef rdef)
        {
            var data = w.Data;
            // Uses the game's own DoBuildRemove. Then every after-building expression of the
            // definition is evaluated against the removed data.
            if (!w.DoBuildRemove()) return false;
            if (rdef != null && rdef.expressionAfterBuilding != null)
                foreach (var x in rdef.expressionAfterBuilding)
                {
                    if (x == null) continue;
                    // A failing expression is logged and the others still run. The result stays
                    // true once DoBuildRemove succeeded.
                    try { x.EvaluateBool(data); }
                    catch (Exception e) { Plugin.Log.LogWarning("Remove: an after-effect of " + data.id + " failed: " + e.Message); }
                }
            return true;
        }

        static void RefreshPointer()
        {
            try
            {
                if (LazySingleton<BuildManager>.Instance == null) return;
                var pointer = UnityEngine.Object.FindObjectOfType<RemovePointer>();
                if (pointer == null) return;
                // Calls the private UpdateUnDestroyableRemovables method of the scene's
                // RemovePointer after a layout was cleared. A failure is only logged.
                var m = _undestroyable ?? (_undestroyable = AccessTools.Method(typeof(RemovePointer), "UpdateUnDestroyableRemovables"));
                if (m != null) m.Invoke(pointer, null);
            }
            catch (Exception e) { Plugin.Log.LogInfo("Remove: could not refresh the remove pointer: " + e.Message); }
        }

        // The localized name of a wgo id, or the id itself.
        static string Name(string wgoId)
        {
            string name = null;
            try
            {
                if (LLBase.HasL(wgoId)) name = LLBase.L(wgoId);
                // A direct translation is rejected when it is empty, equals the id, or starts with
                // "[". The first building definition for this wgo id that has a usable translation
                // is tried next.
                if (string.IsNullOrEmpty(name) || name == wgoId || name.StartsWith("["))
                {
                    name = null;
                    foreach (var def in GameBalance.Me.buildingDefs)
                    {
                        if (def == null || def.wgoId != wgoId || !LLBase.HasL(def.id)) continue;
                        string s = LLBase.L(def.id);
                        if (!string.IsNullOrEmpty(s) && s != def.id && !s.StartsWith("["))
                        {
                            name = s;
                            break;
                        }
                    }
                }
            }
            catch { name = null; }
            // Falls back to the raw id when no translation is usable or the lookup throws.
            return name ?? wgoId;
        }

        /// <summary>
        /// Starts at -10 so the first hint is not throttled: at game time 0.5, 0.5 minus -10 gives
        /// 10.5, which is over one second.
        /// </summary>
        static float _lastAt = -10f;
        /// <summary>
        /// The buffer shared by Explain and PickGraveUnderCursor; hits beyond 24 are dropped.
        /// </summary>
        static readonly Collider[] Hits = new Collider[24];

        /// <summary>
        /// Each text array holds eleven entries, in the same language order, which Ui.PickText
        /// chooses from together with a key.
        /// </summary>
        static readonly string[] LockedText =
        {
            "The game protects this one - it can't be removed.",                                          "Это защищено игрой - убрать нельзя.",
            "Das Spiel schützt das hier - es lässt sich nicht entfernen.",                                   "Le jeu protège ceci - impossible de le retirer.",
            "El juego protege esto: no se puede quitar.",                                               "O jogo protege isto - não dá para remover.",
            "Gra to chroni - nie da się tego usunąć.",                                                    "Oyun bunu koruyor - kaldırılamaz.",
            "これはゲームに保護されている。撤去できない。",                                                   "这个受游戏保护，无法拆除。",
            "게임이 보호하는 것이라 철거할 수 없다.",
        };

        static readonly string[] LockedLayoutText =
        {
            "The game protects this layout. Move Buildings can unlock it in its settings.",                        "Эта разметка защищена игрой. Move Buildings может снять защиту в своих настройках.",
            "Das Spiel schützt dieses Layout. Move Buildings kann es in seinen Einstellungen freigeben.",           "Le jeu protège ce plan. Move Buildings peut le débloquer dans ses paramètres.",
            "El juego protege este diseño. Move Buildings puede desbloquearlo en sus ajustes.",       "O jogo protege este layout. O Move Buildings pode desbloqueá-lo nas configurações.",
            "Gra chroni ten układ. Move Buildings może go odblokować w swoich ustawieniach.",             "Oyun bu düzeni koruyor. Move Buildings ayarlarından kilidini açabilir.",
            "この区画はゲームに保護されている。Move Buildingsの設定で解除できる。",                              "这个布局受游戏保护。可以在 Move Buildings 的设置里解锁。",
            "이 구획은 게임이 보호하고 있다. Move Buildings 설정에서 잠금을 풀 수 있다.",
        };

        /// <summary>
        /// {0} is the comma-separated list of up to three occupant names.
        /// </summary>
        static readonly string[] BusyText =
        {
            "Clear this area first: {0}.",
            "Сначала освободите участок: {0}.",
            "Erst den Bereich räumen: {0}.",
            "Libérez d'abord cette zone : {0}.",
            "Primero despeja esta zona: {0}.",
            "Primeiro esvazie esta área: {0}.",
            "Najpierw opróżnij ten obszar: {0}.",
            "Önce bu alanı boşaltın: {0}.",
            "先にこの区画を空けること：{0}。",
            "先清空这块区域：{0}。",
            "먼저 이 구역을 비워야 한다: {0}.",
        };

        /// <summary>
        /// {0} is the number of distinct names beyond the first three.
        /// </summary>
        static readonly string[] MoreText =
        {
            "and {0} more",
            "и ещё {0}",
            "und {0} weitere",
            "et {0} de plus",
            "y {0} más",
            "e mais {0}",
            "i jeszcze {0}",
            "ve {0} tane daha",
            "ほか{0}件",
            "还有{0}个",
            "외 {0}개",
        };

        /// <summary>
        /// {0} is the label of the move key from KeyName.
        /// </summary>
        static readonly string[] ClearableText =
        {
            "Only empty grave places stand here. Hold {0} and click to remove them with the layout.",
            "Здесь только пустые места под могилы. Зажмите {0} и кликните, чтобы убрать их вместе с разметкой.",
            "Hier stehen nur leere Grabplätze. Halte {0} und klicke, um sie mit dem Layout zu entfernen.",
            "Il n'y a que des emplacements de tombe vides. Maintenez {0} et cliquez pour les retirer avec le plan.",
            "Aquí solo hay sitios de tumba vacíos. Mantén {0} y haz clic para quitarlos junto con el diseño.",
            "Aqui só há espaços de túmulo vazios. Segure {0} e clique para removê-los junto com o layout.",
            "Stoją tu tylko puste miejsca na groby. Przytrzymaj {0} i kliknij, by usunąć je razem z układem.",
            "Burada yalnızca boş mezar yerleri var. {0} tuşunu basılı tutup tıklayın, düzenle birlikte kaldırılsın.",
            "ここにあるのは空の墓の場所だけ。{0}を押しながらクリックすると区画ごと撤去する。",
            "这里只有空的坟墓位。按住 {0} 点击，可连同布局一起拆除。",
            "여기에는 빈 묘지 자리만 있다. {0}을(를) 누른 채 클릭하면 구획과 함께 철거한다.",
        };
    }
}
