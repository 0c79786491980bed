// Stand-in for the game's build mode: the manager that opens it from a desk, the controller that
// moves the pointer after the cursor, the build pointer (cells checked for overlaps, placing on a
// click, the cost taken unless waived), the conveyor pointer for factory pieces and the remove
// pointer. Screen and world are tied by a fixed top-down camera: 40 pixels a cell, the screen
// centre over the world origin.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using UnityEngine;

public static class CameraSystem
{
    internal const float PixelsPerCell = 40f;

    public static Vector3 WorldToScreenPoint(Vector3 w)
    {
        return new Vector3(Screen.width / 2f + w.x * PixelsPerCell, Screen.height / 2f + w.z * PixelsPerCell, 0f);
    }

    internal static Vector3 ScreenToWorldPoint(Vector3 s)
    {
        return new Vector3((s.x - Screen.width / 2f) / PixelsPerCell, 0f, (s.y - Screen.height / 2f) / PixelsPerCell);
    }
}

public class CameraController : MonoBehaviour
{
    internal static CameraController Instance { get; private set; }
    public Transform Target { get; private set; }

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTargetInstant(Transform target, bool snap) { Target = target; }
}

public enum CursorType { Default, Build, MoveBuilding }

public static class CursorController
{
    internal static readonly List<CursorType> Stack = new List<CursorType>();
    internal static void Add(CursorType t) { Stack.Add(t); }
    public static void RemoveAllWithType(CursorType t) { Stack.RemoveAll(x => x == t); }
}

public class BuildGrid3D
{
    internal int cleared;
    public void Clear() { cleared++; }
}

public class BuildLayout
{
    public BuildGrid3D BuildGrid3D { get; } = new BuildGrid3D();
    internal List<Rect> selection = new List<Rect>(), outlines = new List<Rect>();

    public void UpdateSelection(List<Rect> areas, List<Rect> outlines)
    {
        selection = areas;
        this.outlines = outlines;
    }

    private void UpdateBuildingMode() { }
}

// One cell of a pointer's footprint: it asks physics what stands in it.
public class BuildSelectionCell : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] overlapColliders, int mask)
    {
        return Physics.OverlapBoxNonAlloc(center, halfExtents, overlapColliders, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
    }
}

public abstract class BuildPointerObject : MonoBehaviour
{
    protected BuildData buildData;
    protected List<NeedItemData> needs;
    protected List<Inventory> inventories;
    protected Vector3 pos;

    internal virtual void Init(BuildData data, List<NeedItemData> needs, List<Inventory> inventories)
    {
        buildData = data;
        this.needs = needs ?? new List<NeedItemData>();
        this.inventories = inventories ?? new List<Inventory>();
    }

    internal abstract void MoveTo(Vector3 p);
    internal virtual void Off() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool TryDoBuildAction() { return false; }
}

public class WgoBuildPointer : BuildPointerObject
{
    private Func<bool> canTakeResources;
    private Action takeResourcesAction;
    private BuildingDef buildingDef;
    private bool shownAsActive;
    private bool cachedHasCoveredFullCoverSoftArea;
    private bool cachedFullCoverSoftSlotFree = true;
    private BuildArea cachedFullCoverSoftArea;
    private int overlapMask = 1 << Wgo.Layer;
    private Wgo target;
    private List<BuildSelectionCell> cells = new List<BuildSelectionCell>();
    private Vector3 offset = Vector3.zero;
    private int rotation;
    private readonly HashSet<PreSetModuleBuildView> preSetViews = new HashSet<PreSetModuleBuildView>();
    private static readonly Collider[] Hits = new Collider[32];

    public Wgo Target { get { return target; } }
    internal bool ShownAsActive { get { return shownAsActive; } }
    public BuildingDef Def { get { return buildingDef; } }
    internal Vector3 Pos { get { return pos; } }
    internal int Rotation { get { return rotation; } }

    private HashSet<PreSetModuleBuildView> PreSetModuleBuildViews { get { return preSetViews; } }

    private Vector2 Size { get { return Wgo.Footprint(buildingDef != null ? GameBalance.Me.GetDef<WGODef>(buildingDef.wgoId) : null, rotation); } }

