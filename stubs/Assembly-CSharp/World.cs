// Stand-in for the game's world data: every object (WgoData) in a scene list, looked up by its
// guid, with world zones, drops on the ground, workbench links, workers and game resources.
// Views (Wgo) are spawned for the data in Views.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using UnityEngine;

/// <summary>
/// WorldData keeps every WgoData in per-scene lists and finds one by a linear scan, either on
/// UniqueId or on the definition id, where the first match wins. AddWgoData does four things in
/// order. It appends the object to a scene, the first scene when none is given. It then puts the
/// object into the first zone whose area holds its x/z position, and spawns a view unless the
/// object is temporary. Last, for a conveyor machine whose definition names a hardCell, it adds
/// that belt to the right, half the machine's width plus 0.5 away, so a machine of width 2 gets its
/// belt at x+1.5. SGuid.New numbers guids from a counter stored big-endian in the last four bytes,
/// so the third guid after Restart prints as 00000000-0000-0000-0000-000000000003. A zombie
/// attached to a station becomes the station's worker and holds its first dock point, and
/// LazyExpression adds the signed number after the first + or - to the player's resource of that
/// name.
/// </summary>
public class SGuid
{
    private static int _next;

    public static readonly SGuid Empty = new SGuid(Guid.Empty);

    public SGuid(Guid guid) { Guid = guid; }

    public Guid Guid { get; private set; }
    public bool IsEmpty { get { return Guid == Guid.Empty; } }

    public static bool IsNullOrEmpty(SGuid id) { return id == null || id.IsEmpty; }

    // Guids are handed out in order, so a script's output reads the same on every run.
    internal static void Restart() { _next = 0; }

    public static SGuid New()
    {
        _next++;
        var b = new byte[16];
        BitConverter.GetBytes(_next).CopyTo(b, 12);
        Array.Reverse(b, 12, 4);
        return new SGuid(new Guid(b));
    }

    public override bool Equals(object obj) { var o = obj as SGuid; return o != null && o.Guid == Guid; }
    public override int GetHashCode() { return Guid.GetHashCode(); }
    public override string ToString() { return Guid.ToString(); }
}

public class ObjectLinkedToDefinition<T> where T : class
{
    public string id;
    public T Definition { get { return GameBalance.Me.GetDef<T>(id); } }
}

public class WGODef
{
    internal string id;
    public string wgoGroup = "";
    public List<string> attachedWorkbenchExtensionIds = new List<string>();
    internal Vector2 size = new Vector2(1f, 1f);
    internal int slots;
    internal bool rotatable = true;
    internal bool crafts;
    internal bool conveyor;
    internal bool zombie;
    public string node;            // a child node of the view (a garden's scarecrow)
    internal Vector3 nodeAt;
    internal string hardCell;      // a machine's own start belt, placed beside it
}

public class WorldZoneDef
{
    internal string id;
    public string builderId;
    public Rect area;
}

public class DockPointData
{
    internal SGuid occupiedBy;
    public void UnOccupy() { occupiedBy = null; }
}

public class WgoPartData
{
    public int rotationIndex;
    internal readonly List<DockPointData> dockPoints = new List<DockPointData> { new DockPointData() };

    public DockPointData GetOccupiedDockPointBy(SGuid who)
    {
        return dockPoints.FirstOrDefault(d => d.occupiedBy != null && d.occupiedBy.Equals(who));
    }
}

// String game resources of a zombie (which work spot he holds).
public class GameResStr
{
    private readonly Dictionary<string, string> values = new Dictionary<string, string>();

    public bool Has(string key) { return values.ContainsKey(key); }
    public string Get(string key, string fallback) { string v; return values.TryGetValue(key, out v) ? v : fallback; }
    public void Remove(string key) { values.Remove(key); }
}

public class WgoData : ObjectLinkedToDefinition<WGODef>
{
    public bool isTempObject;
    private Vector3 position;
    private bool interactable = true;
    private readonly Dictionary<string, int> res = new Dictionary<string, int>();
    private readonly List<SGuid> extensions = new List<SGuid>();
    private readonly List<SGuid> parents = new List<SGuid>();
    internal WgoData worker;

    public WgoData(string id)
    {
        this.id = id;
        UniqueId = SGuid.New();
        MainWgoPartData = new WgoPartData();
        var def = Definition;
        if (def != null && def.slots > 0) Inventory = new Inventory(id, def.slots);
        if (def != null && def.crafts) { CraftComponent = new CraftComponent(); CraftInventory = new Inventory(id + " craft", 8); }
    }

