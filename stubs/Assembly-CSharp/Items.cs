// Stand-in for the game's items, inventories, needs and crafts: plain data with room limits,
// stacking by id, and crafts queued in a station.
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Inventory keeps its stacks in the list of a container Item. Adding an item merges it into the
/// first stack with the same id, and a new id is refused once Room non-empty stacks exist. Take
/// checks the total first, then removes across stacks and deletes any stack that reaches zero.
/// MultiInventory sums counts over its inventories and takes each need from them in list order.
/// CraftComponent looks the craft id up in GameBalance.Me and queues an element with a count of at
/// least 1; the queue's head is the current craft, which finishes only when its ticks are above
/// zero.
/// </summary>
public enum ItemType { Resource, Fuel, Body, Axe, Pickaxe, Hammer, Shovel, Sword, Armor, Zombie }

public class ItemDef
{
    public string id;
    public ItemType type;
    public bool isFuel;
    internal bool undestroyable;

    // The inventory's Destroy asks this; rusty starting tools can't be destroyed.
    public bool CanNotBeDestroyed { get { return undestroyable; } }
}

public class Item
{
    public static readonly Item Empty = new Item(null, 0);

    public string id;
    internal int value;
    private readonly List<Item> inventory;

    public Item(string id, int count)
    {
        this.id = id;
        value = count;
    }

    // A container item: what an inventory holds lives in the list of its data item.
    internal Item(List<Item> contents)
    {
        inventory = contents;
    }

    public int Count { get { return value; } }
    public bool IsEmpty { get { return inventory == null && (string.IsNullOrEmpty(id) || value <= 0); } }
    public ItemDef Definition { get { return id == null ? null : GameBalance.Me.GetItemDef(id); } }
    public List<Item> Inventory { get { return inventory; } }

    public List<Item> RemoveAllItems()
    {
        if (inventory == null) return new List<Item>();
        var all = inventory.ToList();
        inventory.Clear();
        return all;
    }

    public override string ToString() { return id + "x" + value; }
}

public class ItemCount
{
    internal string id;
    internal int count;

    public ItemCount(string id, int count)
    {
        this.id = id;
        this.count = count;
    }

    public bool IsEmpty { get { return string.IsNullOrEmpty(id) || count <= 0; } }
    public override string ToString() { return id + "x" + count; }
}

public class NeedItemData
{
    public string id;
    public int count;

    public NeedItemData(string id, int count)
    {
        this.id = id;
        this.count = count;
    }

    public int GetCount(WgoData wgo) { return count; }
    public override string ToString() { return id + "x" + count; }
}

// An inventory: stacks of items, one stack per id, at most Room stacks.
public class Inventory
{
    internal int Room;
    private readonly Item data;

    internal Inventory(string name, int room)
    {
        Room = room;
        data = new Item(new List<Item>());
    }

    public Item Data { get { return data; } }
    public List<Item> Items { get { return data.Inventory; } }

    internal int CountOf(string id) { return Items.Where(i => i != null && i.id == id).Sum(i => i.value); }

    public bool CanAddItemToInventory(string id, int count)
    {
        return count > 0 && (Items.Any(i => i != null && i.id == id) || Items.Count(i => i != null && !i.IsEmpty) < Room);
    }

    public bool CanAddItemsToInventory(List<Item> items)
    {
        var ids = new HashSet<string>(Items.Where(i => i != null && !i.IsEmpty).Select(i => i.id));
        foreach (var i in items) if (i != null && !i.IsEmpty) ids.Add(i.id);
        return ids.Count <= Room;
    }

    public bool AddItemToInventory(Item item, object from, bool notify)
    {
        if (item == null || item.IsEmpty || !CanAddItemToInventory(item.id, item.value)) return false;
        var stack = Items.FirstOrDefault(i => i != null && i.id == item.id);
        if (stack != null) stack.value += item.value;
        else Items.Add(new Item(item.id, item.value));
        return true;
    }

    public bool AddItemsToInventory(List<Item> items)
    {
        if (!CanAddItemsToInventory(items)) return false;
        foreach (var i in items) if (i != null && !i.IsEmpty) AddItemToInventory(i, null, false);
        return true;
    }

    // Takes count items of an id; false (and nothing taken) when there are not enough.
    internal bool Take(string id, int count)
    {
        if (CountOf(id) < count) return false;
        foreach (var stack in Items.Where(i => i != null && i.id == id).ToList())
        {
            int t = Math.Min(count, stack.value);
            stack.value -= t;
            count -= t;
            if (stack.value <= 0) Items.Remove(stack);
            if (count == 0) break;
        }
        return true;
    }

