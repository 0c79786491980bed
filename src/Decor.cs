/*
 * Lets the player hide or move a garden's scarecrow node and re-imposes that choice whenever the
 * garden is loaded. Click locates the node under or near a point, then either hides it at once or
 * starts carrying it. Tick makes a carried node follow the cursor centre and runs Apply every
 * quarter second, which pushes every kept entry of the current slot onto loaded gardens. Entries
 * live in a list loaded lazily from a tab-separated file and rewritten whole by Save after each
 * change. Every position or visibility change is followed by Physics.SyncTransforms and a
 * pathfinding update around the old and new spots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace GK2MoveBuilding
{
    // Remove/Move of a garden's scarecrow. Remove deactivates the scarecrow node, Move carries it
    // with the cursor until the next click puts it down. Each choice is kept per save slot and
    // garden in a file and applied again while the garden is loaded.
    internal static class Decor
    {
        /// <summary>
        /// Matched exactly, or with a numbered suffix such as " (1)", by IsPart.
        /// </summary>
        private const string PartName = "scarecrow_on_stick";

        /// <summary>
        /// Lives in the BepInEx config folder, so entries survive game restarts and are shared by
        /// all save slots, told apart by Entry.Slot.
        /// </summary>
        private static string FilePath { get { return Path.Combine(Paths.ConfigPath, "gk2.movebuilding.decor.txt"); } }
        /// <summary>
        /// One kept choice per slot and garden. Pos is the node's world position when moved. Orig
        /// is its local position at the first pick-up, which Show returns it to. Restore marks a
        /// pending bring-back. Wrapper marks entries that refer to the whole node rather than the
        /// inner scarecrow, which Migrate converts.
        /// </summary>
        private class Entry { public string Slot; public string Field; public bool Hidden; public bool Restore; public Vector3 Pos; public bool HasOrig; public Vector3 Orig; public bool Wrapper; }
        /// <summary>
        /// Null until the first Load; after that it is never reloaded from disk.
        /// </summary>
        private static List<Entry> _entries;

        // Carrying: the scarecrow, its garden and where it stood at pick-up.
        private static Transform _carrying;
        /// <summary>
        /// The garden the carried node belongs to, used by Remember when it is put down.
        /// </summary>
        private static Wgo _carryField;
        /// <summary>
        /// World and local position at pick-up, plus the horizontal offset from the node to its
        /// model, so the model rather than the node lands under the cursor.
        /// </summary>
        private static Vector3 _carryFrom, _carryFromLocal, _carryOffset;
        /// <summary>
        /// Unscaled time before which Tick skips Apply.
        /// </summary>
        private static float _nextApply;

        /// <summary>
        /// Each line is Slot, Field, then "hidden", "restore" or "x;y;z", optionally followed by
        /// the original local position and a "w" wrapper flag.
        /// </summary>
        private static void Load()
        {
            // Runs once. Even a failed read leaves a non-null list, so later calls do nothing.
            if (_entries != null) return;
            _entries = new List<Entry>();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var f = line.Split('\t');
                    // Lines with fewer than three fields are skipped.
                    if (f.Length < 3) continue;
                    var e = new Entry { Slot = f[0], Field = f[1] };
                    if (f.Length >= 4)
                    {
                        // Save writes an empty fourth field when there is no original. Splitting
                        // "" gives one part, not three, so HasOrig stays false for such entries.
                        var o = f[3].Split(';');
                        if (o.Length == 3) { e.HasOrig = true; e.Orig = new Vector3(F(o[0]), F(o[1]), F(o[2])); }
                    }
                    e.Wrapper = f.Length >= 5 && f[4] == "w";
                    if (f[2] == "hidden") e.Hidden = true;
                    else if (f[2] == "restore") e.Restore = true;
                    else
                    {
                        var p = f[2].Split(';');
                        // A position without exactly three parts drops the line. A number
                        // float.Parse rejects throws, ends the loop at that line and is logged by
                        // the catch.
                        if (p.Length != 3) continue;
                        e.Pos = new Vector3(F(p[0]), F(p[1]), F(p[2]));
                    }
                    _entries.Add(e);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Decor: could not read " + FilePath + ": " + ex.Message); }
        }
        /// <summary>
        /// Invariant culture keeps the decimal point a dot regardless of the system locale,
        /// matching S.
        /// </summary>
        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rounds to at most three decimals, so 12.34567 is stored as "12.346". The error per axis
        /// is at most 0.0005, which is inside Apply's 0.01 distance tolerance, so a reloaded
        /// position does not trigger a move.
        /// </summary>
        private static string S(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }
        private static void Save()
        {
            try
            {
                // Restore takes precedence over Hidden, which takes precedence over the position,
                // the same order Load reads them back.
                File.WriteAllLines(FilePath, _entries.Select(e => e.Slot + "\t" + e.Field + "\t" +
                    (e.Restore ? "restore" : e.Hidden ? "hidden" : S(e.Pos.x) + ";" + S(e.Pos.y) + ";" + S(e.Pos.z)) +
                    (e.HasOrig ? "\t" + S(e.Orig.x) + ";" + S(e.Orig.y) + ";" + S(e.Orig.z) : "\t") + (e.Wrapper ? "\tw" : "")).ToArray());
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Decor: could not write " + FilePath + ": " + ex.Message); }
        }

        private static string Slot()
        {
            try
            {
                var f = MainGame.Instance != null ? MainGame.Instance.SaveSlotData : null;
                var n = f != null ? f.slotName : null;
                // Strips a trailing "_backup_" plus digits, so "slot1_backup_3" becomes "slot1"
                // and a backup shares its entries with the main slot. A missing or empty name
                // gives null, and nothing is kept.
                return string.IsNullOrEmpty(n) ? null : Regex.Replace(n, @"_backup_\d+$", "");
            }
            catch { return null; }
        }
        private static string FieldId(Wgo w)
        {
            // The GUID string stored here is what Apply, Show and ShowQuiet parse back with new
            // Guid to find the garden view.
            try { return w != null && w.Data != null ? w.Data.UniqueId.Guid.ToString() : null; }
            catch { return null; }
        }
        private static string Describe(Wgo w)
        {
            if (w == null || w.Data == null) return "?";
            return w.Data.id + " " + FieldId(w);
        }

        private static float _lastHover = -10f;

        /// <summary>
        /// Only records the time of the latest call.
        /// </summary>
        public static void Hovered() { _lastHover = Time.unscaledTime; }

        public static bool Carrying { get { return _carrying != null; } }

        private static float _lastAction = -10f;
        /// <summary>
        /// True while carrying and for 0.5 s after a put-down, pick-up or removal.
        /// </summary>
        public static bool Busy { get { return _carrying != null || Time.unscaledTime - _lastAction < 0.5f; } }

        // Puts a carried scarecrow back where it was picked up, without keeping anything.
        public static void PointerOff()
        {
            if (_carrying == null) return;
            // SyncTransforms makes colliders match the restored position before the nav graph is
            // rescanned there.
            try { _carrying.position = _carryFrom; UnityEngine.Physics.SyncTransforms(); NavUpdate(_carryFrom); }
            catch { }
            Plugin.Log.LogInfo("Decor: move cancelled, the scarecrow is back");
            _carrying = null; _carryField = null;
        }

        public static bool Click(Vector3 at, bool moveMode)
        {
            // Debounces clicks for 0.5 s so one click cannot both pick up and put down. It reports
            // true while carrying so the click is still treated as handled.
            if (Time.unscaledTime - _lastAction < 0.5f) return _carrying != null;
            if (_carrying != null)
            {
                // Subtracting the model offset puts the visible model, not the node origin, at the
                // click point.
                var to = at - _carryOffset;
                _carrying.position = to;
                // Passes the local position from pick-up, which becomes the entry's Orig unless an
                // earlier wrapper entry already holds one.
                Remember(_carryField, false, to, _carryFromLocal);
                try { UnityEngine.Physics.SyncTransforms(); } catch { }
                // Updates both spots so the area left behind opens up and the new spot is blocked.
                NavUpdate(_carryFrom, to);
                Plugin.Log.LogInfo("Decor: scarecrow of " + Describe(_carryField) + " put at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") + ")");
                _carrying = null; _carryField = null; _lastAction = Time.unscaledTime;
                return true;
            }
            Wgo field;
            // Field receives the garden that owns the node. A null result means nothing to act on,
            // so the click is reported unhandled.
            var t = Find(at, out field);
            if (t == null) return false;
            _lastAction = Time.unscaledTime;
            // Converts any older entry for this garden before a new one replaces it, so Remember
            // can reuse its Orig as the game's spot.
            MigrateKept(field, t);
            if (moveMode)
            {
                _carrying = t; _carryField = field; _carryFrom = t.position; _carryFromLocal = t.localPosition;
                _carryOffset = ModelOffset(t);
                Plugin.Log.LogInfo("Decor: picked up the scarecrow of " + Describe(field));
                Ui.Say(Ui.PickText(CarryText, "ScarecrowCarry"));
                return true;
            }
            // Deactivating the node removes its model and colliders together. Apply keeps it
            // inactive on later loads.
            t.gameObject.SetActive(false);
            Remember(field, true, t.position, t.localPosition);
            try { UnityEngine.Physics.SyncTransforms(); } catch { }
            NavUpdate(t.position);
            Plugin.Log.LogInfo("Decor: removed the scarecrow of " + Describe(field));
            Ui.Say(Ui.PickText(RemovedText, "ScarecrowRemoved"));
            return true;
        }
        /// <summary>
        /// Eleven languages, in the same order as CarryText.
        /// </summary>
        private static readonly string[] RemovedText = {
            "Scarecrow removed. To bring it back: Move Buildings settings, \"Bring the scarecrows back\".",
            "Пугало убрано. Вернуть: настройки Move Buildings, «Вернуть пугала».",
            "Vogelscheuche entfernt. Zurückholen: Einstellungen von Move Buildings, „Vogelscheuchen zurückholen“.",
            "Épouvantail retiré. Pour le remettre : paramètres de Move Buildings, « Remettre les épouvantails ».",
            "Espantapájaros quitado. Para devolverlo: ajustes de Move Buildings, «Devolver los espantapájaros».",
            "Espantalho removido. Para trazê-lo de volta: configurações do Move Buildings, \"Trazer os espantalhos de volta\".",
            "Strach na wróble usunięty. Przywrócić: ustawienia Move Buildings, „Przywróć strachy na wróble”.",
            "Korkuluk kaldırıldı. Geri getirmek için: Move Buildings ayarları, \"Korkulukları geri getirin\".",
            "かかしを撤去した。戻すには Move Buildings の設定の「かかしを元に戻す」。",
            "稻草人已移除。要恢复：Move Buildings 设置里的「恢复稻草人」。",
            "허수아비를 치웠다. 되돌리려면 Move Buildings 설정의 '허수아비 되돌리기'.",
        };
        private static readonly string[] CarryText = {
            "Click where the scarecrow should stand. Leaving remove mode puts it back.",
            "Кликните, где должно стоять пугало. Выход из режима сноса вернёт его на место.",
            "Klicke, wo die Vogelscheuche stehen soll. Verlässt du den Abrissmodus, kommt sie zurück.",
            "Cliquez là où l'épouvantail doit se tenir. Quitter le mode démolition le remet en place.",
            "Haz clic donde debe estar el espantapájaros. Salir del modo de demolición lo devuelve a su sitio.",
            "Clique onde o espantalho deve ficar. Sair do modo de demolição o devolve ao lugar.",
            "Kliknij, gdzie ma stać strach na wróble. Wyjście z trybu rozbiórki odstawi go z powrotem.",
            "Korkuluğun duracağı yere tıklayın. Yıkım modundan çıkmak onu yerine koyar.",
            "かかしを置く場所をクリック。撤去モードを抜けると元の場所に戻る。",
            "点击稻草人要放的位置。退出拆除模式会把它放回原处。",
            "허수아비를 세울 곳을 클릭한다. 철거 모드를 나가면 제자리로 돌아간다.",
        };

        /// <summary>
        /// Reused query buffers: at most 32 and 256 overlaps are seen, and any beyond that are
        /// dropped.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[32];
        private static readonly Collider[] Wide = new Collider[256];

        private static Transform Find(Vector3 at, out Wgo field)
        {
            field = null;
            // A 1 x 40 x 1 box around the point, on all layers and including triggers, so a click
            // hits the scarecrow whatever height the click point was taken at.
            int n = UnityEngine.Physics.OverlapBoxNonAlloc(at, new Vector3(0.5f, 20f, 0.5f), Hits, Quaternion.identity, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n && i < Hits.Length; i++)
            {
                var c = Hits[i];
                if (c == null) continue;
                // Walks from the hit collider up to the root looking for a scarecrow-named node.
                for (var t = c.transform; t != null; t = t.parent)
                {
                    if (!IsPart(t)) continue;
                    // Climbs to the outermost scarecrow-named ancestor. For a "scarecrow_on_stick
                    // (1)" nested under "scarecrow_on_stick", the outer node is returned, so the
                    // whole node is moved or hidden.
                    var top = t; for (var p = t.parent; p != null; p = p.parent) if (IsPart(p)) top = p;
                    var w = top.GetComponentInParent<Wgo>();
                    // A part that belongs to no garden with data ends this collider's search, and
                    // the loop moves on to the next hit.
                    if (w == null || w.Data == null) break;
                    field = w;
                    return top;
                }
            }
            // Nothing hit directly; widen the search.
            return FindNear(at, out field);
        }
        // the nearest scarecrow among the buildings around the click
        private static Transform FindNear(Vector3 at, out Wgo field)
        {
            field = null;
            // A 6 x 40 x 6 box. Each garden is examined once, tracked by seen, whichever of its
            // colliders was hit.
            int n = UnityEngine.Physics.OverlapBoxNonAlloc(at, new Vector3(3f, 20f, 3f), Wide, Quaternion.identity, ~0, QueryTriggerInteraction.Collide);
            var seen = new HashSet<Wgo>();
            Transform best = null; Wgo bestW = null; float bestD = float.MaxValue;
            var found = new List<string>();
            for (int i = 0; i < n && i < Wide.Length; i++)
            {
                if (Wide[i] == null) continue;
                var w = Wide[i].GetComponentInParent<Wgo>();
                if (w == null || w.Data == null || !seen.Add(w)) continue;
                var part = FindIn(w.transform);
                // Lists up to six garden ids for the log, with "*" after those that contain a
                // scarecrow node.
                if (found.Count < 6) found.Add(w.Data.id + (part != null ? "*" : ""));
                // Inactive nodes are skipped, so a removed scarecrow cannot be picked up again by
                // clicking near it.
                if (part == null || !part.gameObject.activeInHierarchy) continue;
                // Distance is measured in the ground plane only.
                float d = new Vector2(part.position.x - at.x, part.position.z - at.z).magnitude;
                if (d < bestD) { bestD = d; best = part; bestW = w; }
            }
            // Accepts the nearest node only within 1.75 units. A node 2.0 units away is reported
            // in the log and ignored.
            if (best != null && bestD <= 1.75f) { field = bestW; return best; }
            Plugin.Log.LogInfo("Decor: no scarecrow within reach of (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") + "); nearest " +
                (best != null ? bestD.ToString("0.0") + " away" : "none") + "; buildings around (* has one): " + string.Join(", ", found.ToArray()));
            return null;
        }

        private static bool IsPart(Transform t)
        {
            if (t == null || t.name == null) return false;
            // Requires at least one character between the parentheses. "scarecrow_on_stick (1)" is
            // 22 characters, more than 18 + 3, but "scarecrow_on_stick ()" at 21 is rejected.
            return t.name == PartName || (t.name.Length > PartName.Length + 3 && t.name.StartsWith(PartName + " (", StringComparison.Ordinal) && t.name.EndsWith(")", StringComparison.Ordinal));
        }
        // The first scarecrow node under a building.
        private static Transform FindIn(Transform root)
        {
            if (root == null) return null;
            // Depth-first and root first, so the outermost match on the first branch wins.
            if (IsPart(root)) return root;
            for (int i = 0; i < root.childCount; i++)
            { var r = FindIn(root.GetChild(i)); if (r != null) return r; }
            return null;
        }
        // The node named exactly scarecrow_on_stick, unlike FindIn's match.
        private static Transform FindExact(Transform root)
        {
            if (root == null) return null;
            if (root.name == PartName) return root;
            for (int i = 0; i < root.childCount; i++)
            { var r = FindExact(root.GetChild(i)); if (r != null) return r; }
            return null;
        }
        // the scarecrow node nested under the part
        private static Transform ModelIn(Transform part)
        {
            // Searches descendants only, never the node itself, and returns the first
            // scarecrow-named one depth-first.
            for (int i = 0; i < part.childCount; i++)
            {
                var c = part.GetChild(i);
                if (IsPart(c)) return c;
                var r = ModelIn(c); if (r != null) return r;
            }
            return null;
        }
        // xz offset of the model relative to the node
        private static Vector3 ModelOffset(Transform part)
        {
            // Example: node at (10, 0, 5) and model at (11, 2, 5) give (1, 0, 0). Height is
            // dropped so the carried node keeps the cursor's height. With no nested model the
            // offset is zero.
            var m = ModelIn(part);
            if (m == null) return Vector3.zero;
            var d = m.position - part.position;
            d.y = 0f;
            return d;
        }

        // Older entries kept the inner scarecrow; they now move the whole node. Done once per entry.
        private static void Migrate(Wgo view, Transform part, Entry e)
        {
            // Wrapper is set before anything else and Save runs every time, but later calls return
            // here at once, so Apply's repeated calls save once per entry.
            if (e.Wrapper) return;
            e.Wrapper = true;
            var inner = FindExact(view.transform);
            // Only applies when the exactly named node is a separate descendant of the matched
            // node, which is the layout older entries moved.
            if (inner != null && inner != part && inner.IsChildOf(part))
            {
                var parent = inner.parent;
                // The inner node's original world spot minus the outer node's position. With
                // HasOrig false, the inner node's current position is used instead.
                var shift = (e.HasOrig && parent != null ? parent.TransformPoint(e.Orig) : inner.position) - part.position;
                // Returns the inner node to its spot inside the outer node and reactivates it,
                // since older entries moved or hid the inner node itself.
                if (e.HasOrig) inner.localPosition = e.Orig;
                if (!inner.gameObject.activeSelf) inner.gameObject.SetActive(true);
                // The old Pos was where the inner node stood. Subtracting the shift gives the
                // outer-node position that puts the inner node at the same world spot.
                if (!e.Hidden && !e.Restore) e.Pos -= shift;
                // From here on, Orig is the outer node's own local position, which Show restores.
                e.Orig = part.localPosition;
                e.HasOrig = true;
                Plugin.Log.LogInfo("Decor: the kept scarecrow of " + Describe(view) + " now moves with its whole node " + part.name +
                    " (obstacles, build area, nav cut), shifted by (" + shift.x.ToString("0.00") + ", " + shift.z.ToString("0.00") + ")");
            }
            Save();
        }

        private static void MigrateKept(Wgo field, Transform part)
        {
            try
            {
                var slot = Slot();
                var id = FieldId(field);
                // Without a slot name or garden id there can be no matching entry.
                if (slot == null || id == null) return;
                Load();
                var e = _entries.FirstOrDefault(x => x.Slot == slot && x.Field == id);
                if (e != null) Migrate(field, part, e);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Decor: " + ex.Message); }
        }

        /// <summary>
        /// Time of the last nav update, used only to throttle its log line.
        /// </summary>
        private static float _navAt = -10f;

        private static void NavUpdate(params Vector3[] spots)
        {
            try
            {
                var astar = AstarPath.active;
                if (astar == null) return;
                foreach (var s in spots)
                {
                    // Rescans a 3.5 x 12 x 3.5 box centred on each spot. updatePhysics makes the
                    // scan read the colliders again, which is why callers sync transforms first.
                    var g = new Pathfinding.GraphUpdateObject(new Bounds(s, new Vector3(3.5f, 12f, 3.5f)));
                    g.updatePhysics = true;
                    astar.UpdateGraphs(g);
                }
                // Logs only when the previous update was more than 2 s earlier, so Apply's
                // repeated moves do not flood the log.
                if (Time.unscaledTime - _navAt > 2f)
                    Plugin.Log.LogInfo("Decor: nav graph updated at " + spots.Length.ToString() + " spot(s), first (" +
                        spots[0].x.ToString("0.0") + ", " + spots[0].z.ToString("0.0") + ")");
                _navAt = Time.unscaledTime;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Decor: nav update: " + ex.Message); }
        }

        /// <summary>
        /// Without a slot or garden id the change stays in the scene but is lost on the next load.
        /// </summary>
        private static void Remember(Wgo field, bool hidden, Vector3 pos, Vector3 localNow)
        {
            var slot = Slot();
            var id = FieldId(field);
            if (slot == null || id == null)
            {
                Plugin.Log.LogWarning("Decor: no save slot or field id - not kept after a load");
                return;
            }
            Load();
            var old = _entries.FirstOrDefault(e => e.Slot == slot && e.Field == id);
            // Leaves at most one entry per slot and garden, with the new one appended last.
            _entries.RemoveAll(e => e.Slot == slot && e.Field == id);
            // Keeps the first recorded game spot through repeated moves. A scarecrow moved twice
            // still returns to where it stood before the first move. A non-wrapper Orig refers to
            // the inner node, so the current local position is used instead.
            var orig = old != null && old.HasOrig && old.Wrapper ? old.Orig : localNow;
            _entries.Add(new Entry { Slot = slot, Field = id, Hidden = hidden, Pos = pos, HasOrig = true, Orig = orig, Wrapper = true });
            Save();
        }

        public static void Tick()
        {
            // Runs every call, not only every 0.25 s, so the carried node tracks the cursor
            // smoothly.
            if (_carrying != null && Why.HaveCenter) _carrying.position = Why.Center - _carryOffset;
            if (Time.unscaledTime < _nextApply) return;
            _nextApply = Time.unscaledTime + 0.25f;
            Apply();
        }

        /// <summary>
        /// Instance ids of garden views already dumped, and garden ids already logged as hidden, so
        /// each is written once per session.
        /// </summary>
        private static readonly HashSet<int> Dumped = new HashSet<int>();
        private static readonly HashSet<string> Logged = new HashSet<string>();

        // Keeps every loaded garden of the current slot as remembered.
        private static void Apply()
        {
            try
            {
                Load();
                if (_entries.Count == 0) return;
                var slot = Slot();
                if (slot == null) return;
                // Pending bring-backs are handled first. ShowQuiet returns true once the garden is
                // loaded and shown, and those entries are dropped. The file is saved only if
                // something was removed.
                if (_entries.Any(e => e.Restore && e.Slot == slot))
                {
                    int before = _entries.Count;
                    _entries.RemoveAll(e => e.Restore && e.Slot == slot && ShowQuiet(e));
                    if (_entries.Count != before) Save();
                }
                foreach (var e in _entries)
                {
                    if (e.Slot != slot || e.Restore) continue;
                    Wgo field = null;
                    // A malformed id throws inside the Guid constructor. The catch leaves field
                    // null, and the entry is skipped.
                    try { field = GameScene.GetWgoViewGlobal(new SGuid(new Guid(e.Field))); } catch { }
                    if (field == null) continue;
                    var part = FindIn(field.transform);
                    // The carried node is left alone, or Apply would pull it back to its kept spot
                    // while the player moves it.
                    if (part == null || part == _carrying) continue;
                    Migrate(field, part, e);
                    if (Diag.On) DumpGarden(field, part, e);
                    if (e.Hidden)
                    {
                        // Acts only on an active node, so hiding and the nav update happen once
                        // rather than every 0.25 s.
                        if (part.gameObject.activeSelf)
                        {
                            var was = part.position;
                            part.gameObject.SetActive(false);
                            try { UnityEngine.Physics.SyncTransforms(); } catch { }
                            NavUpdate(was);
                            if (Logged.Add(e.Field)) Plugin.Log.LogInfo("Decor: kept the scarecrow of " + Describe(field) + " hidden");
                        }
                    }
                    else
                    {
                        if (!part.gameObject.activeSelf) part.gameObject.SetActive(true);
                        // Moves only when off by more than 0.01 units, since 0.0001 is that
                        // distance squared. This corrects the game placing the node back at its
                        // default spot without rescanning the graph each pass.
                        if ((part.position - e.Pos).sqrMagnitude > 0.0001f)
                        {
                            var was = part.position;
                            part.position = e.Pos;
                            try { UnityEngine.Physics.SyncTransforms(); } catch { }
                            NavUpdate(was, e.Pos);
                        }
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Decor: " + ex.Message); }
        }

        private static string HierPath(Transform t)
        {
            var names = new List<string>();
            // Keeps at most six names, ending at t. For a chain a/b/c/d/e/f/g with t = g, the
            // result is "b/c/d/e/f/g".
            for (int i = 0; t != null && i < 6; t = t.parent, i++) names.Insert(0, t.name);
            return string.Join("/", names.ToArray());
        }

        private static void DumpGarden(Wgo view, Transform scarecrow, Entry e)
        {
            try
            {
                if (!Dumped.Add(view.GetInstanceID())) return;
                var at = scarecrow.position;
                // The game's spot is Orig turned back into world space through the parent. Without
                // Orig it equals the current position.
                var game = scarecrow.parent != null && e.HasOrig ? scarecrow.parent.TransformPoint(e.Orig) : at;
                var sb = new StringBuilder("Decor garden dump: " + Describe(view) + " view " + HierPath(view.transform) + ", scarecrow " + HierPath(scarecrow) +
                    " active " + scarecrow.gameObject.activeSelf.ToString() + " at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") +
                    "), the game's spot (" + game.x.ToString("0.0") + ", " + game.z.ToString("0.0") + "), kept as " +
                    (e.Hidden ? "hidden" : "moved to (" + e.Pos.x.ToString("0.0") + ", " + e.Pos.z.ToString("0.0") + ")"));
                int count = 0;
                foreach (var c in view.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null) continue;
                    var b = c.bounds;
                    // Lists colliders of the garden near either the current spot or the game's
                    // spot, marking which, and whether they sit under the scarecrow node.
                    bool nearOwn = Near(b, at);
                    bool nearGame = Near(b, game);
                    if (!nearOwn && !nearGame) continue;
                    sb.Append("\n  ").Append(nearGame ? (nearOwn ? "both " : "game's spot ") : "scarecrow's spot ")
                      .Append(HierPath(c.transform)).Append(" ").Append(c.GetType().Name)
                      .Append(" layer ").Append(LayerMask.LayerToName(c.gameObject.layer))
                      .Append(" enabled ").Append(c.enabled).Append(" trigger ").Append(c.isTrigger)
                      .Append(" active ").Append(c.gameObject.activeInHierarchy)
                      .Append(" size ").Append(b.size.x.ToString("0.0")).Append("x").Append(b.size.z.ToString("0.0"))
                      .Append(c.transform.IsChildOf(scarecrow) ? " UNDER the scarecrow" : " NOT under the scarecrow")
                      .Append(c.GetComponent<PlacementBlockingArea>() != null ? " [PlacementBlockingArea]" : "")
                      .Append(c.GetComponent<BuildArea>() != null ? " [BuildArea]" : "");
                    // Caps the list at 30 colliders.
                    if (++count >= 30) break;
                }
                if (count == 0) sb.Append("\n  no collider of the garden's view near either spot");
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Decor: garden dump: " + ex.Message); }
        }

        private static bool Near(Bounds b, Vector3 p)
        {
            // Ground-plane test with a 1.5 margin. Bounds spanning x 0 to 2 accept p.x up to 3.5.
            return p.x >= b.min.x - 1.5f && p.x <= b.max.x + 1.5f && p.z >= b.min.z - 1.5f && p.z <= b.max.z + 1.5f;
        }

        /// <summary>
        /// Marks every entry of every slot for bring-back, not only the current slot's. Those whose
        /// garden is loaded are shown and dropped now. The rest stay as restore entries for Apply,
        /// which handles only the current slot's.
        /// </summary>
        public static void RestoreAll()
        {
            Load();
            int shown = 0, later = 0;
            // Iterates a copy because shown entries are removed from _entries during the loop.
            foreach (var e in _entries.ToList())
            {
                e.Hidden = false;
                e.Restore = true;
                if (Show(e)) { _entries.Remove(e); shown++; }
                else later++;
            }
            Save();
            Plugin.Log.LogInfo("Decor: bring the scarecrows back - " + shown.ToString() + " shown now, " + later.ToString() + " when their garden loads");
        }

        /// <summary>
        /// Checks the garden is loaded before calling Show, so Apply's retries every 0.25 s do not
        /// repeat Show's "not loaded" log line.
        /// </summary>
        private static bool ShowQuiet(Entry e)
        {
            Wgo field = null;
            try { field = GameScene.GetWgoViewGlobal(new SGuid(new Guid(e.Field))); } catch { }
            return field != null && Show(e);
        }

        /// <summary>
        /// True means the entry can be dropped: the scarecrow was shown, or the garden has no
        /// scarecrow node. False means the garden is not loaded yet.
        /// </summary>
        private static bool Show(Entry e)
        {
            Wgo field = null;
            try { field = GameScene.GetWgoViewGlobal(new SGuid(new Guid(e.Field))); } catch { }
            if (field == null) { Plugin.Log.LogInfo("Decor: the garden " + e.Field + " is not loaded - its scarecrow comes back when it is"); return false; }
            var part = FindIn(field.transform);
            if (part == null) { Plugin.Log.LogWarning("Decor: no scarecrow in " + Describe(field) + " - forgotten"); return true; }
            // Converts an older entry first, so Orig is the outer node's local position before it
            // is restored.
            Migrate(field, part, e);
            bool was = part.gameObject.activeSelf; var at = part.position;
            part.gameObject.SetActive(true);
            // Without a recorded original, the node is only reactivated where it stands.
            if (e.HasOrig) part.localPosition = e.Orig;
            try { UnityEngine.Physics.SyncTransforms(); } catch { }
            NavUpdate(at, part.position);
            // activeInHierarchy can stay false after SetActive(true) when an ancestor is inactive,
            // and the log reports that case.
            Plugin.Log.LogInfo("Decor: the scarecrow of " + Describe(field) + " is back (it was " + (was ? "shown" : "hidden") + ", now " + (part.gameObject.activeInHierarchy ? "visible" : "still not visible: a parent is off") + ")");
            return true;
        }
    }
}