    public SGuid UniqueId { get; internal set; }
    public WgoPartData MainWgoPartData { get; internal set; }
    public Inventory Inventory { get; internal set; }
    public Inventory CraftInventory { get; internal set; }
    public CraftComponent CraftComponent { get; internal set; }
    public WorldZoneData WorldZoneData { get; internal set; }
    public string WorldId { get; set; } = "main";
    public WgoData Worker { get { return worker; } }

    // A view that exists follows its data's position.
    public Vector3 Position
    {
        get { return position; }
        set
        {
            position = value;
            var view = GameScene.GetWgoViewGlobal(UniqueId);
            if (view != null) view.transform.position = value;
        }
    }

    public bool IsInteractable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return interactable; }
        set { interactable = value; }
    }

    public IReadOnlyList<SGuid> AttachedWorkbenchExtensions { get { return extensions; } }
    public IReadOnlyList<SGuid> WorkbenchParents { get { return parents; } }
    public void AddWorkbenchExtension(SGuid id) { if (!extensions.Contains(id)) extensions.Add(id); }
    public void RemoveWorkbenchExtension(SGuid id) { extensions.Remove(id); }
    public void AddWorkbenchParent(SGuid id) { if (!parents.Contains(id)) parents.Add(id); }
    public void RemoveWorkbenchParent(SGuid id) { parents.Remove(id); }

    public void ClearWorker() { worker = null; }

    public int GetGameResInt(string key) { int v; return res.TryGetValue(key, out v) ? v : 0; }
    public void SetGameRes(string key, int value) { res[key] = value; }

    // Drops the items on the ground where the object stands.
    public List<Item> MakeDrop(List<Item> items)
    {
        var world = MainGame.WorldData;
        foreach (var i in items)
            if (i != null && !i.IsEmpty && world != null) world.Drop(position, i.id, i.value);
        return items;
    }
}

public enum ZombieType { Free, AttachedToWork, GoHome }

public class MovementComponent
{
    internal bool moving;
    public void ForceStop() { moving = false; }
}

public class ZombieWgoData : WgoData
{
    private SGuid attachedWgoDataUniqueId = SGuid.Empty;
    private WgoData attachedWgoData;
    private ZombieType zombieType = ZombieType.Free;
    private SGuid takenDockPointsParentSGuid;
    private Inventory porterInventory = new Inventory("porter", 2);
    private SGuid caretakerCurrentTargetUniqueId = SGuid.Empty;
    private SGuid caretakerCurrentMovementTargetUniqueId = SGuid.Empty;
    private readonly GameResStr resStr = new GameResStr();
    private readonly MovementComponent movement = new MovementComponent();
    internal readonly List<string> events = new List<string>();

    internal ZombieWgoData(string id) : base(id) { }

    public WgoData AttachedWgoData { get { return attachedWgoData; } }
    public ZombieType ZombieType { get { return zombieType; } }
    public Item CaretakerPortableItem { get; set; } = Item.Empty;
    public Item ZombieItem { get; set; } = Item.Empty;
    public GameResStr GameResStr { get { return resStr; } }
    public MovementComponent MovementComponent { get { return movement; } }
    public SGuid CaretakerTarget { get { return caretakerCurrentTargetUniqueId; } set { caretakerCurrentTargetUniqueId = value; } }

    public void FireEvent(string name) { events.Add(name); }
    public void SetDefaultAnimState() { movement.moving = false; }

    // Puts the zombie to work at a station: the station names him as its worker.
    public void AttachToWork(WgoData station)
    {
        attachedWgoData = station;
        attachedWgoDataUniqueId = station.UniqueId;
        zombieType = ZombieType.AttachedToWork;
        station.worker = this;
        takenDockPointsParentSGuid = station.UniqueId;
        station.MainWgoPartData.dockPoints[0].occupiedBy = UniqueId;
        IsInteractable = false;
    }

    public void UnAttachFromWgoData(bool goHome)
    {
        if (attachedWgoData != null && attachedWgoData.worker == this) attachedWgoData.worker = null;
        attachedWgoData = null;
        attachedWgoDataUniqueId = SGuid.Empty;
        zombieType = goHome ? ZombieType.GoHome : ZombieType.Free;
    }

    private void CaretakerTryStopOrderExecution()
    {
        movement.ForceStop();
        CaretakerPortableItem = Item.Empty;
    }

    // A porter goes back to the station he works for.
    private void CaretakerTryMoveToStation()
    {
        if (attachedWgoData == null) return;
        caretakerCurrentMovementTargetUniqueId = attachedWgoData.UniqueId;
        Position = attachedWgoData.Position + new Vector3(0f, 0f, -1f);
        movement.moving = true;
    }
}

