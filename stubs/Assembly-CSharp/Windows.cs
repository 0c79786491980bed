// Stand-in for the game's windows: a desk's build window (its data, its widgets), a station's
// window on the window stack, the build-mode hint bar, messages and a choice dialog shown to the
// player, the inventory's Destroy and the player's interaction with objects. Nothing is drawn;
// the host program reads and presses what these hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UIBuildingWindow.Open first closes any current window, then makes one widget per build entry.
/// Each widget is titled through LLBase.L, marked affordable when canBuild is null or returns true,
/// and given an icon from GameSprites, which makes and caches one 4x4 white sprite per name. Choose
/// finds a widget by its title and closes the window before it calls onBuild. A station window
/// pushes itself as the active window, and popping it keeps HasAnyModalWindowOpened true for
/// another 0.3 unscaled seconds. GameDialog.Choose clears the buttons and callback before calling
/// the callback with the button's index, so that callback can show a new dialog. Destroy refuses
/// items marked not destroyable and otherwise takes the item's whole count. Interact opens a window
/// only when a collider under the object resolves back to it and its data is interactable.
/// </summary>
public class UIBuildingWindowData
{
    private Wgo desk;
    private PlayerData playerData;
    private List<BuildData> buildDataList;
    private Action<BuildData, List<NeedItemData>> onBuild;
    private Func<BuildData, List<NeedItemData>, bool> canBuild;
    private List<Inventory> additionalInventories;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public UIBuildingWindowData(Wgo desk, PlayerData playerData, List<BuildData> buildDataList, Action<BuildData, List<NeedItemData>> onBuild,
        Func<BuildData, List<NeedItemData>, bool> canBuild, List<Inventory> additionalInventories)
    {
        this.desk = desk;
        this.playerData = playerData;
        this.buildDataList = new List<BuildData>(buildDataList);
        this.onBuild = onBuild;
        this.canBuild = canBuild;
        this.additionalInventories = additionalInventories;
    }

    internal List<BuildData> Entries { get { return buildDataList; } }
    internal Action<BuildData, List<NeedItemData>> OnBuild { get { return onBuild; } }
    internal Func<BuildData, List<NeedItemData>, bool> CanBuild { get { return canBuild; } }
}

public class UIBuildingWidgetData
{
    private BuildData buildData;
    private string title;
    private bool affordable;
    private Action<BuildData, List<NeedItemData>> onBuild;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public UIBuildingWidgetData(BuildData buildData, MultiInventory inventory, Action<BuildData, List<NeedItemData>> onBuild,
        Func<BuildData, List<NeedItemData>, bool> canBuild, Action onHover, Action onUnhover, WorldZoneData zone)
    {
        this.buildData = buildData;
        this.onBuild = onBuild;
        title = buildData.IsRemove ? LLBase.L("remove") : LLBase.L(buildData.Definition.id);
        affordable = canBuild == null || canBuild(buildData, buildData.NeedItems);
    }

    internal BuildData Data { get { return buildData; } }
    internal string Title { get { return title; } }
    internal bool Affordable { get { return affordable; } }
    internal void Choose() { onBuild(buildData, buildData.NeedItems); }
}

public class UIBuildingWidget : MonoBehaviour
{
    private UIBuildingWidgetData data;
    private Image icon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Redraw(UIBuildingWidgetData data)
    {
        this.data = data;
        if (icon == null) icon = gameObject.AddComponent<Image>();
        icon.sprite = GameSprites.Get(data.Data.IsRemove ? "icon_remove" : "icon_" + data.Data.WgoId);
    }

    internal UIBuildingWidgetData Data { get { return data; } }
    internal Sprite Icon { get { return icon != null ? icon.sprite : null; } }
}

// The desk's window: one widget per entry of its build list.
public class UIBuildingWindow : MonoBehaviour
{
    public static UIBuildingWindow Current;
    internal readonly List<UIBuildingWidget> widgets = new List<UIBuildingWidget>();

