// Stand-in for the game's core: the running game (a world, a player, zombies, a save slot), its
// texts, its input layer (keys and gamepad actions read once a frame), and the boot that makes
// the game's objects. The host program boots it, builds a world and steps frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LazyBearTechnology;
using UnityEngine;

[DefaultExecutionOrder(-100)]
public class MainGame : MonoBehaviour
{
    // The plug-in reads the in-game state under both names.
    public enum GameState { Menu, Game, InGame = Game }

    public GameState gameState = GameState.Menu;
    private GameSave save;
    private SaveSlotData slot = new SaveSlotData();

    public static MainGame Instance { get; private set; }
    public static PlayerController PlayerController { get; private set; }
    public static PlayerData PlayerData { get { return PlayerController != null ? PlayerController.PlayerData : null; } }
    public static WorldData WorldData { get { return Instance != null && Instance.save != null ? Instance.save.worldData : null; } }
    public static ZombieSystemData ZombieSystemData { get; private set; }
    public static PlayerInventoryUIItemOpHandler InventoryUI { get; } = new PlayerInventoryUIItemOpHandler();

    public GameSave GameSave { get { return save; } }
    public SaveSlotData SaveSlotData { get { return slot; } }

    // Makes the game's lasting objects: the game itself, build mode, the camera, the HUD.
    public static MainGame Boot()
    {
        if (Instance != null) return Instance;
        var go = new GameObject("Game");
        UnityEngine.Object.DontDestroyOnLoad(go);
        Instance = go.AddComponent<MainGame>();
        go.AddComponent<BuildManager>();
        go.AddComponent<BuildController>();
        go.AddComponent<PlayerInteractionComponent>();
        go.AddComponent<CameraController>();
        UnityEngine.Object.DontDestroyOnLoad(BuildingHUD.Make().gameObject);
        AstarPath.active = new AstarPath();
        GameSprites.LoadAll();
        return Instance;
    }

