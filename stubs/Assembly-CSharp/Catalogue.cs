// Stand-in for the game's catalogue (GameBalance): a small set of objects, what builds them,
// what they cost, what their removal gives back, items, crafts and world zones.
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

// The build modes of a definition and of the build layout share their numbering.
public enum BuildingMode { SimpleMoveNotRemoveMode, Default }

public class BuildingDef
{
    public enum BuildingMode { ALWAYS, ONLY_ON_PLACE }
    public enum BuildAreaChoosingType { None, PlaceFromAnotherPlace }

    public string id;
    public string wgoId;
    public BuildingMode buildingMode = BuildingMode.ONLY_ON_PLACE;
    public List<string> buildsIn = new List<string>();
    public List<NeedItemData> needs = new List<NeedItemData>();
    public OutputItems outputItems = new OutputItems();
    public List<LazyExpression> expressionAfterBuilding = new List<LazyExpression>();
    public BuildAreaChoosingType chooseCustomBuildAreaType;
    public string customBuildAreaId;
    internal bool unlocked = true;
}

public class BuildData
{
    private BuildData(BuildingDef def) { Definition = def; }

    public BuildingDef Definition { get; private set; }
    internal bool IsRemove { get { return Definition == null; } }
    public string WgoId { get { return Definition != null ? Definition.wgoId : null; } }
    public List<NeedItemData> NeedItems { get { return Definition != null ? Definition.needs.Select(n => new NeedItemData(n.id, n.count)).ToList() : new List<NeedItemData>(); } }

    public static BuildData GetDataForBuild(BuildingDef def) { return new BuildData(def); }
    public static BuildData GetDataForRemove() { return new BuildData(null); }
}

public class GameBalance
{
    public static GameBalance Me = Standard();

    public Dictionary<string, BuildingDef> buildableWgos = new Dictionary<string, BuildingDef>();
    public Dictionary<string, BuildingDef> removableWgos = new Dictionary<string, BuildingDef>();
    public List<BuildingDef> buildingDefs = new List<BuildingDef>();
    public Dictionary<string, WGODef> conveyorWgosCache = new Dictionary<string, WGODef>();
    internal readonly Dictionary<string, WGODef> wgoDefs = new Dictionary<string, WGODef>();
    internal readonly Dictionary<string, ItemDef> itemDefs = new Dictionary<string, ItemDef>();
    internal readonly Dictionary<string, CraftDefBase> crafts = new Dictionary<string, CraftDefBase>();
    internal readonly List<WorldZoneDef> zoneDefs = new List<WorldZoneDef>();

    internal T GetDef<T>(string id) where T : class
    {
        if (id == null) return null;
        if (typeof(T) == typeof(WGODef)) { WGODef d; return wgoDefs.TryGetValue(id, out d) ? d as T : null; }
        if (typeof(T) == typeof(WorldZoneDef)) return zoneDefs.FirstOrDefault(z => z.id == id) as T;
        return null;
    }

    internal ItemDef GetItemDef(string id)
    {
        ItemDef d;
        return itemDefs.TryGetValue(id, out d) ? d : new ItemDef { id = id };
    }

    internal CraftDefBase GetCraft(string id) { CraftDefBase c; return id != null && crafts.TryGetValue(id, out c) ? c : null; }

    public bool IsWorkbenchExtensionId(string id)
    {
        return wgoDefs.Values.Any(d => d.attachedWorkbenchExtensionIds.Contains(id));
    }

    public WGODef GetWorkbenchExtensionLogicDef(string id)
    {
        WGODef d;
        return id != null && wgoDefs.TryGetValue(id, out d) && d.attachedWorkbenchExtensionIds.Count > 0 ? d : null;
    }

    // --- building the catalogue ---

    private WGODef Obj(string id, float w, float d, int slots = 0)
    {
        var def = new WGODef { id = id, size = new Vector2(w, d), slots = slots };
        wgoDefs[id] = def;
        return def;
    }