// A factory piece: belts, chests with slot filters and machines.
public class ConveyorWgoData : WgoData
{
    internal ConveyorWgoData(string id) : base(id)
    {
        ConveyorComponent = id.Contains("chest") ? new ConveyorChestComponent() : new ConveyorComponent();
    }

    public ConveyorComponent ConveyorComponent { get; private set; }
    public List<SGuid> HardConnectedWGOs { get; } = new List<SGuid>();
}

public enum ConveyorDirection { Up, Right, Down, Left }

public class ConveyorComponent { }

public class ConveyorChestComponent : ConveyorComponent
{
    public List<ConveyorChestSlotData> SlotsData { get; } = new List<ConveyorChestSlotData>
    {
        new ConveyorChestSlotData { slotPosDirection = ConveyorDirection.Up },
        new ConveyorChestSlotData { slotPosDirection = ConveyorDirection.Right },
        new ConveyorChestSlotData { slotPosDirection = ConveyorDirection.Down },
        new ConveyorChestSlotData { slotPosDirection = ConveyorDirection.Left },
    };
}

public class ConveyorChestSlotData
{
    public string slotItemId;
    public ConveyorDirection slotPosDirection;
}

public class OrderBase
{
    private SGuid targetWgoUniqueId;
    public string what;

    public OrderBase(string what, SGuid target)
    {
        this.what = what;
        targetWgoUniqueId = target;
    }

    public SGuid Target { get { return targetWgoUniqueId; } }
}

public class WorldZoneData : ObjectLinkedToDefinition<WorldZoneDef>
{
    private List<OrderBase> orders = new List<OrderBase>();
    internal readonly List<WgoData> members = new List<WgoData>();

    internal WorldZoneData(string id) { this.id = id; }

    public List<OrderBase> Orders { get { return orders; } }

    public IEnumerable<WgoData> GetWgoDataByRect(Rect r)
    {
        return members.Where(d => r.Contains(new Vector2(d.Position.x, d.Position.z))).ToList();
    }

    public void NotifyWgoDataChanged() { }
}

public class WorldZone
{
    internal WorldZone(WorldZoneData data) { Data = data; }

    public WorldZoneData Data { get; private set; }

    public IEnumerable<Wgo> Wgos
    {
        get { return Data.members.Select(d => GameScene.GetWgoViewGlobal(d.UniqueId)).Where(w => w != null).ToList(); }
    }
}

public class GameSceneData
{
    internal string id;
    public List<WgoData> wgoDataList = new List<WgoData>();
}

public class GdPointsData
{
    internal readonly HashSet<string> points = new HashSet<string>();
    public object GetGDPointDataById(string id) { return points.Contains(id) ? id : null; }
}

public class Drop
{
    public Vector3 at;
    public string id;
    public int count;
}

public class WorldData
{
    public List<GameSceneData> gameSceneDataList = new List<GameSceneData> { new GameSceneData { id = "main" } };
    public GdPointsData gdPointsData = new GdPointsData();
    public readonly List<WorldZoneData> zones = new List<WorldZoneData>();
    public readonly List<Drop> drops = new List<Drop>();

    public IEnumerable<WgoData> All { get { return gameSceneDataList.SelectMany(s => s.wgoDataList); } }

    public WgoData GetWgoData(SGuid id) { return id == null ? null : All.FirstOrDefault(d => d.UniqueId.Equals(id)); }
    public WgoData GetWgoData(string id) { return All.FirstOrDefault(d => d.id == id); }

    // Puts a new object into a scene and its zone and spawns its view.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddWgoData(WgoData data, GameSceneData scene = null)
    {
        (scene ?? gameSceneDataList[0]).wgoDataList.Add(data);
        SaveFixContext.AssignWorldZoneLive(scene ?? gameSceneDataList[0], data);
        if (data.isTempObject) return;
        Wgo.Spawn(data);
        // A machine comes with its own start belt beside it, which can't be taken away.
        var def = data.Definition;
        var machine = data as ConveyorWgoData;
        if (def == null || def.hardCell == null || machine == null) return;
        var cell = new ConveyorWgoData(def.hardCell) { Position = data.Position + new Vector3(def.size.x / 2f + 0.5f, 0f, 0f) };
        cell.SetGameRes("conveyor_build_is_not_removable", 1);
        machine.HardConnectedWGOs.Add(cell.UniqueId);
        AddWgoData(cell, scene);
    }