    // A fresh world in a save slot.
    public void NewGame(string slotName)
    {
        CloseAll();
        SGuid.Restart();
        var world = new WorldData();
        foreach (var z in GameBalance.Me.zoneDefs) world.zones.Add(new WorldZoneData(z.id));
        foreach (var spot in new[] { "clay_zombie_", "sand_zombie_", "mine_zombie_", "sawmill_zombie_" })
            for (int i = 1; i <= 3; i++) world.gdPointsData.points.Add(spot + i);
        save = new GameSave { worldData = world };
        slot = new SaveSlotData { slotName = slotName };
        PlayerController = new PlayerController { PlayerData = new PlayerData() };
        ZombieSystemData = new ZombieSystemData();
        foreach (var w in FindObjectsByType<Wgo>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Destroy(w.gameObject);
        gameState = GameState.Game;
    }

    // Loads the slot again: the scene is made anew from the saved world, views and all.
    public void Load(string slotName)
    {
        CloseAll();
        var world = save.worldData;
        save = new GameSave { worldData = world };
        slot = new SaveSlotData { slotName = slotName };
        UnityEngine.SceneManagement.SceneManager.LoadScene("Game");
        foreach (var d in world.All.ToList()) if (!d.isTempObject) Wgo.Spawn(d);
        gameState = GameState.Game;
    }

    private static void CloseAll()
    {
        if (BuildController.Instance != null) BuildController.Instance.Leave();
        UIBuildingWindow.Close();
        var open = LazyWindowsStackController.ActiveWindow as UIStationWindow;
        if (open != null) open.Close();
    }

    // An object of the catalogue put into the world, as a new game or a save would hold it.
    public static WgoData Spawn(string id, Vector3 at, int rotation)
    {
        var def = GameBalance.Me.GetDef<WGODef>(id);
        WgoData data = def != null && def.zombie ? new ZombieWgoData(id) : def != null && def.conveyor ? new ConveyorWgoData(id) : new WgoData(id);
        data.MainWgoPartData.rotationIndex = rotation;
        data.Position = at;
        if (id.StartsWith("graveyard_module_2")) data.SetGameRes("lock_building_removal", 1);
        WorldData.AddWgoData(data);
        if (data is ZombieWgoData) ZombieSystemData.zombieOnSceneWgoIds.Add(data.UniqueId);
        return data;
    }

    private void Update() { LazyInput.Poll(); }
}

internal class LocalText
{
    public static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
    {
        // key: { en, ru }
        { "remove", new[] { "Remove", "Снести" } },
        { "not_enough", new[] { "Not enough materials.", "Не хватает материалов." } },
        { "cant_build_here", new[] { "Can't build here.", "Здесь строить нельзя." } },
        { "cant_remove", new[] { "This can't be removed.", "Это нельзя убрать." } },
        { "cant_destroy", new[] { "This item can't be destroyed.", "Этот предмет нельзя уничтожить." } },
        { "builder_desk", new[] { "Builder's desk", "Стол строителя" } },
        { "graveyard_desk", new[] { "Graveyard desk", "Стол кладбища" } },
        { "mf_desk", new[] { "Factory desk", "Стол фабрики" } },
        { "kl_clerk_desk", new[] { "Clerk's desk", "Стол клерка" } },
        { "chest_1", new[] { "Wooden chest", "Деревянный сундук" } },
        { "chest_2", new[] { "Sturdy chest", "Крепкий сундук" } },
        { "chest_2_place", new[] { "Sturdy chest", "Крепкий сундук" } },
        { "furnace_1", new[] { "Furnace", "Печь" } },
        { "furnace_2", new[] { "Furnace II", "Печь II" } },
        { "furnace_2_place", new[] { "Furnace II", "Печь II" } },
        { "furnace_3", new[] { "Furnace III", "Печь III" } },
        { "furnace_3_place", new[] { "Furnace III", "Печь III" } },
        { "workbench", new[] { "Workbench", "Верстак" } },
        { "workbench_vise", new[] { "Vise", "Тиски" } },
        { "statue_old", new[] { "Old statue", "Старая статуя" } },
        { "garden_bed", new[] { "Garden bed", "Грядка" } },
        { "graveyard_module_1", new[] { "Graveyard layout", "Разметка кладбища" } },
        { "graveyard_module_2", new[] { "Old graveyard layout", "Старая разметка кладбища" } },
        { "grave_stone", new[] { "Grave", "Могила" } },
        { "grave_empty_place", new[] { "Grave place", "Место под могилу" } },
        { "conveyor_belt", new[] { "Belt", "Лента" } },
        { "conveyor_chest", new[] { "Factory chest", "Сундук фабрики" } },
        { "conveyor_start", new[] { "Start belt", "Стартовая лента" } },
        { "mf_sawmill", new[] { "Sawmill", "Лесопилка" } },
        { "mf_kiln", new[] { "Kiln", "Обжиговая печь" } },
        { "zombie", new[] { "Zombie", "Зомби" } },
        { "axe_0", new[] { "Rusty axe", "Ржавый топор" } },
        { "axe_1", new[] { "Iron axe", "Железный топор" } },
        { "pickaxe_0", new[] { "Rusty pickaxe", "Ржавая кирка" } },
        { "hammer_0", new[] { "Rusty hammer", "Ржавый молот" } },
        { "shovel_0", new[] { "Rusty shovel", "Ржавая лопата" } },
        { "sword_0", new[] { "Rusty sword", "Ржавый меч" } },
        { "armor_0", new[] { "Rusty armor", "Ржавая броня" } },
    };
}

namespace LazyBearTechnology
{
    // The game's texts. A building's definition id (id + "_p") reads as its object's name.
    public static class LLBase
    {
        public static string CurrentLang { get; set; } = "en";
        public static bool IsCurrentLangLoaded { get { return !string.IsNullOrEmpty(CurrentLang); } }

        private static string Key(string key)
        {
            if (key == null) return null;
            if (LocalText.Table.ContainsKey(key)) return key;
            return key.EndsWith("_p") && LocalText.Table.ContainsKey(key.Substring(0, key.Length - 2)) ? key.Substring(0, key.Length - 2) : null;
        }