    internal static UIBuildingWindow Open(UIBuildingWindowData data, MultiInventory stocks, WorldZoneData zone)
    {
        Close();
        var w = new GameObject("UIBuildingWindow").AddComponent<UIBuildingWindow>();
        foreach (var bd in data.Entries)
        {
            var wd = new UIBuildingWidgetData(bd, stocks, data.OnBuild, data.CanBuild, null, null, zone);
            var widget = new GameObject("UIBuildingWidget").AddComponent<UIBuildingWidget>();
            widget.transform.SetParent(w.transform, false);
            widget.Redraw(wd);
            w.widgets.Add(widget);
        }
        Current = w;
        return w;
    }

    public IEnumerable<string> Describe()
    {
        return widgets.Select(x => x.Data.Title + " [" + (x.Icon != null ? x.Icon.name : "-") + "]" + (x.Data.Affordable ? "" : " (not enough)"));
    }

    // Chooses an entry by its title; the window closes and build mode opens.
    public bool Choose(string title)
    {
        var widget = widgets.FirstOrDefault(x => x.Data.Title == title);
        if (widget == null) return false;
        Close();
        widget.Data.Choose();
        return true;
    }

    internal static void Close()
    {
        if (Current != null) Destroy(Current.gameObject);
        Current = null;
    }
}

internal static class GameSprites
{
    private static readonly Dictionary<string, Sprite> Loaded = new Dictionary<string, Sprite>();

    // A blank placeholder per icon name; the art is not here.
    public static Sprite Get(string name)
    {
        Sprite s;
        if (Loaded.TryGetValue(name, out s) && s != null) return s;
        s = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
        s.name = name;
        Loaded[name] = s;
        return s;
    }

    internal static void LoadAll()
    {
        foreach (var n in new[] { "icon_remove", "icon_move_hand", "icon_arrows_move", "icon_hammer" }) Get(n);
        foreach (var id in GameBalance.Me.wgoDefs.Keys) Get("icon_" + id);
    }
}

public class UICraftItemCellData
{
    private NeedItemData currentItem;

    // A recipe cell settles on the item it shows for a need.
    public UICraftItemCellData(NeedItemData need, MultiInventory stocks, object craft, float k, string text, object parent)
    {
        currentItem = new NeedItemData(need.id, need.count);
    }
}

internal class StationWindowData
{
    public Wgo wgo;
}

// A station's (or chest's) window.
public class UIStationWindow : MonoBehaviour
{
    private object data;
    private Component closeButton;
    private Canvas canvas;
    private bool shown;

    public bool IsShown { get { return shown; } }
    internal Wgo Station { get { var d = data as StationWindowData; return d != null ? d.wgo : null; } }

    internal static UIStationWindow Open(Wgo wgo)
    {
        var go = new GameObject("UIStationWindow", typeof(RectTransform));
        var w = go.AddComponent<UIStationWindow>();
        w.canvas = go.AddComponent<Canvas>();
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = new Vector2(800f, 600f);
        rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        var close = new GameObject("CloseButton", typeof(RectTransform));
        close.transform.SetParent(go.transform, false);
        var crt = (RectTransform)close.transform;
        crt.sizeDelta = new Vector2(40f, 40f);
        crt.localPosition = new Vector3(380f, 280f, 0f);
        close.AddComponent<Image>();
        var button = close.AddComponent<Button>();
        button.onClick.AddListener(w.Close);
        w.closeButton = button;
        w.data = new StationWindowData { wgo = wgo };
        w.shown = true;
        LazyWindowsStackController.Push(w);
        return w;
    }

    public void Close()
    {
        if (!shown) return;
        shown = false;
        LazyWindowsStackController.Pop(this);
        Destroy(gameObject);
    }
}

namespace LazyBearTechnology
{
    public class LazyWindowsStackController
    {
        private static object activeWindow;
        private static float closingUntil;

        public static object ActiveWindow { get { return activeWindow; } }

        // A closing window counts as open for the length of its close animation.
        public static bool HasAnyModalWindowOpened { get { return activeWindow != null || Time.unscaledTime < closingUntil; } }

        internal static void Push(object window) { activeWindow = window; }

        internal static void Pop(object window)
        {
            if (activeWindow != window) return;
            activeWindow = null;
            closingUntil = Time.unscaledTime + 0.3f;
        }
    }

    public static class LazyUI
    {
        public static T Get<T>() where T : UnityEngine.Object { return UnityEngine.Object.FindObjectOfType<T>(); }
    }
}