    public void RemoveWgoDataFromGameScene(WgoData data, bool destroyView)
    {
        foreach (var s in gameSceneDataList) s.wgoDataList.Remove(data);
        if (data.WorldZoneData != null) data.WorldZoneData.members.Remove(data);
        if (data is ZombieWgoData) MainGame.ZombieSystemData.zombieOnSceneWgoIds.Remove(data.UniqueId);
        var view = GameScene.GetWgoViewGlobal(data.UniqueId);
        if (destroyView && view != null) UnityEngine.Object.Destroy(view.gameObject);
    }

    // The object becomes another kind (a finished site becomes its building); the view is made anew.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeWgoData(WgoData data, string newId)
    {
        var old = GameScene.GetWgoViewGlobal(data.UniqueId);
        if (old != null) UnityEngine.Object.Destroy(old.gameObject);
        data.id = newId;
        var def = data.Definition;
        int room = def != null ? def.slots : 0;
        if (room > 0 && data.Inventory == null) data.Inventory = new Inventory(newId, room);
        else if (data.Inventory != null) data.Inventory.Room = Math.Max(room, data.Inventory.Room);
        Wgo.Spawn(data);
    }

    internal void Drop(Vector3 at, string id, int count)
    {
        var d = drops.FirstOrDefault(x => x.id == id && (x.at - at).sqrMagnitude < 0.01f);
        if (d != null) d.count += count;
        else drops.Add(new Drop { at = at, id = id, count = count });
    }
}

// The game's live fix-ups of world zone membership.
public static class SaveFixContext
{
    private static void RemoveFromWorldZonesLive(GameSceneData scene, WgoData data)
    {
        if (data.WorldZoneData != null) data.WorldZoneData.members.Remove(data);
        data.WorldZoneData = null;
    }

    internal static void AssignWorldZoneLive(GameSceneData scene, WgoData data)
    {
        RemoveFromWorldZonesLive(scene, data);
        var world = MainGame.WorldData;
        var p = new Vector2(data.Position.x, data.Position.z);
        data.WorldZoneData = world == null ? null : world.zones.FirstOrDefault(z => z.Definition != null && z.Definition.area.Contains(p));
        if (data.WorldZoneData != null) data.WorldZoneData.members.Add(data);
    }
}

public class ZombieSystemData
{
    public List<SGuid> zombieOnSceneWgoIds = new List<SGuid>();

    private ZombieWgoData GetZombie(SGuid id) { return MainGame.WorldData.GetWgoData(id) as ZombieWgoData; }

    // The player picks the zombie up: it leaves the scene and is carried overhead.
    public void PutZombieFromGameSceneToStoreForPlayer(PlayerData player, ZombieWgoData zombie)
    {
        MainGame.WorldData.RemoveWgoDataFromGameScene(zombie, true);
        player.overheadItem = new Item("zombie", 1);
    }
}

public class ObservableVector3
{
    public Vector3 Value { get; set; }
}

public class PlayerData
{
    public string currentGameSceneId = "main";
    public Item overheadItem = Item.Empty;
    public ObservableVector3 position = new ObservableVector3();
    public Inventory toolBeltInventory = new Inventory("belt", 4);
    public readonly Dictionary<string, int> res = new Dictionary<string, int>();

    public Inventory Inventory { get; } = new Inventory("bag", 12);
    public Vector2 Direction { get; set; } = new Vector2(0f, -1f);
    public bool HasFreeOverheadSlot { get { return overheadItem == null || overheadItem.IsEmpty; } }
}

public enum TakenControlType { None, BuildMode, Window }

public class PlayerController
{
    public PlayerData PlayerData { get; internal set; }

    public void SetControlTakenType(TakenControlType type, bool release)
    {
    }
}

public class SaveSlotData
{
    public string slotName;
}

public class GameSave
{
    public WorldData worldData;
    public WorldData WorldData { get { return worldData; } }
}

// A removal or build effect: adds to one of the player's game resources ("name+n" / "name-n").
namespace LazyBearTechnology
{
    public class LazyExpression
    {
        internal readonly string text;

        internal LazyExpression(string text) { this.text = text; }

        public bool EvaluateBool(WgoData data)
        {
            int at = text.IndexOfAny(new[] { '+', '-' });
            var player = MainGame.PlayerData;
            if (at <= 0 || player == null) return false;
            string key = text.Substring(0, at);
            int n = int.Parse(text.Substring(at));
            int v;
            player.res.TryGetValue(key, out v);
            player.res[key] = v + n;
            return true;
        }
    }
}