        public static bool HasL(string key) { return Key(key) != null; }

        public static string L(string key)
        {
            var k = Key(key);
            if (k == null) return key;
            var t = LocalText.Table[k];
            return CurrentLang != null && CurrentLang.StartsWith("ru") ? t[1] : t[0];
        }
    }

    public class LazySingleton<T> : MonoBehaviour where T : LazySingleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() { Instance = (T)this; }
    }

    // The game's input, read once a frame from the keyboard (through its bindings) and the pad.
    public class LazyInput
    {
        private static LazyInput instance = new LazyInput();
        private List<GameKey> pressedKeys = new List<GameKey>();
        private List<GameKey> holdedKeys = new List<GameKey>();
        private Vector2 direction;
        private bool active = true;
        private readonly HashSet<GameKey> waiting = new HashSet<GameKey>();
        private readonly List<GameKey> padPresses = new List<GameKey>();

        public static bool IsGamepadActive { get; set; }
        public static ControllerIconLibrary ControllerIconLibrary { get; } = new ControllerIconLibrary();
        public static GameBindings GameBindings { get; } = GameBindings.Default();

        // For the host: a gamepad action pressed (down for one frame).
        public static void PressPad(GameKey key) { instance.padPresses.Add(key); IsGamepadActive = true; }

        internal static void Poll()
        {
            var i = instance;
            i.pressedKeys.Clear();
            i.holdedKeys.Clear();
            i.waiting.RemoveWhere(k => !Held(k));
            if (!i.active) { i.padPresses.Clear(); return; }
            bool keyboard = Rewired.ReInput.KeyboardMapsOn();
            foreach (var b in GameBindings.keyBindings)
            {
                if (!keyboard || i.waiting.Contains(b.gameKey)) continue;
                if (Input.GetKey(b.keyCode) && !i.holdedKeys.Contains(b.gameKey)) i.holdedKeys.Add(b.gameKey);
                if (Input.GetKeyDown(b.keyCode) && !i.pressedKeys.Contains(b.gameKey)) i.pressedKeys.Add(b.gameKey);
            }
            foreach (var k in i.padPresses) { i.pressedKeys.Add(k); i.holdedKeys.Add(k); }
            i.padPresses.Clear();
        }

        private static bool Held(GameKey k)
        {
            return GameBindings.keyBindings.Any(b => b.gameKey == k && Input.GetKey(b.keyCode));
        }

        public static bool GetKeyDown(GameKey key) { return instance.pressedKeys.Contains(key); }
        public static bool GetKey(GameKey key) { return instance.holdedKeys.Contains(key); }
        public static void ClearKeyDown(GameKey key) { instance.pressedKeys.Remove(key); }
        public static void ClearKey(GameKey key) { instance.holdedKeys.Remove(key); }
        public static void ClearAllKeysDown() { instance.pressedKeys.Clear(); }
        public static void WaitForRelease(GameKey key) { instance.waiting.Add(key); }
        public static Vector2 GetDirection() { return instance.direction; }
        public static bool IsInputActive() { return instance.active; }
        public static void SetInputActivity(bool on) { instance.active = on; }
    }
}

public class Enumeration
{
    protected Enumeration(int id, string name)
    {
        Name = name;
    }

    internal string Name { get; private set; }

    public static T GetByStaticFieldName<T>(string name) where T : Enumeration
    {
        var f = typeof(T).GetField(name ?? "", BindingFlags.Public | BindingFlags.Static);
        return f != null ? f.GetValue(null) as T : null;
    }

    public override string ToString() { return Name; }
}

public class GameKey : Enumeration
{
    private GameKey(int id, string name) : base(id, name) { }

