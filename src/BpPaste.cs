using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2MoveBuilding
{
    // The other half of the blueprints: a saved layout of factory pieces laid down again. The
    // pieces are measured with the game's own build pointer, follow the cursor (the game's pointer
    // of the first piece is the aim), turn together, and are placed one by one through the game's
    // pointer, so every piece is checked and paid for the way the game does it.
    internal static class BpPaste
    {
        private static BuildData _entry;
        private static Blueprint _bp;
        private static string _text;
        private static Wgo _desk;
        private static List<Inventory> _stores;
        private static int _turns;
        private static bool _switching;
        private static float _seenAt;
        private static WgoBuildPointer _pointer;
        private static WgoData _added;
        private static readonly Dictionary<string, Shape> Shapes = new Dictionary<string, Shape>();

        // The four sides a chest slot can face, in the order a quarter turn walks them.
        private static readonly string[] Sides = { "Up", "Right", "Down", "Left" };

        // Gamepad: place, turn and leave; a plain action does not fire while a trigger is held.
        private static readonly Pad.Chord PlaceChord = Pad.ParseChord("LeftClick", null);
        private static readonly Pad.Chord TurnChord = Pad.ParseChord("Rotate", null);
        private static readonly Pad.Chord CancelChord = Pad.ParseChord("Back", null);

        // A kind of piece as the game's pointer showed it: its footprint unturned, whether it
        // turns, and where the pointer stands against the piece's centre.
        private sealed class Shape
        {
            public Vector2 Size;
            public bool Turns;
            public Vector3 Offset;
        }

        internal static PasteState State { get; private set; }
        internal static int ItemCount { get { return _bp != null ? _bp.Pieces.Count : 0; } }

        public static BuildData NewEntry()
        {
            _entry = BuildData.GetDataForRemove();
            return _entry;
        }

        public static bool IsEntry(BuildData d) { return d != null && d == _entry; }

        // Our own entry starts a paste; any other entry ends one, except the pointers the paste
        // itself switches to.
        public static void OnBuildModeEntered(BuildData d)
        {
            if (_switching) return;
            if (!IsEntry(d))
            {
                if (State != PasteState.Idle) Cancel("another build entry was chosen", false);
                return;
            }
            if (BuildToolsLink.PlanOn) { Ui.SayPlanBusy(); return; }
            Cancel("a new paste", true);
            State = PasteState.Pending;
            _seenAt = Time.unscaledTime;
        }

        public static void OnSetTarget(WgoBuildPointer p)
        {
            if (State != PasteState.Idle) _pointer = p;
        }

        public static void OnWgoAdded(WgoData data)
        {
            if (State == PasteState.Placing && data != null) _added = data;
        }

        // The click on the game's pointer while aiming is the paste's own.
        public static bool Intercept(WgoBuildPointer p)
        {
            if (State != PasteState.Aiming) return false;
            Check();
            return true;
        }

        public static void Cancel(string why, bool quiet)
        {
            if (State == PasteState.Idle) return;
            if (!quiet) Plugin.Log.LogInfo("Blueprint: paste cancelled: " + why);
            if (State == PasteState.Choosing && BpLibrary.Open) BpLibrary.Close();
            State = PasteState.Idle;
            Pad.Owning = false;
            Pad.ExclusivePlain = false;
            HintPanel.ClearNote();
            Show(null);
            _bp = null;
            _pointer = null;
        }

        // Ends the paste and the build mode it runs in.
        private static void Leave(string why)
        {
            Cancel(why, false);
            Move.EndBuildMode();
            Move.ResetCursor();
            Move.DisablePointer();
        }

        public static void Tick()
        {
            if (State == PasteState.Idle) return;
            try
            {
                // Build mode gone for more than a second ends the paste, like the copy tool.
                if (Move.BuildModeActive()) _seenAt = Time.unscaledTime;
                else if (Time.unscaledTime - _seenAt > 1f) { Cancel("build mode was closed", false); return; }
                switch (State)
                {
                    case PasteState.Pending: Choose(); break;
                    case PasteState.Measuring: Measure(); break;
                    case PasteState.Aiming: Aim(); break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Blueprint: paste failed: " + e);
                Leave("an error");
            }
        }

        // The blueprint comes from the library window; with a gamepad, which cannot pick from it,
        // the best source is taken at once.
        private static void Choose()
        {
            var bm = LazySingleton<BuildManager>.Instance;
            var t = Traverse.Create(bm);
            _desk = t.Field("currentBuildDesk").GetValue<Wgo>();
            _stores = t.Field("additionalInventories").GetValue<List<Inventory>>() ?? new List<Inventory>();
            if (Pad.Active)
            {
                string text;
                var bp = Blueprint.ForPaste(out text);
                if (bp == null) { Ui.Say(BpText.PasteNone); Leave("nothing to paste"); return; }
                Picked(bp, text);
                return;
            }
            State = PasteState.Choosing;
            if (!BpLibrary.Show(Picked, () => { if (State == PasteState.Choosing) Leave("the library was closed"); }))
            {
                Ui.Say(BpText.PasteNone);
                Leave("nothing to paste");
            }
        }

        private static void Picked(Blueprint bp, string text)
        {
            _bp = bp;
            _text = text;
            Blueprint.LastText = text;
            _turns = 0;
            State = PasteState.Measuring;
            Plugin.Log.LogInfo("Blueprint: pasting " + (bp.Name ?? "a layout") + ", " + bp.Pieces.Count + " piece(s)");
        }

        // Each kind of piece once through the game's pointer: its footprint and whether it turns.
        private static void Measure()
        {
            Shapes.Clear();
            foreach (var id in _bp.Pieces.Select(p => p.Id).Distinct())
            {
                BuildingDef def;
                if (!GameBalance.Me.buildableWgos.TryGetValue(id, out def) || def == null) continue;
                var p = PointerFor(def);
                if (p == null) continue;
                var b = Traverse.Create(p).Property("WorldRoundedBounds").GetValue<Bounds>();
                var at = Traverse.Create(BuildPointerOf()).Field("pos").GetValue<Vector3>();
                Shapes[id] = new Shape { Size = new Vector2(b.size.x, b.size.z), Turns = p.HasRotation(), Offset = new Vector3(b.center.x - at.x, 0f, b.center.z - at.z) };
            }
            var unknown = _bp.Pieces.Where(p => !Shapes.ContainsKey(p.Id)).Select(p => p.Id).Distinct().ToList();
            if (unknown.Count > 0)
            {
                Ui.Say(BpText.PasteLocked(string.Join(", ", unknown.Select(Upgrade.Name).ToArray())));
                Leave("pieces the game does not know: " + string.Join(", ", unknown.ToArray()));
                return;
            }
            Pad.Owning = true;
            Pad.ExclusivePlain = true;
            State = PasteState.Aiming;
            AimWith(null);
        }

        // The aim is the game's pointer of the first piece, turned with the blueprint; at is where
        // that pointer stood (null: where the cursor is).
        private static void AimWith(Vector3? at)
        {
            var first = _bp.Pieces[0];
            var p = PointerFor(GameBalance.Me.buildableWgos[first.Id]);
            TurnPointer(first);
            if (at != null) Traverse.Create(BuildPointerOf()).Method("UpdatePos", new object[] { at.Value }).GetValue();
            _pointer = p;
        }

        private static void Aim()
        {
            Pad.Intercept();
            if (Diag.On) Pad.LogPressed();
            if (Pad.ChordDown(CancelChord) || Pad.Down(GameKey.RightClick)) { Leave("left by the player"); return; }
            if (Pad.ChordDown(TurnChord))
            {
                Pad.ConsumeChord(TurnChord);
                _turns = (_turns + 1) % 4;
                AimWith(PointerPos());
                Imperfect();
            }
            int dx, dy;
            Pad.Nav(out dx, out dy);
            if (dx != 0 || dy != 0)
                Traverse.Create(Move.Controller()).Method("UpdatePointerObjectPosition", new object[] { PointerPos() + new Vector3(dx, 0f, -dy) }).GetValue();
            if (Pad.Active && Pad.ChordDown(PlaceChord)) { Pad.ConsumeChord(PlaceChord); Check(); return; }
            Show(Layout(PointerPos()));
            HintPanel.Note(Pad.Active ? Pad.Glyphs(PlaceChord) + " " + BpText.LibPaste + "  " + Pad.Glyphs(TurnChord) + " " + BpText.HintTurn
                + "  " + Pad.Glyphs(CancelChord) + " " + BpText.DlgCancel : null, 0.2f);
        }

        // Turned with the blueprint, a piece that cannot turn itself (a machine with its belts
        // fixed) no longer lines up with its neighbours.
        private static void Imperfect()
        {
            var stiff = _turns == 0 ? new List<BpPiece>() : _bp.Pieces.Where(p => !Shapes[p.Id].Turns).ToList();
            if (stiff.Count == 0) { HintPanel.ClearNote(); return; }
            string note = stiff.Count == 1 ? BpText.TurnImperfectOne(Upgrade.Name(stiff[0].Id)) : BpText.TurnImperfect(stiff.Count);
            HintPanel.Note(note, 4f);
            Ui.Say(note);
        }

        // Where each piece goes with the aim at pointerAt: its centre, its facing and its footprint.
        private sealed class Spot
        {
            public BpPiece Piece;
            public Vector3 Centre;
            public int Facing;
            public Rect Foot;
        }

        private static List<Spot> Layout(Vector3 pointerAt)
        {
            var first = _bp.Pieces[0];
            var anchor = pointerAt + Shapes[first.Id].Offset;
            var origin = anchor - Turn(first.Offset, _turns);
            var spots = new List<Spot>();
            foreach (var p in _bp.Pieces)
            {
                var s = Shapes[p.Id];
                int facing = s.Turns ? (p.R + _turns) % 4 : p.R;
                var size = facing % 2 == 1 ? new Vector2(s.Size.y, s.Size.x) : s.Size;
                var c = origin + Turn(p.Offset, _turns);
                spots.Add(new Spot { Piece = p, Centre = c, Facing = facing, Foot = new Rect(c.x - size.x / 2f, c.z - size.y / 2f, size.x, size.y) });
            }
            return spots;
        }

        // A quarter turn clockwise seen from above, n times: (x, z) -> (z, -x).
        internal static Vector3 Turn(Vector3 v, int n)
        {
            for (int i = 0; i < n % 4; i++) v = new Vector3(v.z, v.y, -v.x);
            return v;
        }

        internal static string TurnSide(string side, int n)
        {
            int i = Array.IndexOf(Sides, side);
            return i < 0 ? side : Sides[(i + n) % 4];
        }

        // The click: every piece must fit and be unlocked; then the cost decides.
        private static void Check()
        {
            State = PasteState.Checking;
            var at = PointerPos();
            var spots = Layout(at);
            var list = DeskList();
            var locked = _bp.Pieces.Where(p => !list.ContainsKey(p.Id)).Select(p => Upgrade.Name(p.Id)).Distinct().ToList();
            if (locked.Count > 0) { Back(BpText.PasteLocked(string.Join(", ", locked.ToArray())), at); return; }
            int blocked = spots.Count(s => !Fits(s));
            if (blocked > 0) { Back(BpText.PasteBlocked(blocked), at); return; }
            var missing = Missing(spots.Select(s => list[s.Piece.Id]));
            if (missing.Count == 0) { Place(spots, false); return; }
            State = PasteState.Asking;
            var buttons = new List<string> { BpText.DlgBuild };
            if (Sl.Available) buttons.Add(BpText.DlgList);
            buttons.Add(BpText.DlgCancel);
            AimWith(at);
            GameDialog.Show(BpText.DlgTitle, BpText.DlgInfo(string.Join("\n", missing.ToArray())), buttons.ToArray(), i => Answer(buttons[i], spots));
        }

        private static void Answer(string button, List<Spot> spots)
        {
            if (State != PasteState.Asking) return;
            if (button == BpText.DlgBuild) { Place(spots, true); return; }
            if (button == BpText.DlgList)
            {
                bool listed = Sl.AddLayout(_text);
                Plugin.Log.LogInfo("Blueprint: the cost went to Shopping List: " + listed);
                if (listed) Ui.Say(BpText.PasteRest);
                Leave("the cost went to Shopping List");
                return;
            }
            State = PasteState.Aiming;
        }

        private static void Back(string why, Vector3 at)
        {
            Ui.Say(why);
            HintPanel.Note(why, 4f);
            AimWith(at);
            State = PasteState.Aiming;
        }

        // What the bag and the desk's stores lack for the pieces, one line per item.
        private static List<string> Missing(IEnumerable<BuildData> pieces)
        {
            var need = new Dictionary<string, int>();
            foreach (var bd in pieces)
                foreach (var n in bd.NeedItems ?? new List<NeedItemData>())
                {
                    int have;
                    need.TryGetValue(n.id, out have);
                    need[n.id] = have + n.GetCount(null);
                }
            var stocks = Stocks();
            var lines = new List<string>();
            foreach (var kv in need)
            {
                var one = new List<NeedItemData> { new NeedItemData(kv.Key, kv.Value) };
                if (!stocks.HasItemsById(one, 1, null)) lines.Add(Upgrade.Name(kv.Key) + " x" + kv.Value);
            }
            return lines;
        }

        private static MultiInventory Stocks()
        {
            var m = new MultiInventory(MainGame.PlayerData, true);
            foreach (var i in _stores) if (i != null) m.Add(i);
            return m;
        }

        // The desk's build list by object id: only what the player has unlocked is on it.
        private static Dictionary<string, BuildData> DeskList()
        {
            var t = Traverse.Create(LazySingleton<BuildManager>.Instance);
            var map = new Dictionary<string, BuildData>();
            if (!t.Method("FormBuildData", new object[] { _desk }).GetValue<bool>()) return map;
            foreach (var b in t.Field("buildDataList").GetValue<List<BuildData>>() ?? new List<BuildData>())
                if (b != null && b.WgoId != null && !map.ContainsKey(b.WgoId)) map[b.WgoId] = b;
            return map;
        }

        private static bool Fits(Spot s)
        {
            var p = PointerFor(GameBalance.Me.buildableWgos[s.Piece.Id]);
            return PutPointer(p, s) && Traverse.Create(p).Field("shownAsActive").GetValue<bool>();
        }

        // The game's pointer of the piece, turned to its facing and standing on its spot.
        private static bool PutPointer(WgoBuildPointer p, Spot s)
        {
            if (p == null) return false;
            TurnPointer(s.Piece, s.Facing);
            Traverse.Create(BuildPointerOf()).Method("UpdatePos", new object[] { s.Centre - Shapes[s.Piece.Id].Offset }).GetValue();
            return true;
        }

        // Every piece through the game's pointer, paid for as the game does; with affordOnly a
        // piece the stocks can't pay for is left out.
        private static void Place(List<Spot> spots, bool affordOnly)
        {
            State = PasteState.Placing;
            var list = DeskList();
            int done = 0;
            foreach (var s in spots)
            {
                var data = list[s.Piece.Id];
                if (affordOnly && !Stocks().HasItemsById(data.NeedItems, 1, null)) continue;
                var p = PointerFor(data);
                if (!PutPointer(p, s)) continue;
                _added = null;
                if (!Traverse.Create(p).Method("TryDoBuildAction").GetValue<bool>() || _added == null) continue;
                Restore(_added, s.Piece);
                done++;
            }
            int all = spots.Count;
            string said = BpText.PasteDone(done, all);
            if (done < all && Sl.Available && Sl.AddLayout(_text)) said += " " + BpText.PasteRest;
            Sl.LayoutPasted(_text, done, all);
            Plugin.Log.LogInfo("Blueprint: pasted " + done + " of " + all + " piece(s)" + (affordOnly ? " (what could be paid for)" : ""));
            Ui.Say(said);
            Leave("done");
        }

        // A chest's filters (turned with the blueprint) and a machine's craft, as copied.
        private static void Restore(WgoData placed, BpPiece p)
        {
            try
            {
                var chest = placed is ConveyorWgoData ? ((ConveyorWgoData)placed).ConveyorComponent as ConveyorChestComponent : null;
                if (chest != null && p.Filters != null)
                    foreach (var f in p.Filters)
                    {
                        string side = TurnSide(f.Key, _turns);
                        var slot = chest.SlotsData.FirstOrDefault(x => x.slotPosDirection.ToString() == side);
                        if (slot != null) slot.slotItemId = f.Value;
                    }
                if (!string.IsNullOrEmpty(p.CraftId) && placed.CraftComponent != null && !placed.CraftComponent.AddCraft(p.CraftId, p.CraftCount, p.CraftInfinite))
                    Plugin.Log.LogWarning("Blueprint: " + placed.id + " does not know the craft " + p.CraftId);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blueprint: could not set up " + placed.id + ": " + e.Message); }
        }

        // --- the game's pointer ---

        private static BuildPointer BuildPointerOf()
        {
            var c = Move.Controller();
            return c != null ? Traverse.Create(c).Field("buildPointer").GetValue<BuildPointer>() : null;
        }

        private static WgoBuildPointer PointerFor(BuildingDef def)
        {
            return PointerFor(BuildData.GetDataForBuild(def));
        }

        // Switches the game's pointer to a piece; SetTarget hands the new pointer back.
        private static WgoBuildPointer PointerFor(BuildData data)
        {
            _pointer = null;
            _switching = true;
            try { Move.SwitchPointer(_desk, data, data.NeedItems, _stores); }
            finally { _switching = false; }
            return _pointer;
        }

        private static void TurnPointer(BpPiece piece, int facing = -1)
        {
            var bp = BuildPointerOf();
            if (bp == null || _pointer == null || !_pointer.HasRotation()) return;
            if (facing < 0) facing = (piece.R + _turns) % 4;
            for (int i = 0; i < 4; i++)
            {
                var t = _pointer.Target;
                var part = t != null && t.MainWgoPart != null ? t.MainWgoPart.WgoPartData : null;
                if (part == null || part.rotationIndex == facing) break;
                bp.Rotate();
            }
        }

        private static Vector3 PointerPos()
        {
            var bp = BuildPointerOf();
            return bp != null ? Traverse.Create(bp).Field("pos").GetValue<Vector3>() : Vector3.zero;
        }

        // The game's selection marks the pieces' footprints while aiming.
        private static void Show(List<Spot> spots)
        {
            try
            {
                var c = Move.Controller();
                var lay = c != null ? c.BuildLayout : null;
                if (lay == null) return;
                var rects = spots == null ? new List<Rect>() : spots.Select(s => s.Foot).ToList();
                lay.UpdateSelection(rects, rects);
            }
            catch { }
        }
    }
}
