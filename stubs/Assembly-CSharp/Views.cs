// Stand-in for the game's object views: one Wgo (a GameObject with box colliders sized from its
// definition, on the game's layers) per WgoData, removal the game's way, workbench reach, and
// the small components the plug-in looks for on views.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using UnityEngine;

/// <summary>
/// Spawn builds a GameObject on layer 8 for a WgoData and registers it in GameScene under the
/// data's guid. Unless the data is temporary, it adds a box collider sized from the definition's
/// footprint, with x and z swapped for odd rotation indexes (2x3 at rotation 1 becomes 3x2). That
/// collider is a trigger on layer 19 when the id starts with graveyard_module_. IsBuildRemovable
/// needs the id in removableWgos, no lock_building_removal resource, and no grave or grave place
/// found in the custom build area rect. DoBuildRemove detaches a zombie worker, drops the inventory
/// and refund, and removes hard-connected conveyor parts before the object itself. Workbench links
/// are found within 3 units on x and z.
/// </summary>
public class WgoPart
{
    internal WgoPart(WgoPartData data) { WgoPartData = data; }
    public WgoPartData WgoPartData { get; private set; }
}

public class Wgo : MonoBehaviour
{
    internal const int Layer = 8;
    internal const int AreaLayer = 19;
    internal const int DecorLayer = 17;

    private WgoData data;
    internal int widgetsDrawn;
    internal Color tint = Color.white;

    public WgoData Data { get { return data; } }
    public string Id { get { return data != null ? data.id : null; } }
    public WgoPart MainWgoPart { get { return data != null && data.MainWgoPartData != null ? new WgoPart(data.MainWgoPartData) : null; } }

    // The footprint in cells, turned with the rotation.
    internal static Vector2 Footprint(WGODef def, int rotation)
    {
        var s = def != null ? def.size : new Vector2(1f, 1f);
        return rotation % 2 == 1 ? new Vector2(s.y, s.x) : s;
    }

    // Makes the view of a data: a layout is a trigger area, everything else a solid box.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Wgo Spawn(WgoData data)
    {
        var def = data.Definition;
        var go = new GameObject(data.id);
        go.layer = Layer;
        go.transform.position = data.Position;
        var w = go.AddComponent<Wgo>();
        w.data = data;
        if (!data.isTempObject && def != null)
        {
            var size = Footprint(def, data.MainWgoPartData != null ? data.MainWgoPartData.rotationIndex : 0);
            bool layout = IsLayout(data.id);
            var box = new GameObject(layout ? "BuildArea" : "Collider");
            box.transform.SetParent(go.transform, false);
            box.layer = layout ? AreaLayer : Layer;
            var col = box.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 1f, 0f);
            col.size = new Vector3(size.x, 2f, size.y);
            col.isTrigger = layout;
            if (layout) box.AddComponent<BuildArea>().Id = data.id;
            if (def.node != null)
            {
                var node = new GameObject(def.node);
                node.layer = DecorLayer;
                node.transform.SetParent(go.transform, false);
                node.transform.localPosition = def.nodeAt;
                var nc = node.AddComponent<BoxCollider>();
                nc.center = new Vector3(0f, 1f, 0f);
                nc.size = new Vector3(0.6f, 2f, 0.6f);
            }
            if (def.attachedWorkbenchExtensionIds.Count > 0 || GameBalance.Me.IsWorkbenchExtensionId(data.id))
                new GameObject("Icons").AddComponent<ConditionalDrawer>().transform.SetParent(go.transform, false);
        }
        GameScene.Register(w);
        return w;
    }

    internal static bool IsLayout(string id) { return id != null && id.StartsWith("graveyard_module_"); }

    // The game lets a building go unless it is protected or something still stands in its area.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBuildRemovable()
    {
        if (data == null || !GameBalance.Me.removableWgos.ContainsKey(data.id)) return false;
        if (data.GetGameResInt("lock_building_removal") > 0) return false;
        return Occupants().Count == 0;
    }

    internal List<WgoData> Occupants()
    {
        var found = new List<WgoData>();
        Rect area;
        BuildingDef build;
        if (!TryGetCustomBuildAreaRect(out area) || data.WorldZoneData == null) return found;
        GameBalance.Me.buildableWgos.TryGetValue(data.id, out build);
        foreach (var d in data.WorldZoneData.GetWgoDataByRect(area))
            if (IsOccupyingWgoOnBuildArea(d, data.UniqueId, build, true)) found.Add(d);
        return found;
    }

    // Removes the object the game's way: its worker goes, its contents and refund drop.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DoBuildRemove()
    {
        if (data == null || data.GetGameResInt("conveyor_build_is_not_removable") > 0)
        {
            GameMessages.Show(LLBase.L("cant_remove"));
            return false;
        }
        var zombie = data.Worker as ZombieWgoData;
        if (zombie != null) zombie.UnAttachFromWgoData(false);
        DropItemsFromInventory();
        BuildingDef r;
        if (GameBalance.Me.removableWgos.TryGetValue(data.id, out r) && r.outputItems != null)
            DropItemsFromBuild(r.outputItems.MakePreOutput(data, 0f));
        foreach (var cell in (data as ConveyorWgoData)?.HardConnectedWGOs.ToList() ?? new List<SGuid>())
        {
            var c = MainGame.WorldData.GetWgoData(cell);
            if (c != null) MainGame.WorldData.RemoveWgoDataFromGameScene(c, true);
        }
        MainGame.WorldData.RemoveWgoDataFromGameScene(data, true);
        return true;
    }

    private bool TryGetCustomBuildAreaRect(out Rect area)
    {
        area = default(Rect);
        BuildingDef build;
        if (data == null || !GameBalance.Me.buildableWgos.TryGetValue(data.id, out build) || string.IsNullOrEmpty(build.customBuildAreaId)) return false;
        var s = Footprint(data.Definition, data.MainWgoPartData.rotationIndex);
        area = new Rect(data.Position.x - s.x / 2f, data.Position.z - s.y / 2f, s.x, s.y);
        return true;
    }

    // Graves and empty grave places occupy a graveyard layout's area.
    public static bool IsOccupyingWgoOnBuildArea(WgoData d, SGuid area, BuildingDef build, bool strict)
    {
        if (d == null || d.UniqueId.Equals(area)) return false;
        var def = d.Definition;
        return def != null && (def.wgoGroup == "graves" || def.wgoGroup == "graves_place");
    }

    public void DrawWidgets() { widgetsDrawn++; }

    public void SetSelectionTint(Color color, float strength) { tint = strength > 0f ? color : Color.white; }

    private void DropItemsFromBuild(List<ItemCount> items)
    {
        foreach (var i in items) if (i != null && !i.IsEmpty) MainGame.WorldData.Drop(transform.position, i.id, i.count);
    }

    private void DropItemsFromInventory()
    {
        if (data == null || data.Inventory == null) return;
        data.MakeDrop(data.Inventory.Data.RemoveAllItems());
    }
}

