/*
 * Lets the player copy a rectangular group of buildable pieces into a blueprint by clicking two
 * corners while in build mode. NewEntry hands out a BuildData, and OnBuildModeEntered arms the
 * copier only when that same object comes back. After the first click fixes a corner and snapshots
 * the candidates, Tick stretches the area to the cursor each frame. It tints the pieces inside and
 * passes the selection to the game's layout, while Draw outlines everything on screen. The second
 * click takes the pieces whose centre is inside and hands them to Finish, which encodes, saves and
 * copies the blueprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LazyBearTechnology;

namespace GK2MoveBuilding {
  // EIN Rahmen, Zwei-Klick-Bereich; die Markierung läuft über UpdateSelection mit [area].
  internal static class BpCopy {
    /// <summary>
    /// True only after build mode was entered with our own entry; Tick and Draw do nothing while it
    /// is false.
    /// </summary>
    internal static bool Armed;
    /// <summary>
    /// Compared by reference in IsEntry, so only the object from the latest NewEntry call counts.
    /// </summary>
    private static BuildData _entry;
    /// <summary>
    /// First corner in world space; null means the next click sets a corner rather than finishing.
    /// </summary>
    private static Vector3? _a;
    /// <summary>
    /// Last unscaled time build mode was seen active, for the one-second grace period in Tick.
    /// </summary>
    private static float _seenAt;
    /// <summary>
    /// Snapshot taken at the first click; Inside reads only this list, so pieces placed afterwards
    /// are not selectable.
    /// </summary>
    private static List<Cand> _cands;

    internal static bool HasFirstCorner { get { return _a != null; } }

    public static BuildData NewEntry() {
      _entry = BuildData.GetDataForRemove();
      return _entry;
    }

    public static bool IsEntry(BuildData d) {
      return d != null && d == _entry;
    }

    /// <summary>
    /// A busy plan mode refuses arming; a fresh arming drops any old corner and restarts the grace
    /// timer, while re-entering while already armed keeps the first corner.
    /// </summary>
    public static void OnBuildModeEntered(BuildData d) {
      bool ours = IsEntry(d);
      if (ours && BuildToolsLink.PlanOn) { Ui.SayPlanBusy(); ours = false; }
      if (ours && !Armed) { _a = null; _seenAt = Time.unscaledTime; }
      if (!ours) ClearTint();
      Armed = ours;
      if (!ours) _a = null;
    }

    public static void Tick() {
      if (!Armed) return;
      // Unscaled time keeps the grace period working even when the game time scale is zero.
      if (Move.BuildModeActive()) _seenAt = Time.unscaledTime;
      else if (Time.unscaledTime - _seenAt > 1f) {
        // Baumodus länger als eine Sekunde weg: Anker weg, Rahmen weg.
        Armed = false; _a = null; _cands = null; _drawArea = null; ClearTint(); return;
      }
      // EIN Rahmen: erste Ecke steht fest, der Rahmen spannt auf bis zum Mauskreuz.
      if (!_a.HasValue || !Why.HaveCenter || _cands == null) { _drawArea = null; return; }
      // The area is rebuilt every frame from the fixed corner to the current cursor, so moving
      // back shrinks it again.
      try {
        Rect area = Area(_a.Value, Why.Center);
        List<Cand> inside = Inside(area);
        _drawArea = area;
        _drawY = Why.Center.y;
        _drawPieces = inside.Select(c => c.Foot).ToList();
        // Tint receives the full wanted set each frame and only changes pieces whose state
        // differs.
        Tint(inside.Select(c => c.W).ToList());
        Frame(area, inside);              // dazu die Markierung des Spiels (UpdateSelection)
      } catch (Exception e) { Plugin.Log.LogWarning("Blueprint: selection frame failed: " + e.Message); }
    }

    /// <summary>
    /// Both clicks need a cursor centre; without one the click is ignored and no state changes.
    /// </summary>
    public static void OnClick() {
      if (!Why.HaveCenter) return;
      if (!_a.HasValue) {                                 // erste Ecke
        // Resetting _drawLogged makes Draw log the screen frame once per new selection.
        _a = Why.Center; _drawLogged = false; _cands = Cands(); return;
      }
      List<Cand> inside = Inside(Area(_a.Value, Why.Center));
      _a = null; _drawArea = null; ClearTint();
      // The snapshot is dropped in both branches, so the next first click always takes a fresh
      // one.
      if (inside.Count == 0) { _cands = null; Ui.Say(BpText.CopyNone); return; }
      _cands = null;
      Finish(inside.Select(c => c.W).ToList());
    }

    // Rahmen von Ecke zu Ecke, um eine halbe Zelle erweitert.
    private static Rect Area(Vector3 a, Vector3 b) {
      // Example: with half a cell of (h, k), corners (2, 5) and (0, 1) give x from 0-h to 2+h and
      // z from 1-k to 5+k; corner order does not matter.
      Vector2 cell = BuildConsts.CELL_SIZE * 0.5f;
      return Rect.MinMaxRect(Mathf.Min(a.x, b.x) - cell.x, Mathf.Min(a.z, b.z) - cell.y,
                             Mathf.Max(a.x, b.x) + cell.x, Mathf.Max(a.z, b.z) + cell.y);
    }

    // Der Rahmen: selbst gezeichnet, nur unter EventType.Repaint.
    public static void Draw() {
      if (!Armed || _drawArea == null) return;
      Event ev = Event.current;
      // Drawing only on Repaint avoids painting the same lines several times per frame for layout
      // and input events.
      if (ev == null || ev.type != EventType.Repaint) return;
      try {
        if (_white == null) _white = Texture2D.whiteTexture;
        Rect ar = _drawArea.Value;
        if (!_drawLogged) { _drawLogged = true;
          Vector2 p0 = Screen(ar.xMin, ar.yMin), p1 = Screen(ar.xMax, ar.yMax);
          Plugin.Log.LogInfo("Blueprint: OnGUI draws the area frame: screen " + p0 + " .. " + p1 +
                             " of " + UnityEngine.Screen.width + "x" + UnityEngine.Screen.height); }
        if (_drawPieces != null)
          foreach (Rect f in _drawPieces) Outline(f, new Color(0.35f, 1f, 0.45f, 0.95f), 2f);
        Outline(ar, new Color(1f, 0.85f, 0.2f, 1f), 3f);
      } catch { }
    }

    private static void Outline(Rect r, Color c, float w) {
      Vector2 a = Screen(r.xMin, r.yMin), b = Screen(r.xMax, r.yMin);
      Vector2 d = Screen(r.xMax, r.yMax), e = Screen(r.xMin, r.yMax);
      Line(a, b, c, w); Line(b, d, c, w); Line(d, e, c, w); Line(e, a, c, w);
    }

    /// <summary>
    /// All corners are projected at _drawY, the cursor height from the last Tick, and y is flipped
    /// because GUI coordinates grow downward.
    /// </summary>
    private static Vector2 Screen(float x, float z) {
      Vector3 s = CameraSystem.WorldToScreenPoint(new Vector3(x, _drawY, z));
      return new Vector2(s.x, UnityEngine.Screen.height - s.y);
    }

    // Dicker Strich als gedrehte Textur; Matrix und Farbe werden danach WIEDERHERGESTELLT.
    private static void Line(Vector2 a, Vector2 b, Color c, float w) {
      Vector2 d = b - a; float len = d.magnitude;
      // Segments shorter than half a pixel are skipped, so a zero-length segment never feeds Atan2
      // a degenerate direction.
      if (len < 0.5f) return;
      Matrix4x4 keep = GUI.matrix; Color keepC = GUI.color;
      // Rotating the GUI matrix around a turns a horizontal rectangle of length len into the
      // segment a to b, centred on it by half the width.
      GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
      GUI.color = c;
      GUI.DrawTexture(new Rect(a.x, a.y - w * 0.5f, len, w), _white);
      GUI.color = keepC; GUI.matrix = keep;
    }

    // Kandidat: Lage (Fuß am Boden) und Mitte.
    private sealed class Cand { public Wgo W; public Vector2 Mid; public Rect Foot; }

    // EINMAL beim ersten Klick: alle Kandidaten mit Fuß.
    private static List<Cand> Cands() {
      // The footprint comes from the union of enabled colliders on the listed layers; a piece
      // without any gets a small box at its data position, and a piece that throws is left out.
      var list = new List<Cand>();
      foreach (Wgo w in Candidates()) {
        try {
          Bounds b = new Bounds(); bool any = false;
          foreach (Collider c in w.GetComponentsInChildren<Collider>(false)) {
            if (c == null || !c.enabled || Array.IndexOf(Layers, c.gameObject.layer) < 0) continue;
            if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
          }
          if (!any) { Vector3 p = w.Data.Position; b = new Bounds(p, new Vector3(0.3f, 0.1f, 0.3f)); }
          list.Add(new Cand { W = w, Mid = new Vector2(b.center.x, b.center.z),
                              Foot = new Rect(b.min.x, b.min.z, b.size.x, b.size.z) });
        } catch { }
      }
      return list;
    }
    private static List<Cand> Inside(Rect area) {
      if (_cands == null) return new List<Cand>();
      // Membership is decided by the footprint centre, so a piece partly outside still counts when
      // its middle lies inside.
      return _cands.Where(c => c.W != null && area.Contains(c.Mid)).ToList();
    }

    // Markierung des Spiels: der Bereich als Auswahl, die Füße und der Bereich als Umrisse.
    private static void Frame(Rect area, List<Cand> inside) {
      BuildController ctrl = Move.Controller();
      BuildLayout lay = ctrl != null ? ctrl.BuildLayout : null;
      if (lay == null) return;
      // The area rectangle is added to the outline list as well, so the game draws the frame
      // together with each footprint.
      var all = inside.Select(x => x.Foot).ToList(); all.Add(area);
      lay.UpdateSelection(new List<Rect> { area }, all);
    }

    private static Rect? _drawArea;                        // Rahmen: erste Ecke↔Cursor
    private static List<Rect> _drawPieces;                // Fuß am Boden der Teile innen
    private static float _drawY;
    private static Texture2D _white;
    private static bool _drawLogged;
    private static readonly HashSet<Wgo> _tinted = new HashSet<Wgo>();
    /// <summary>
    /// Collider layers that Cands uses to build footprints.
    /// </summary>
    private static readonly int[] Layers = { 8, 16, 19 };

    // Alle Aufbauten der Zone, sonst alle Wgos der Szene; nur kopierbare Teile.
    private static IEnumerable<Wgo> Candidates() {
      IEnumerable<Wgo> src = null;
      try {
        BuildManager bm = LazySingleton<BuildManager>.Instance;
        WorldZone zone = bm != null ? bm.WorldZone : null;
        if (zone != null) src = zone.Wgos;
      } catch { }
      // Used when the build manager or its zone is missing or throws; ToList copies the source
      // before it is filtered.
      if (src == null) src = UnityEngine.Object.FindObjectsOfType<Wgo>();
      foreach (Wgo w in src.ToList()) {
        if (w == null || w.Data == null) continue;
        if (IsPiece(w.Data)) yield return w;
      }
    }

    /// <summary>
    /// Conveyor data qualifies only if not flagged non-removable, not a zombie_carousel id and
    /// listed as buildable in ALWAYS mode; other data qualifies as a workbench extension id, and
    /// any exception means no.
    /// </summary>
    internal static bool IsPiece(WgoData d) {
      try {
        if (d == null || d.isTempObject || string.IsNullOrEmpty(d.id)) return false;
        if (d is ConveyorWgoData) {
          if (d.GetGameResInt("conveyor_build_is_not_removable") > 0) return false;
          if (d.id.StartsWith("zombie_carousel")) return false;
          BuildingDef bd = null;
          GameBalance.Me.buildableWgos.TryGetValue(d.id, out bd);
          return bd != null && bd.buildingMode == BuildingDef.BuildingMode.ALWAYS;
        }
        return GameBalance.Me.IsWorkbenchExtensionId(d.id);
      } catch { return false; }
    }

    private static void Tint(List<Wgo> now) {
      var want = new HashSet<Wgo>(now);
      foreach (Wgo w in _tinted.ToList()) if (!want.Contains(w)) { try { if (w != null) w.SetSelectionTint(Color.white, 0f); } catch { } _tinted.Remove(w); }
      // HashSet.Add is true only for pieces not yet tinted, so each piece is tinted once rather
      // than every frame.
      foreach (Wgo w in now) if (_tinted.Add(w)) { try { w.SetSelectionTint(Color.green, 0.4f); } catch { } }
    }
    private static void ClearTint() {
      foreach (Wgo w in _tinted) { try { if (w != null) w.SetSelectionTint(Color.white, 0f); } catch { } }
      _tinted.Clear();
    }

    private static void Finish(List<Wgo> wgos) {
      var bp = new Blueprint { Name = null };            // Name wird abgefragt
      // Lage relativ zum kleinsten x und z der Auswahl.
      float ox = wgos.Min(w => w.Data.Position.x);
      float oz = wgos.Min(w => w.Data.Position.z);
      foreach (Wgo w in wgos) {
        WgoData d = w.Data;
        var p = new BpPiece { Id = d.id, X = Mathf.RoundToInt((d.Position.x - ox) * 100f),
                                         Y = Mathf.RoundToInt((d.Position.z - oz) * 80f) };
        // A negative rotation index is stored as zero.
        try { if (d.MainWgoPartData != null) p.R = Mathf.Max(0, d.MainWgoPartData.rotationIndex); }
        catch { }
        // Behälter: die Inhalts-Einstellung je Seite aus den Slots
        try {
          var chest = d is ConveyorWgoData ? ((ConveyorWgoData)d).ConveyorComponent as ConveyorChestComponent : null;
          if (chest != null)
            foreach (ConveyorChestSlotData s in chest.SlotsData)
              if (!string.IsNullOrEmpty(s.slotItemId)) {
                if (p.Filters == null) p.Filters = new Dictionary<string, string>();
                // The direction name is the key, so a later slot with the same direction
                // overwrites an earlier one.
                p.Filters[s.slotPosDirection.ToString()] = s.slotItemId;
              }
        } catch (Exception e) { Plugin.Log.LogWarning("Blueprint: could not read the filters of " + d.id + ": " + e.Message); }
        // Werkbank: die eingestellte Fertigung.
        try {
          var q = d.CraftComponent != null ? d.CraftComponent.CraftElementsQueue : null;
          if (q != null && q.Count > 0 && q[0] != null) {
            // Only the first queued craft is kept, with its count raised to at least one.
            p.CraftId = q[0].CraftId; p.CraftCount = Mathf.Max(1, q[0].Count); p.CraftInfinite = q[0].IsInfinite;
          }
        } catch { }
        bp.Pieces.Add(p);
      }
      // Rows sort by Y, then by X within a row.
      bp.Pieces.Sort((a, b) => a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
      // Disarming before the name prompt stops Tick and Draw from redrawing the frame while the
      // dialog is open.
      Armed = false;
      _drawArea = null;
      // A clipboard failure is only logged; LastText and the saved file are still written.
      Action<string> commit = name => {
        bp.Name = name;                                     // null oder Leer = kein Name
        string text = bp.Encode();
        try { GUIUtility.systemCopyBuffer = text; } catch (Exception e) { Plugin.Log.LogWarning("Blueprint: could not use the clipboard: " + e.Message); }
        Blueprint.LastText = text;
        string file = Blueprint.Save(bp, text);
        Plugin.Log.LogInfo("Blueprint: copied " + bp.Pieces.Count + " piece(s)" + (file != null ? " to " + file : "") + "; " +
          string.Join(", ", bp.Pieces.GroupBy(p => p.Id).Select(g => g.Key + " x" + g.Count()).ToArray()));
        Ui.Say(BpText.CopyDone(bp.Pieces.Count));
      };
      Action leaveMode = () => { if (Move.BuildModeActive()) { Move.EndBuildMode(); Move.ResetCursor(); Move.DisablePointer(); } };
      // Mit Controller ohne Namensabfrage fertigstellen
      bool ctrl = false;
      try { Rewired.Controller cc = Rewired.ReInput.isReady ? Rewired.ReInput.controllers.GetLastActiveController() : null;
        ctrl = cc != null && cc.type == Rewired.ControllerType.Joystick; } catch { }
      // With a joystick as the last active controller, the blueprint is committed without a name
      // and build mode is left at once; otherwise both actions go to the name prompt with a
      // date-based default.
      if (ctrl) { commit(null); leaveMode(); return; }         // kein Name; der Modus ist damit zu Ende
      BpLibrary.AskName(BpText.DefaultName(DateTime.Now), commit, leaveMode);
    }
  }
}