    public void Clear() { Items.Clear(); }
    public void NotifyItemsRemoved(List<Item> items) { }
    public override string ToString() { return Items.Count == 0 ? "empty" : string.Join(", ", Items.Select(i => i.ToString())); }
}

// Several inventories counted as one: the player's bag (and belt) plus a desk's stores.
public class MultiInventory
{
    internal readonly List<Inventory> all = new List<Inventory>();

    public MultiInventory(PlayerData player, bool withBelt)
    {
        if (player == null) return;
        all.Add(player.Inventory);
        if (withBelt && player.toolBeltInventory != null) all.Add(player.toolBeltInventory);
    }

    public void Add(Inventory inv) { if (inv != null && !all.Contains(inv)) all.Add(inv); }

    internal int CountOf(string id) { return all.Sum(i => i.CountOf(id)); }

    public bool HasItemsById(List<NeedItemData> needs, int multiplier, object exclude)
    {
        return needs.GroupBy(n => n.id).All(g => CountOf(g.Key) >= g.Sum(n => n.count) * multiplier);
    }

    // Takes the needs from the inventories in order: the bag first, then the stores.
    internal bool Take(List<NeedItemData> needs)
    {
        if (!HasItemsById(needs, 1, null)) return false;
        foreach (var n in needs)
        {
            int left = n.count;
            foreach (var inv in all)
            {
                int t = Math.Min(left, inv.CountOf(n.id));
                if (t > 0) inv.Take(n.id, t);
                left -= t;
            }
        }
        return true;
    }
}

public class OutputItems
{
    private readonly List<ItemCount> items;

    public OutputItems(params ItemCount[] items) { this.items = items.ToList(); }

    public bool HasOutput() { return items.Count > 0; }
    public List<ItemCount> MakePreOutput(WgoData wgo, float k) { return items.Select(i => new ItemCount(i.id, i.count)).ToList(); }
}

public class CraftDefBase
{
    internal string id;
    internal int ticks;
    internal List<NeedItemData> needs = new List<NeedItemData>();
    private OutputItems outputItems;

    public CraftDefBase(string id, int ticks, OutputItems output, params NeedItemData[] needs)
    {
        this.id = id;
        this.ticks = ticks;
        outputItems = output;
        this.needs = needs.ToList();
    }
}

public class CraftElementBase
{
    private readonly CraftDefBase def;
    private readonly int count;
    private readonly bool infinite;
    private int progress;
    private List<ItemCount> preOutputItems;
    private List<ItemCount> preToWgoOnFinishItems;
    private List<Item> customCraftOutput;
    private List<Item> craftInput = new List<Item>();
    private List<Item> customItems;
    private List<Item> customOutputItems;

    public CraftElementBase(CraftDefBase def, int count, bool infinite)
    {
        this.def = def;
        this.count = count;
        this.infinite = infinite;
    }

    public string CraftId { get { return def.id; } }
    public int Count { get { return count; } }
    public bool IsInfinite { get { return infinite; } }
    public CraftDefBase Def { get { return def; } }
    public bool IsStarted { get { return craftInput.Count > 0; } }
    public bool IsFinished { get { return progress >= def.ticks && def.ticks > 0; } }
    public int ProgressTicks { get { return progress; } }
    public int TotalProgressTicks { get { return def.ticks; } }
    public List<NeedItemData> Requirements { get { return def.needs; } }

    // Loads what the craft takes in (the host's `craft` puts the input in at once).
    public void Load(IEnumerable<Item> input) { craftInput.AddRange(input); }
}

public class CraftComponent
{
    private List<CraftElementBase> craftElementsQueue = new List<CraftElementBase>();

    public List<CraftElementBase> CraftElementsQueue { get { return craftElementsQueue; } }
    public CraftElementBase CurrentCraftElement { get { return craftElementsQueue.FirstOrDefault(); } }

    public void Clear() { craftElementsQueue.Clear(); }

    // Queues a craft by its id; false when the station does not know it.
    public bool AddCraft(string craftId, int count, bool infinite)
    {
        var def = GameBalance.Me.GetCraft(craftId);
        if (def == null) return false;
        craftElementsQueue.Add(new CraftElementBase(def, Math.Max(1, count), infinite));
        return true;
    }

    public override string ToString()
    {
        return string.Join(", ", craftElementsQueue.Select(c => c.CraftId + "x" + c.Count + (c.IsInfinite ? " (infinite)" : "")));
    }
}