// The views in the scene, by the guid of their data.
public class GameScene
{
    private static readonly Dictionary<Guid, Wgo> Views = new Dictionary<Guid, Wgo>();

    internal static void Register(Wgo w) { Views[w.Data.UniqueId.Guid] = w; }

    public static Wgo GetWgoViewGlobal(SGuid id)
    {
        Wgo w;
        return id != null && Views.TryGetValue(id.Guid, out w) && w != null ? w : null;
    }
}

// The reach of a workbench: extensions within it link to the workbench.
public static class SpecialPhysicsCastUtils
{
    internal const float Reach = 3f;

    public static bool TryGetWgosIntersectedByBuffCollider(Wgo view, bool asWorkbench, out HashSet<Wgo> found)
    {
        found = new HashSet<Wgo>();
        if (view == null || view.Data == null) return false;
        var def = view.Data.Definition;
        foreach (var w in UnityEngine.Object.FindObjectsOfType<Wgo>())
        {
            if (w == view || w.Data == null || w.Data.isTempObject) continue;
            var p = w.transform.position - view.transform.position;
            if (new Vector2(p.x, p.z).magnitude > Reach) continue;
            var other = w.Data.Definition;
            bool match = asWorkbench ? def != null && def.attachedWorkbenchExtensionIds.Contains(w.Data.id)
                                     : other != null && other.attachedWorkbenchExtensionIds.Contains(view.Data.id);
            if (match) found.Add(w);
        }
        return found.Count > 0;
    }
}

public class ConditionalDrawer : MonoBehaviour
{
    internal WgoData parent;
    public void SubscribeToParentCraftStatusChanged(WgoData data) { parent = data; }
}

public static class WorkbenchAdditionWorldIconPresenter
{
    internal static int cleared;
    public static void Clear() { cleared++; }
}

public class BuildArea : MonoBehaviour
{
    public string Id { get; set; }
    public Collider Collider { get { return GetComponent<Collider>(); } }
}

public class PlacementBlockingArea : MonoBehaviour { }

public class ModuleSlotArea : MonoBehaviour { }

public class PreSetModuleBuildView
{
    internal Bounds bounds;
    public bool IsFullyInsideIn(Bounds b)
    {
        return b.min.x <= bounds.min.x && b.min.z <= bounds.min.z && b.max.x >= bounds.max.x && b.max.z >= bounds.max.z;
    }
}

public static class BuildConsts
{
    public static readonly Vector3 CASTING_BOX_HALF_EXTENTS = new Vector3(0.45f, 2f, 0.45f);
    public static readonly Vector2 CELL_SIZE = new Vector2(1f, 1f);
}

public static class VisualConsts
{
    public static readonly Vector3 XYZ_STEP = new Vector3(1f, 1f, 1f);
}