    public static readonly GameKey None = new GameKey(0, "None");
    public static readonly GameKey LeftClick = new GameKey(1, "LeftClick");
    public static readonly GameKey RightClick = new GameKey(2, "RightClick");
    public static readonly GameKey Back = new GameKey(3, "Back");
    public static readonly GameKey Rotate = new GameKey(4, "Rotate");
    public static readonly GameKey Up = new GameKey(5, "Up");
    public static readonly GameKey Down = new GameKey(6, "Down");
    public static readonly GameKey Left = new GameKey(7, "Left");
    public static readonly GameKey Right = new GameKey(8, "Right");
    public static readonly GameKey DpadUp = new GameKey(9, "DpadUp");
    public static readonly GameKey DpadDown = new GameKey(10, "DpadDown");
    public static readonly GameKey DpadLeft = new GameKey(11, "DpadLeft");
    public static readonly GameKey DpadRight = new GameKey(12, "DpadRight");
    public static readonly GameKey CharacterWindow = new GameKey(13, "CharacterWindow");
    public static readonly GameKey LeftTrigger = new GameKey(14, "LeftTrigger");
    public static readonly GameKey RightTrigger = new GameKey(15, "RightTrigger");
    public static readonly GameKey RightBumper = new GameKey(16, "RightBumper");
    public static readonly GameKey RightStick = new GameKey(17, "RightStick");
    public static readonly GameKey LeftStick = new GameKey(18, "LeftStick");
    public static readonly GameKey Fold = new GameKey(19, "Fold");
    public static readonly GameKey Inventory = new GameKey(20, "Inventory");
    public static readonly GameKey Map = new GameKey(21, "Map");
    public static readonly GameKey ChangeWeapon = new GameKey(22, "ChangeWeapon");
    public static readonly GameKey QuestTree = new GameKey(23, "QuestTree");
    public static readonly GameKey TechTree = new GameKey(24, "TechTree");
    public static readonly GameKey Inspirations = new GameKey(25, "Inspirations");
    public static readonly GameKey Plant = new GameKey(26, "Plant");
    public static readonly GameKey StartResurrection = new GameKey(27, "StartResurrection");
    public static readonly GameKey AlchemyBoost = new GameKey(28, "AlchemyBoost");
    public static readonly GameKey SaveImport = new GameKey(29, "SaveImport");
    public static readonly GameKey AcceptVendorDeal = new GameKey(30, "AcceptVendorDeal");
    public static readonly GameKey MoveAllItemsFromPlayer = new GameKey(31, "MoveAllItemsFromPlayer");
    public static readonly GameKey MoveAllItemsToPlayer = new GameKey(32, "MoveAllItemsToPlayer");
    public static readonly GameKey EndPrefight = new GameKey(33, "EndPrefight");
    public static readonly GameKey AttackFocus = new GameKey(34, "AttackFocus");
    public static readonly GameKey FoldAdditionalInfo = new GameKey(35, "FoldAdditionalInfo");
    public static readonly GameKey PrevSubTab = new GameKey(36, "PrevSubTab");
    public static readonly GameKey NextSubTab = new GameKey(37, "NextSubTab");
}

public enum GameKeyIconType { Default, Small }

public class ControllerIconLibrary
{
    // The glyph the game shows for a gamepad action.
    public static string GetIconId(GameKey key, GameKeyIconType type, bool small) { return key == null ? null : "(" + key.Name + ")"; }

    public string GetKeycodeString(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.Escape: return "Esc";
            case KeyCode.Mouse0: return "LMB";
            case KeyCode.Mouse1: return "RMB";
            default: return key.ToString();
        }
    }
}

public class KeyBinding
{
    public GameKey gameKey;
    public KeyCode keyCode;
}

public class GameBindings
{
    public List<KeyBinding> keyBindings = new List<KeyBinding>();