// The build-mode hint bar at the bottom right, with the exit hint in it.
public class BuildingHUD : MonoBehaviour
{
    private Component exitHint;
    private static BuildingHUD _hud;
    private GameObject bar;

    internal static BuildingHUD Make()
    {
        var go = new GameObject("BuildingHUD", typeof(RectTransform));
        go.AddComponent<Canvas>();
        var hud = go.AddComponent<BuildingHUD>();
        hud.bar = new GameObject("HintBar", typeof(RectTransform));
        hud.bar.transform.SetParent(go.transform, false);
        var rt = (RectTransform)hud.bar.transform;
        rt.sizeDelta = new Vector2(400f, 40f);
        rt.pivot = new Vector2(1f, 0f);
        rt.localPosition = new Vector3(Screen.width - 20f, 20f, 0f);
        var wrapper = new GameObject("ExitHintHolder", typeof(RectTransform));
        wrapper.transform.SetParent(hud.bar.transform, false);
        var hint = new GameObject("ExitHint", typeof(RectTransform));
        hint.transform.SetParent(wrapper.transform, false);
        hud.exitHint = hint.AddComponent<Image>();
        hud.bar.SetActive(false);
        _hud = hud;
        return hud;
    }

    internal static void Show(bool on) { if (_hud != null) _hud.bar.SetActive(on); }
}

// Messages the game shows the player for a few seconds.
public static class GameMessages
{
    public static readonly List<string> Shown = new List<string>();

    public static void Show(string text, float seconds = 3f)
    {
        Shown.Add(text);
        Console.WriteLine("[Message] " + text);
    }
}

// The game's choice dialog: a title, a text and buttons.
public static class GameDialog
{
    private static Action<int> _onChoice;

    public static string Title { get; private set; }
    public static string Text { get; private set; }
    public static string[] Buttons { get; private set; }
    public static bool IsOpen { get { return Buttons != null; } }

    public static void Show(string title, string text, string[] buttons, Action<int> onChoice)
    {
        Title = title;
        Text = text;
        Buttons = buttons;
        _onChoice = onChoice;
    }

    public static bool Choose(string button)
    {
        int i = Buttons == null ? -1 : Array.IndexOf(Buttons, button);
        if (i < 0) return false;
        var call = _onChoice;
        Buttons = null;
        _onChoice = null;
        if (call != null) call(i);
        return true;
    }
}

// The inventory screen's item actions: Destroy asks the item's definition first.
public class PlayerInventoryUIItemOpHandler
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnPlayerInvItemPressed2(Item item, Inventory from)
    {
        var def = item != null ? item.Definition : null;
        if (def == null) return false;
        if (def.CanNotBeDestroyed)
        {
            GameMessages.Show(LLBase.L("cant_destroy"));
            return false;
        }
        return TryDestroyItem(item, from);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryDestroyItem(Item item, Inventory from)
    {
        if (item.Definition.CanNotBeDestroyed) return false;
        return from.Take(item.id, item.value);
    }
}

// The player's use of an object: the targets are found from its colliders, then asked whether
// they can be used.
public class PlayerInteractionComponent : MonoBehaviour
{
    private Wgo wgoUnderInteraction;
    private UIStationWindow window;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetWgoTargetsFromColliders(Collider[] colliders, List<Wgo> wgoTargets)
    {
        foreach (var c in colliders)
        {
            var w = c != null ? c.GetComponentInParent<Wgo>() : null;
            if (w != null && !wgoTargets.Contains(w)) wgoTargets.Add(w);
        }
    }

    public UIStationWindow Interact(Wgo wgo)
    {
        var targets = new List<Wgo>();
        GetWgoTargetsFromColliders(wgo.GetComponentsInChildren<Collider>(), targets);
        if (!targets.Contains(wgo) || !wgo.Data.IsInteractable) return null;
        DoLeaveWgoInteraction();
        wgoUnderInteraction = wgo;
        window = UIStationWindow.Open(wgo);
        return window;
    }

    private void DoLeaveWgoInteraction()
    {
        if (window != null) window.Close();
        window = null;
        wgoUnderInteraction = null;
    }
}