    private Bounds WorldRoundedBounds
    {
        get { var s = Size; return new Bounds(pos + offset + new Vector3(0f, 1f, 0f), new Vector3(s.x, 2f, s.y)); }
    }

    internal override void Init(BuildData data, List<NeedItemData> needs, List<Inventory> inventories)
    {
        base.Init(data, needs, inventories);
        buildingDef = data.Definition;
        SetTarget(buildingDef);
    }

    public bool HasRotation()
    {
        var def = buildingDef != null ? GameBalance.Me.GetDef<WGODef>(buildingDef.wgoId) : null;
        return def != null && def.rotatable;
    }

    // Shows what is being placed and sets how its cost is checked and taken: the bag first,
    // then the desk's stores.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(BuildingDef def)
    {
        if (target != null) Destroy(target.gameObject);
        var preview = new WgoData(def.wgoId) { isTempObject = true };
        preview.MainWgoPartData.rotationIndex = rotation;
        target = Wgo.Spawn(preview);
        target.transform.SetParent(transform, false);
        var cost = buildData.NeedItems;
        canTakeResources = () => Stocks().HasItemsById(cost, 1, null);
        takeResourcesAction = () => Stocks().Take(cost);
    }

    private MultiInventory Stocks() { return BuildManager.Stocks(inventories); }

    internal void Turn()
    {
        if (!HasRotation()) return;
        rotation = (rotation + 1) % 4;
        if (target != null && target.Data != null) target.Data.MainWgoPartData.rotationIndex = rotation;
    }

    // Snaps a point to the cells so that the footprint covers whole cells.
    internal Vector3 Snap(Vector3 p)
    {
        var s = Size;
        float x = Mathf.RoundToInt(s.x) % 2 == 1 ? Mathf.Round(p.x) : Mathf.Floor(p.x) + 0.5f;
        float z = Mathf.RoundToInt(s.y) % 2 == 1 ? Mathf.Round(p.z) : Mathf.Floor(p.z) + 0.5f;
        return new Vector3(x, 0f, z);
    }

    internal override void MoveTo(Vector3 p)
    {
        pos = p;
        transform.position = p;
    }

    // Every cell of the footprint must be free and inside the desk's zone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSelectionCellsState()
    {
        foreach (var c in cells) if (c != null) Destroy(c.gameObject);
        cells.Clear();
        var s = Size;
        var zone = BuildManager.Instance != null ? BuildManager.Instance.WorldZone : null;
        bool ok = true;
        for (int i = 0; i < Mathf.RoundToInt(s.x); i++)
            for (int j = 0; j < Mathf.RoundToInt(s.y); j++)
            {
                var at = pos + offset + new Vector3(i - (s.x - 1f) / 2f, 0f, j - (s.y - 1f) / 2f);
                var go = new GameObject("Cell");
                go.transform.SetParent(transform, false);
                go.transform.position = at + new Vector3(0f, 1f, 0f);
                var cell = go.AddComponent<BuildSelectionCell>();
                cells.Add(cell);
                if (cell.OverlapBoxNonAlloc(go.transform.position, BuildConsts.CASTING_BOX_HALF_EXTENTS, Hits, overlapMask) > 0) ok = false;
                if (zone != null && zone.Data.Definition != null && !zone.Data.Definition.area.Contains(new Vector2(at.x, at.z))) ok = false;
            }
        shownAsActive = ok;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryDoBuildAction() { return Place(); }

    protected bool Place()
    {
        if (!shownAsActive) { GameMessages.Show(LLBase.L("cant_build_here")); return false; }
        if (!canTakeResources()) { GameMessages.Show(LLBase.L("not_enough")); return false; }
        var data = MakeData(buildingDef.wgoId);
        data.MainWgoPartData.rotationIndex = rotation;
        data.Position = pos + offset;
        MainGame.WorldData.AddWgoData(data);
        takeResourcesAction();
        BuildManager.Instance.Built(this);
        return true;
    }

    protected virtual WgoData MakeData(string id) { return new WgoData(id); }
}

public class ConveyorBuildPointer : WgoBuildPointer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryDoBuildAction() { return Place(); }