    internal static GameBindings Default()
    {
        var g = new GameBindings();
        void Bind(GameKey k, KeyCode c) { g.keyBindings.Add(new KeyBinding { gameKey = k, keyCode = c }); }
        Bind(GameKey.Back, KeyCode.Escape);
        Bind(GameKey.Rotate, KeyCode.R);
        Bind(GameKey.LeftClick, KeyCode.Mouse0);
        Bind(GameKey.RightClick, KeyCode.Mouse1);
        Bind(GameKey.Up, KeyCode.W);
        Bind(GameKey.Down, KeyCode.S);
        Bind(GameKey.Left, KeyCode.A);
        Bind(GameKey.Right, KeyCode.D);
        Bind(GameKey.Inventory, KeyCode.Tab);
        Bind(GameKey.CharacterWindow, KeyCode.C);
        Bind(GameKey.Map, KeyCode.M);
        return g;
    }
}

// A* Pathfinding's graph updates: asked for where something changed; there is no nav graph here to rescan.
public class AstarPath
{
    public static AstarPath active;

    /// <summary>
    /// In the A* Pathfinding Project, UpdateGraphs queues an update of the graphs inside the given
    /// object's bounds. This stub's body is empty, so a call changes no graph and has no effect.
    /// </summary>
    public void UpdateGraphs(Pathfinding.GraphUpdateObject o) { }
}

namespace Pathfinding
{
    public class GraphUpdateObject
    {
        public bool updatePhysics;

        /// <summary>
        /// The library's GraphUpdateObject keeps the given bounds to limit the update. This stub
        /// ignores the argument and stores nothing.
        /// </summary>
        public GraphUpdateObject(Bounds b) { }
    }
}

// Rewired, the game's input library: one player whose keyboard and mouse maps can be switched
// off, and the controller used last (the pad while it is active).
namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick }

    public abstract class Controller
    {
        public abstract ControllerType type { get; }
    }

    internal sealed class PlainController : Controller
    {
        private readonly ControllerType kind;
        public PlainController(ControllerType kind) { this.kind = kind; }
        public override ControllerType type { get { return kind; } }
    }

    public class ControllerMap
    {
        internal ControllerType controllerType;
        public bool enabled = true;
    }

    public class Player
    {
        internal readonly List<ControllerMap> maps = new List<ControllerMap>
        {
            new ControllerMap { controllerType = ControllerType.Keyboard },
            new ControllerMap { controllerType = ControllerType.Mouse },
            new ControllerMap { controllerType = ControllerType.Joystick },
        };

        public ControllerHelper controllers { get; }

        internal Player() { controllers = new ControllerHelper(this); }

        public class ControllerHelper
        {
            internal ControllerHelper(Player p) { maps = new MapHelper(p); }
            public MapHelper maps { get; }

            public class MapHelper
            {
                private readonly Player player;
                internal MapHelper(Player p) { player = p; }
                public IEnumerable<ControllerMap> GetAllMaps(ControllerType type) { return player.maps.Where(m => m.controllerType == type).ToList(); }
            }
        }
    }

    public static class ReInput
    {
        private static readonly Player Only = new Player();

        /// <summary>
        /// In Rewired, isReady stays false until its input manager has initialized. This stub
        /// always returns true.
        /// </summary>
        public static bool isReady { get { return true; } }
        public static PlayerHelper players { get; } = new PlayerHelper();
        public static ControllerHelper controllers { get; } = new ControllerHelper();

        internal static bool KeyboardMapsOn() { return Only.maps.Any(m => m.controllerType == ControllerType.Keyboard && m.enabled); }

        public class PlayerHelper
        {
            /// <summary>
            /// Rewired's AllPlayers also lists the System player. Here the list holds only the
            /// single player, and a new list is built on each read.
            /// </summary>
            public IList<Player> AllPlayers { get { return new List<Player> { Only }; } }
        }

        public class ControllerHelper
        {
            public Controller GetLastActiveController()
            {
                // Rewired returns the controller that last gave input, which can be null before
                // any input arrives. This stub never returns null. On each call it builds a new
                // controller whose type depends only on LazyInput.IsGamepadActive, which PressPad
                // sets to true.
                return new PlainController(LazyBearTechnology.LazyInput.IsGamepadActive ? ControllerType.Joystick : ControllerType.Keyboard);
            }
        }
    }
}