    private BuildingDef Build(string wgoId, string desk, params NeedItemData[] needs)
    {
        var b = new BuildingDef { id = wgoId + "_p", wgoId = wgoId, buildsIn = new List<string> { desk }, needs = needs.ToList() };
        buildableWgos[wgoId] = b;
        buildingDefs.Add(b);
        return b;
    }

    private BuildingDef Removal(string wgoId, params ItemCount[] refund)
    {
        var r = new BuildingDef { id = wgoId + "_remove", wgoId = wgoId, outputItems = new OutputItems(refund) };
        removableWgos[wgoId] = r;
        return r;
    }

    private void Item(string id, ItemType type, bool fuel = false, bool undestroyable = false)
    {
        itemDefs[id] = new ItemDef { id = id, type = type, isFuel = fuel, undestroyable = undestroyable };
    }

    private static NeedItemData N(string id, int n) { return new NeedItemData(id, n); }
    private static ItemCount C(string id, int n) { return new ItemCount(id, n); }

    internal static GameBalance Standard()
    {
        var g = new GameBalance();
        foreach (var id in new[] { "wood", "stone", "iron", "plank", "nail", "clay", "flower" }) g.Item(id, ItemType.Resource);
        g.Item("coal", ItemType.Fuel, true);
        g.Item("log", ItemType.Fuel, true);
        g.Item("body", ItemType.Body);
        g.Item("zombie", ItemType.Zombie);
        foreach (var tool in new[] { "axe", "pickaxe", "hammer", "shovel", "sword", "armor" })
        {
            var type = (ItemType)Enum.Parse(typeof(ItemType), tool, true);
            g.Item(tool + "_0", type, false, true);
            g.Item(tool + "_1", type);
        }

        g.zoneDefs.Add(new WorldZoneDef { id = "base", builderId = "builder_desk", area = Rect.MinMaxRect(-20f, -20f, 20f, 20f) });
        g.zoneDefs.Add(new WorldZoneDef { id = "graveyard", builderId = "graveyard_desk", area = Rect.MinMaxRect(20f, -20f, 40f, 20f) });
        g.zoneDefs.Add(new WorldZoneDef { id = "factory", builderId = "mf_desk", area = Rect.MinMaxRect(-40f, -20f, -20f, 20f) });

        // The base: desks, chests, furnaces, a workbench and its extension, a garden, work spots.
        g.Obj("builder_desk", 2f, 1f);
        g.Obj("kl_clerk_desk", 2f, 1f);
        g.Build("kl_clerk_desk", "builder_desk", N("wood", 2));
        g.Removal("kl_clerk_desk", C("wood", 1));
        g.Obj("chest_1", 1f, 1f, 4);
        g.Build("chest_1", "builder_desk", N("wood", 2));
        g.Removal("chest_1", C("wood", 1));
        g.Obj("chest_2_place", 1f, 1f);
        g.Obj("chest_2", 1f, 1f, 8);
        g.Build("chest_2_place", "builder_desk", N("wood", 3), N("iron", 1));
        g.Removal("chest_2_place", C("wood", 3), C("iron", 1));
        g.Removal("chest_2", C("wood", 2));
        var f1 = g.Obj("furnace_1", 2f, 1f, 2); f1.crafts = true;
        g.Build("furnace_1", "builder_desk", N("stone", 3));
        g.Removal("furnace_1", C("stone", 2));
        g.Obj("furnace_2_place", 2f, 1f);
        var f2 = g.Obj("furnace_2", 2f, 1f, 3); f2.crafts = true;
        g.Build("furnace_2_place", "builder_desk", N("stone", 4), N("iron", 2));
        g.Removal("furnace_2_place", C("stone", 4), C("iron", 2));
        g.Removal("furnace_2", C("stone", 3));
        g.Obj("furnace_3_place", 2f, 1f);
        var f3 = g.Obj("furnace_3", 2f, 1f, 4); f3.crafts = true;
        g.Build("furnace_3_place", "builder_desk", N("stone", 6), N("iron", 4)).unlocked = false;
        var wb = g.Obj("workbench", 2f, 1f); wb.crafts = true;
        wb.attachedWorkbenchExtensionIds.Add("workbench_vise");
        g.Build("workbench", "builder_desk", N("wood", 4));
        g.Removal("workbench", C("wood", 2));
        g.Obj("workbench_vise", 1f, 1f);
        g.Build("workbench_vise", "builder_desk", N("iron", 1));
        g.Removal("workbench_vise", C("iron", 1));
        g.Obj("statue_old", 1f, 1f);
        g.Removal("statue_old", C("stone", 1));
        var garden = g.Obj("garden_bed", 3f, 3f, 4);
        garden.node = "scarecrow_on_stick";
        garden.nodeAt = new Vector3(1f, 0f, 1f);
        g.Obj("builder_clay_sand", 2f, 2f);
        g.Obj("clay_zombie_crafter", 1f, 1f).crafts = true;
        g.Obj("porter_station", 1f, 1f);
        var zombie = g.Obj("zombie", 1f, 1f); zombie.zombie = true; zombie.rotatable = false;

        // The graveyard: layouts with a build area for graves, graves and empty grave places.
        var layoutIds = new[] { "graveyard_module_1", "graveyard_module_2" };
        foreach (var id in layoutIds)
        {
            g.Obj(id, 4f, 4f).rotatable = false;
            var b = g.Build(id, "graveyard_desk", N("stone", 2));
            b.customBuildAreaId = "graves";
            var r = g.Removal(id, C("stone", 1));
            r.chooseCustomBuildAreaType = BuildingDef.BuildAreaChoosingType.PlaceFromAnotherPlace;
        }
        g.Obj("grave_empty_place", 1f, 1f).wgoGroup = "graves_place";
        g.Build("grave_empty_place", "graveyard_desk");
        g.buildableWgos["grave_empty_place"].id = "grave_empty_place_p";
        g.Removal("grave_empty_place");
        var grave = g.Obj("grave_stone", 1f, 1f, 2); grave.wgoGroup = "graves";
        g.Removal("grave_stone", C("stone", 1)).expressionAfterBuilding.Add(new LazyExpression("graveyard_quality-5"));
        g.Obj("graveyard_desk", 2f, 1f);

        // The underground factory: belts, a chest with slot filters, machines with crafts.
        g.Obj("mf_desk", 2f, 1f);
        foreach (var id in new[] { "conveyor_belt", "conveyor_chest", "mf_sawmill", "mf_kiln", "conveyor_start" })
        {
            var d = g.Obj(id, id == "mf_sawmill" || id == "mf_kiln" ? 2f : 1f, 1f, id == "conveyor_chest" ? 4 : id.StartsWith("mf_") ? 2 : 0);
            d.conveyor = true;
            d.crafts = id.StartsWith("mf_");
            g.conveyorWgosCache[id] = d;
            g.Removal(id, C("plank", 1));
            if (id == "conveyor_start") continue;
            var b = g.Build(id, "mf_desk", id == "conveyor_belt" ? new[] { N("plank", 1) } : id == "conveyor_chest" ? new[] { N("plank", 2), N("nail", 1) } : new[] { N("plank", 3), N("iron", 1) });
            b.buildingMode = BuildingDef.BuildingMode.ALWAYS;
        }
        g.wgoDefs["mf_sawmill"].hardCell = "conveyor_start";
        g.wgoDefs["mf_sawmill"].rotatable = false;
        g.buildableWgos["mf_kiln"].unlocked = false;
        g.crafts["plank"] = new CraftDefBase("plank", 4, new OutputItems(C("plank", 2)), N("wood", 1));
        g.crafts["brick"] = new CraftDefBase("brick", 6, new OutputItems(C("stone", 1)), N("clay", 2));
        g.crafts["iron_bar"] = new CraftDefBase("iron_bar", 5, new OutputItems(C("iron", 1)), N("coal", 1), N("stone", 2));
        return g;
    }
}