    protected override WgoData MakeData(string id) { return new ConveyorWgoData(id); }
}

// Removal: the object under the cursor is selected when the game lets it go.
public class RemovePointer : BuildPointerObject
{
    private static UnityEngine.Object currentRemovingSelection;
    private static Dictionary<UnityEngine.Object, Rect> markedForRemovingObjectRects = new Dictionary<UnityEngine.Object, Rect>();
    private BuildingDef currentSelectedBuildingDef;
    private readonly List<Wgo> unDestroyable = new List<Wgo>();
    private static readonly Vector3 Probe = new Vector3(0.2f, 2f, 0.2f);

    internal static Wgo Selected { get { return currentRemovingSelection as Wgo; } }

    internal override void MoveTo(Vector3 p)
    {
        pos = p;
        transform.position = p;
        UpdateHoverFromOverlapCenter(p);
        UpdateSelectionRect();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHoverFromOverlapCenter(Vector3 overlapCenter)
    {
        currentRemovingSelection = null;
        currentSelectedBuildingDef = null;
        var hits = Physics.OverlapBox(overlapCenter + new Vector3(0f, 1f, 0f), Probe, Quaternion.identity,
            (1 << Wgo.Layer) | (1 << Wgo.DecorLayer) | (1 << Wgo.AreaLayer), QueryTriggerInteraction.Collide);
        foreach (var c in hits.OrderBy(h => h.isTrigger ? 1 : 0))
        {
            var w = c.GetComponentInParent<Wgo>();
            if (w == null || w.Data == null || w.Data.isTempObject) continue;
            if (!w.IsBuildRemovable()) continue;
            currentRemovingSelection = w;
            GameBalance.Me.removableWgos.TryGetValue(w.Data.id, out currentSelectedBuildingDef);
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSelectionRect()
    {
        var w = currentRemovingSelection as Wgo;
        if (w == null) return;
        var p = w.transform.position;
        markedForRemovingObjectRects[w] = new Rect(p.x - 0.5f, p.z - 0.5f, 1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPointerDisable()
    {
        currentRemovingSelection = null;
        markedForRemovingObjectRects.Clear();
    }

    internal override void Off() { OnPointerDisable(); }

    private void UpdateUnDestroyableRemovables()
    {
        unDestroyable.Clear();
        foreach (var w in FindObjectsOfType<Wgo>())
            if (w.Data != null && !w.Data.isTempObject && !w.IsBuildRemovable()) unDestroyable.Add(w);
    }

    // Removes the selected object; the definition's after-effects run on its data.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryDoBuildAction()
    {
        var w = currentRemovingSelection as Wgo;
        if (w == null || !w.IsBuildRemovable()) return false;
        var def = currentSelectedBuildingDef;
        var data = w.Data;
        if (!w.DoBuildRemove()) return false;
        if (def != null) foreach (var e in def.expressionAfterBuilding) e.EvaluateBool(data);
        currentRemovingSelection = null;
        return true;
    }
}

public class BuildPointer
{
    private BuildPointerObject pointerObject;
    private Vector3 pos;

    private BuildPointerObject PointerObject { get { return pointerObject; } }
    public BuildPointerObject Current { get { return pointerObject; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Enable(BuildData data, List<NeedItemData> needs, Vector3 position, List<Inventory> inventories)
    {
        Disable();
        var go = new GameObject("BuildPointer");
        if (data.IsRemove) pointerObject = go.AddComponent<RemovePointer>();
        else if (GameBalance.Me.conveyorWgosCache.ContainsKey(data.WgoId)) pointerObject = go.AddComponent<ConveyorBuildPointer>();
        else pointerObject = go.AddComponent<WgoBuildPointer>();
        pointerObject.Init(data, needs, inventories);
        UpdatePos(position);
    }

    public void Disable()
    {
        if (pointerObject == null) return;
        pointerObject.Off();
        UnityEngine.Object.Destroy(pointerObject.gameObject);
        pointerObject = null;
    }

    public void Rotate()
    {
        var w = pointerObject as WgoBuildPointer;
        if (w == null) return;
        w.Turn();
        UpdateAvailability();
    }

    internal Vector3 Snap(Vector3 world)
    {
        var w = pointerObject as WgoBuildPointer;
        return w != null ? w.Snap(world) : world;
    }

    private void UpdatePos(Vector3 p)
    {
        pos = p;
        if (pointerObject == null) return;
        pointerObject.MoveTo(p);
        UpdateAvailability();
        UpdateModulesLimitsWidget();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailability()
    {
        var w = pointerObject as WgoBuildPointer;
        if (w != null) w.UpdateSelectionCellsState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateModulesLimitsWidget() { }

    internal void Move(Vector3 p) { UpdatePos(p); }
}

// Build mode on the screen: the pointer follows the cursor; a click acts, Esc or a right click leaves.
[DefaultExecutionOrder(100)]
public class BuildController : MonoBehaviour
{
    private static BuildController cachedInstance;
    private BuildPointer buildPointer = new BuildPointer();
    private BuildLayout buildLayout = new BuildLayout();
    private Vector3 lastCursorPos;
    private Vector3 lastSnappedCursorPos;
    private List<BuildArea> fullCoverSoftBuildAreasCache = new List<BuildArea>();
    private bool active;

    public static BuildController Instance { get { return cachedInstance; } }
    public BuildLayout BuildLayout { get { return buildLayout; } }
    public bool IsBuildModeActive { get { return active; } }
    public BuildPointer Pointer { get { return buildPointer; } }

    private void Awake() { cachedInstance = this; }

    internal void Enable(BuildData data, List<NeedItemData> needs, List<Inventory> inventories)
    {
        active = true;
        MainGame.PlayerController.SetControlTakenType(TakenControlType.BuildMode, false);
        CursorController.Add(data.IsRemove ? CursorType.MoveBuilding : CursorType.Build);
        var centre = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        buildPointer.Enable(data, needs, CameraSystem.ScreenToWorldPoint(centre), inventories);
        var current = buildPointer.Current;
        if (CameraController.Instance != null && current != null) CameraController.Instance.SetTargetInstant(current.transform, true);
        UpdatePointerAtPos(centre, true);
        BuildingHUD.Show(true);
    }

    public void DisableBuildMode()
    {
        if (!active) return;
        active = false;
        buildPointer.Disable();
        CursorController.RemoveAllWithType(CursorType.Build);
        MainGame.PlayerController.SetControlTakenType(TakenControlType.BuildMode, true);
        BuildingHUD.Show(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePointerAtPos(Vector3 screenPos, bool instant)
    {
        lastCursorPos = screenPos;
        UpdatePointerObjectPosition(buildPointer.Snap(CameraSystem.ScreenToWorldPoint(screenPos)));
    }

    private void UpdatePointerObjectPosition(Vector3 world)
    {
        lastSnappedCursorPos = world;
        buildPointer.Move(world);
        UpdateFullCoverSoftBuildAreaHints();
        UpdateDockPointsHints(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFullCoverSoftBuildAreaHints()
    {
        fullCoverSoftBuildAreasCache = FindObjectsOfType<BuildArea>().ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDockPointsHints(bool force) { }

    // A click of the player in build mode; false when nothing was done.
    public bool Click()
    {
        if (!active || !LazyInput.IsInputActive() || buildPointer.Current == null) return false;
        return buildPointer.Current.TryDoBuildAction();
    }

    internal void Leave()
    {
        DisableBuildMode();
        if (BuildManager.Instance != null) BuildManager.Instance.Disable();
    }

    private void Update()
    {
        if (!active) return;
        if (LazyInput.GetKeyDown(GameKey.Back) || LazyInput.GetKeyDown(GameKey.RightClick)) { Leave(); return; }
        if (LazyInput.GetKeyDown(GameKey.Rotate)) buildPointer.Rotate();
        var mouse = Input.mousePosition;
        if (mouse != lastCursorPos)
        {
            lastCursorPos = mouse;
            UpdatePointerObjectPosition(buildPointer.Snap(CameraSystem.ScreenToWorldPoint(mouse)));
        }
        else if (buildPointer.Current is RemovePointer) buildPointer.Current.MoveTo(lastSnappedCursorPos);
    }
}

public class BuildManager : LazySingleton<BuildManager>
{
    private Wgo currentBuildDesk;
    private List<Inventory> additionalInventories = new List<Inventory>();
    private Func<List<Inventory>> getAdditionalInventories;
    private List<BuildData> buildDataList = new List<BuildData>();

    public WorldZone WorldZone { get; set; }
    internal Wgo Desk { get { return currentBuildDesk; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableBuildMode(Wgo desk, BuildData selectedBuildData, List<NeedItemData> needs, List<Inventory> inventories)
    {
        currentBuildDesk = desk;
        additionalInventories = inventories ?? new List<Inventory>();
        BuildController.Instance.Enable(selectedBuildData, needs, additionalInventories);
    }

    public void Disable()
    {
        currentBuildDesk = null;
        CursorController.RemoveAllWithType(CursorType.MoveBuilding);
    }

    internal void Built(WgoBuildPointer pointer) { }

    // The desk's build list: removal first, then every unlocked building the desk builds.
    private bool FormBuildData(Wgo desk)
    {
        if (desk == null || desk.Data == null) return false;
        currentBuildDesk = desk;
        buildDataList = new List<BuildData> { BuildData.GetDataForRemove() };
        foreach (var b in GameBalance.Me.buildingDefs)
            if (b.unlocked && b.buildsIn.Contains(desk.Data.id)) buildDataList.Add(BuildData.GetDataForBuild(b));
        return true;
    }

    internal List<BuildData> BuildList { get { return buildDataList; } }

    // The desk's stores: the chests of its zone.
    private void RefreshAdditionalInventories()
    {
        if (getAdditionalInventories == null)
        {
            var desk = currentBuildDesk;
            getAdditionalInventories = () => desk == null || desk.Data == null || desk.Data.WorldZoneData == null ? new List<Inventory>()
                : desk.Data.WorldZoneData.members.Where(d => d.id.StartsWith("chest_") && d.Inventory != null).Select(d => d.Inventory).ToList();
        }
        additionalInventories = getAdditionalInventories();
    }

    // The desk's build window, as the player opens it.
    public UIBuildingWindow OpenWindow(Wgo desk)
    {
        WorldZone zone;
        WorldZone = WgoExtensions.TryGetNearestBuilderWorldZone(desk, out zone) ? zone : null;
        currentBuildDesk = desk;
        getAdditionalInventories = null;
        RefreshAdditionalInventories();
        if (!FormBuildData(desk)) return null;
        var inventories = additionalInventories;
        var data = new UIBuildingWindowData(desk, MainGame.PlayerData, buildDataList,
            (bd, n) => EnableBuildMode(desk, bd, n, inventories),
            (bd, n) => bd.IsRemove || Stocks(inventories).HasItemsById(bd.NeedItems, 1, null), inventories);
        return UIBuildingWindow.Open(data, Stocks(inventories), WorldZone != null ? WorldZone.Data : null);
    }

    // The player's bag and belt with a desk's stores.
    internal static MultiInventory Stocks(List<Inventory> inventories)
    {
        var m = new MultiInventory(MainGame.PlayerData, true);
        foreach (var i in inventories) m.Add(i);
        return m;
    }
}

public static class WgoExtensions
{
    private static readonly Dictionary<WorldZoneData, WorldZone> Zones = new Dictionary<WorldZoneData, WorldZone>();

    // The zone a desk builds in: the one whose builder it is, else the one it stands in.
    internal static bool TryGetNearestBuilderWorldZone(Wgo builder, out WorldZone zone)
    {
        zone = null;
        var world = MainGame.WorldData;
        if (builder == null || builder.Data == null || world == null) return false;
        var data = world.zones.FirstOrDefault(z => z.Definition != null && z.Definition.builderId == builder.Data.id) ?? builder.Data.WorldZoneData;
        if (data == null) return false;
        if (!Zones.TryGetValue(data, out zone)) Zones[data] = zone = new WorldZone(data);
        return true;
    }
}
