// The host program's engine: it does what BepInEx, Unity and the player do for the plug-in.
// It boots the game stand-in, loads the plug-in (and any optional mod asked for) the way the
// Chainloader does, then runs typed commands, one a line, each followed by a frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

namespace GK2Host
{
    /// <summary>
    /// Every log line, every opened URL and every command's output goes into one buffer, and Run
    /// hands that buffer back and empties it, so output from the constructor waits until the first
    /// Run.
    /// </summary>
    public sealed class Host
    {
        // The optional assemblies the host can load before the plug-in, by the name a run asks for.
        public static readonly Dictionary<string, string> Optional = new Dictionary<string, string>
        {
            { "framework", "GK2.Framework" },
            { "shoppinglist", "GK2ShoppingList" },
            { "buildtools", "BuildTools" },
            { "linkedstorage", "LinkedStorage" },
            { "fullrefund", "FullBuildingRefund" },
        };

        /// <summary>
        /// Filled by the logger and URL hooks attached in the constructor and by Print; only Run
        /// clears it.
        /// </summary>
        private readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// Created on the first LoadPlugins call and reused, so the optional mods and the plug-in
        /// all sit as components on the same object.
        /// </summary>
        private GameObject _manager;

        /// <summary>
        /// The first plug-in component found in GK2MoveBuilding.dll; the config command reads and
        /// writes its Config.
        /// </summary>
        public BaseUnityPlugin Plugin { get; private set; }

        // Boots the game, loads the optional mods asked for, then the plug-in, and starts a game.
        public Host(string root, params string[] with)
        {
            Paths.SetGameRoot(root);
            // Both hooks are attached before MainGame.Boot, so lines logged and URLs opened during
            // the boot and while plug-ins load are kept too.
            BepInEx.Logging.Logger.Written += line => _out.AppendLine(line);
            Application.UrlOpened += url => _out.AppendLine("[OpenURL] " + url);
            MainGame.Boot();
            // Optional mods load before the plug-in, so their entries are already in
            // Chainloader.PluginInfos when the plug-in's component is added.
            foreach (var name in with) LoadMod(name);
            // First() throws if the assembly has no exported, non-abstract BaseUnityPlugin type
            // that carries a BepInPlugin attribute.
            Plugin = LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "GK2MoveBuilding.dll"))).First();
            // The same start as the "new" command: slot1, with the player placed at (0, 0, -3).
            MainGame.Instance.NewGame("slot1");
            MainGame.PlayerData.position.Value = new Vector3(0f, 0f, -3f);
            // One frame runs before any command, so per-frame code sees the new game first.
            Loop.Step();
        }

        public void LoadMod(string name)
        {
            string asm;
            // The lookup uses the dictionary's default, case-sensitive comparer, so "Framework" is
            // rejected and the error message lists the known names.
            if (!Optional.TryGetValue(name, out asm)) throw new ArgumentException("unknown mod " + name + "; known: " + string.Join(", ", Optional.Keys));
            // The assembly is read from a "mods" folder under the program's base directory, named
            // by the dictionary value, e.g. "fullrefund" loads mods/FullBuildingRefund.dll.
            LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "mods", asm + ".dll")));
        }

        // Every [BepInPlugin] type of the assembly on the plug-in manager's object, as BepInEx does.
        private List<BaseUnityPlugin> LoadPlugins(Assembly asm)
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                // DontDestroyOnLoad keeps the manager and every plug-in component on it alive
                // across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            var loaded = new List<BaseUnityPlugin>();
            // Only exported concrete types derived from BaseUnityPlugin are considered; a type
            // without a BepInPlugin attribute is skipped on the next line.
            foreach (var t in asm.GetExportedTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                // The info is registered before AddComponent, so code that runs while the
                // component is being added can already find its entry; the Instance is filled in
                // afterwards, and a repeated GUID replaces the earlier entry.
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = asm.Location };
                var p = (BaseUnityPlugin)_manager.AddComponent(t);
                Chainloader.PluginInfos[meta.GUID].Instance = p;
                loaded.Add(p);
            }
            return loaded;
        }

        // Runs a script, a command a line; returns what the commands printed and the log since
        // the last run.
        public string Run(string script)
        {
            // Lines are split on '\n' only; the Trim that follows also removes a trailing '\r', so
            // scripts with CRLF line endings work.
            foreach (var raw in script.Split('\n'))
            {
                var line = raw.Trim();
                // Blank lines and lines starting with # are skipped entirely and get no frame.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // A failing command does not stop the script; the inner exception's message is
                // preferred because the reflection calls behind some commands wrap the real error
                // in a TargetInvocationException.
                try { Command(Words(line)); }
                catch (Exception e) { Print("error: " + line + ": " + (e.InnerException ?? e).Message); }
                // Every command line, whether it failed or not, is followed by exactly one frame.
                Loop.Step();
            }
            var text = _out.ToString();
            _out.Clear();
            return text;
        }

        private void Print(string s) { _out.AppendLine(s); }

        // Words of a command; "double quotes" keep spaces.
        private static List<string> Words(string line)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, word = false;
            // The extra space appended to the line closes the last word.
            foreach (char c in line + " ")
            {
                if (c == '"') { quoted = !quoted; word = true; continue; }
                if (c == ' ' && !quoted) { if (word) words.Add(sb.ToString()); sb.Clear(); word = false; continue; }
                sb.Append(c);
                word = true;
            }
            return words;
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same on any system locale.
        /// </summary>
        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Prints only x and z, the ground plane, with at most two decimals: (1.5, 0, -3) prints as
        /// (1.5, -3).
        /// </summary>
        private static string P(Vector3 v) { return "(" + v.x.ToString("0.##", CultureInfo.InvariantCulture) + ", " + v.z.ToString("0.##", CultureInfo.InvariantCulture) + ")"; }

        private static WorldData World { get { return MainGame.WorldData; } }

        // An object by its id (the first one) or its guid.
        private static WgoData Find(string what)
        {
            // Text that parses as a Guid is looked up by unique id; any other text is looked up by
            // id, and an id that matches nothing throws.
            Guid g;
            if (Guid.TryParse(what, out g)) return World.GetWgoData(new SGuid(g));
            return World.GetWgoData(what) ?? throw new ArgumentException("no " + what + " in the world");
        }

        private static Wgo View(string what) { return GameScene.GetWgoViewGlobal(Find(what).UniqueId); }

        private void Command(List<string> w)
        {
            // Run passes only non-blank lines, and each such line yields at least one word, so
            // w[0] always exists.
            string c = w[0];
            switch (c)
            {
                case "new": MainGame.Instance.NewGame(w.Count > 1 ? w[1] : "slot1"); MainGame.PlayerData.position.Value = new Vector3(0f, 0f, -3f); break;
                case "load": MainGame.Instance.Load(w[1]); break;
                case "spawn":
                {
                    // spawn ID X Z [N] [ITEM:COUNT]...: the fifth word is read as an integer only
                    // when it has no colon, otherwise 0 is passed; "spawn chest 2 4 wood:5" spawns
                    // at (2, 4) with 0 and then adds 5 wood.
                    var d = MainGame.Spawn(w[1], new Vector3(F(w[2]), 0f, F(w[3])), w.Count > 4 && !w[4].Contains(":") ? int.Parse(w[4]) : 0);
                    foreach (var item in w.Skip(4).Where(x => x.Contains(":")))
                    {
                        var kv = item.Split(':');
                        (d.Inventory ?? throw new ArgumentException(d.id + " holds nothing")).AddItemToInventory(new Item(kv[0], int.Parse(kv[1])), null, false);
                    }
                    Print("spawned " + d.id + " " + d.UniqueId + " at " + P(d.Position));
                    break;
                }
                case "give": MainGame.PlayerData.Inventory.AddItemToInventory(new Item(w[1], int.Parse(w[2])), null, false); break;
                case "belt": MainGame.PlayerData.toolBeltInventory.AddItemToInventory(new Item(w[1], int.Parse(w[2])), null, false); break;
                // The loop stops one short of N because Run adds a frame after every line: "frame
                // 3" gives three frames in all, and a bare "frame" adds none.
                case "frame": for (int i = 1; i < (w.Count > 1 ? int.Parse(w[1]) : 1); i++) Loop.Step(); break;
                case "wait": Loop.Run(F(w[1])); break;
                // The key name is parsed ignoring case; the key is pressed unless a third word
                // other than "down" is given, so "key e up" releases E.
                case "key": Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true), w.Count < 3 || w[2] == "down"); break;
                // The cursor goes to the screen point of the given ground position, with y fixed
                // at 0.
                case "cursor": Input.SetMousePosition(CameraSystem.WorldToScreenPoint(new Vector3(F(w[1]), 0f, F(w[2])))); break;
                case "click": Print("click: " + (BuildController.Instance.Click() ? "done" : "nothing done")); break;
                // A press, one frame, then the release; Run's own frame then follows, so the press
                // and the release each show up in a frame.
                case "rclick": Input.SetKey(KeyCode.Mouse1, true); Loop.Step(); Input.SetKey(KeyCode.Mouse1, false); break;
                case "desk":
                {
                    var window = BuildManager.Instance.OpenWindow(View(w[1]));
                    foreach (var e in window.Describe()) Print("entry: " + e);
                    break;
                }
                // The remaining words are joined with single spaces, so an entry name with spaces
                // can be typed without quotes.
                case "choose": if (UIBuildingWindow.Current == null || !UIBuildingWindow.Current.Choose(string.Join(" ", w.Skip(1)))) Print("no such entry"); break;
                case "open":
                {
                    var v = View(w[1]);
                    // Uses the player's interaction component, the way a player would open the
                    // object.
                    var window = UnityEngine.Object.FindObjectOfType<PlayerInteractionComponent>().Interact(v);
                    Print(window == null ? "can't use " + w[1] : "window of " + v.Data.id + ": " + Contents(v.Data));
                    break;
                }
                // Only a UIStationWindow on top of the window stack is closed; any other window is
                // left alone.
                case "close": { var win = LazyWindowsStackController.ActiveWindow as UIStationWindow; if (win != null) win.Close(); break; }
                case "button":
                {
                    // The first button whose GameObject has that name is clicked directly through
                    // its onClick event.
                    var b = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(x => x.gameObject.name == w[1]);
                    if (b == null) Print("no button " + w[1]); else b.onClick.Invoke();
                    break;
                }
                case "gui": foreach (var ctl in GUI.Drawn) Print(ctl.Kind + (ctl.Name != null ? "[" + ctl.Name + "]" : "") + ": " + ctl.Text); break;
                // A frame runs before GUI.LastPressMatched is read, and Run adds another frame
                // after this line.
                case "press": GUI.Press(string.Join(" ", w.Skip(1))); Loop.Step(); if (!GUI.LastPressMatched) Print("no control " + string.Join(" ", w.Skip(1))); break;
                case "type": GUI.Type(string.Join(" ", w.Skip(1))); break;
                // Swaps the object for the id with "_place" removed, e.g. "forge_place" becomes
                // "forge".
                case "finish": { var d = Find(w[1]); World.ChangeWgoData(d, d.id.Replace("_place", "")); break; }
                case "destroy":
                {
                    var bag = MainGame.PlayerData.Inventory;
                    // Takes the first bag item with that id and reports whether the inventory UI's
                    // handler destroyed it.
                    var item = bag.Items.FirstOrDefault(i => i.id == w[1]) ?? throw new ArgumentException("no " + w[1] + " in the bag");
                    Print("destroy " + w[1] + ": " + (MainGame.InventoryUI.OnPlayerInvItemPressed2(item, bag) ? "destroyed" : "refused"));
                    break;
                }
                // Any word other than "on" turns the gamepad off.
                case "pad": LazyInput.IsGamepadActive = w[1] == "on"; break;
                case "padkey": LazyInput.PressPad(Enumeration.GetByStaticFieldName<GameKey>(w[1]) ?? throw new ArgumentException("no action " + w[1])); break;
                case "config":
                {
                    // config SECTION KEY [VALUE...]: with a value the words after the key are
                    // joined and set as the serialized value; the value is printed in both cases.
                    var entry = Plugin.Config[new ConfigDefinition(w[1], w[2])];
                    if (w.Count > 3) entry.SetSerializedValue(string.Join(" ", w.Skip(3)));
                    Print(w[1] + "." + w[2] + " = " + entry.GetSerializedValue());
                    break;
                }
                case "lang": LLBase.CurrentLang = w[1]; break;
                case "show": Show(); break;
                case "clipboard": if (w.Count > 1) GUIUtility.systemCopyBuffer = string.Join(" ", w.Skip(1)); else Print("clipboard: " + GUIUtility.systemCopyBuffer); break;
                case "record": Record(); break;
                // Printed messages are cleared, so each one is reported only once.
                case "say": foreach (var m in GameMessages.Shown) Print("say: " + m); GameMessages.Shown.Clear(); break;
                case "dialog": Print(GameDialog.IsOpen ? "dialog: " + GameDialog.Title + " | " + GameDialog.Text.Replace("\n", " / ") + " | " + string.Join(" | ", GameDialog.Buttons) : "no dialog"); break;
                case "answer": if (!GameDialog.Choose(string.Join(" ", w.Skip(1)))) Print("no such answer"); break;
                // craft OBJ CRAFT [COUNT] [infinite]: the count defaults to 1, and the craft
                // repeats only if the fifth word is exactly "infinite".
                case "craft": Print(Find(w[1]).CraftComponent.AddCraft(w[2], w.Count > 3 ? int.Parse(w[3]) : 1, w.Count > 4 && w[4] == "infinite") ? "queued" : "unknown craft"); break;
                // The object must be a conveyor chest, and the slot is matched by its side name,
                // e.g. "filter chest Up wood".
                case "filter": (((ConveyorWgoData)Find(w[1])).ConveyorComponent as ConveyorChestComponent).SlotsData.First(s => s.slotPosDirection.ToString() == w[2]).slotItemId = w[3]; break;
                case "res": Find(w[1]).SetGameRes(w[2], int.Parse(w[3])); break;
                case "work": ((ZombieWgoData)Find(w[1])).AttachToWork(Find(w[2])); break;
                case "porter": ((ZombieWgoData)Find(w[1])).CaretakerTarget = Find(w[2]).UniqueId; break;
                case "order": Find(w[1]).WorldZoneData.Orders.Add(new OrderBase(w[2], Find(w[3]).UniqueId)); break;
                case "mod": LoadMod(w[1]); break;
                case "peer": Print(Peer(w.Skip(1).ToList())); break;
                // The exception reaches Run, which prints it as an error line for this command.
                default: throw new ArgumentException("unknown command " + c);
            }
        }

        private static string Contents(WgoData d)
        {
            var parts = new List<string>();
            if (d.Inventory != null) parts.Add("items: " + d.Inventory);
            if (d.CraftComponent != null && d.CraftComponent.CraftElementsQueue.Count > 0) parts.Add("crafts: " + d.CraftComponent);
            // "-" when the object has no inventory and no queued crafts.
            return parts.Count == 0 ? "-" : string.Join("; ", parts);
        }

        // Every object in the world, the drops on the ground, the bag and the player's resources.
        private void Show()
        {
            foreach (var d in World.All)
            {
                var v = GameScene.GetWgoViewGlobal(d.UniqueId);
                // "no view" means the scene has no view for the data; "hidden" means the view
                // exists but is inactive in the hierarchy.
                var s = d.id + " " + d.UniqueId + " at " + P(d.Position) + " rot " + d.MainWgoPartData.rotationIndex
                    + (v == null ? " no view" : v.gameObject.activeInHierarchy ? "" : " hidden") + " zone " + (d.WorldZoneData != null ? d.WorldZoneData.id : "-");
                if (d.Inventory != null) s += " items: " + d.Inventory;
                if (d.CraftComponent != null && d.CraftComponent.CraftElementsQueue.Count > 0) s += " crafts: " + d.CraftComponent;
                var chest = (d as ConveyorWgoData)?.ConveyorComponent as ConveyorChestComponent;
                if (chest != null && chest.SlotsData.Any(x => x.slotItemId != null))
                    s += " filters: " + string.Join(", ", chest.SlotsData.Where(x => x.slotItemId != null).Select(x => x.slotPosDirection + "=" + x.slotItemId));
                // The node is a child transform of the view named by the definition; it is printed
                // with its own position and whether it is hidden.
                var node = v != null && d.Definition != null && d.Definition.node != null ? v.transform.Find(d.Definition.node) : null;
                if (node != null) s += " " + node.name + " at " + P(node.position) + (node.gameObject.activeSelf ? "" : " hidden");
                if (d.Worker != null) s += " worker " + d.Worker.UniqueId;
                var z = d as ZombieWgoData;
                if (z != null) s += " " + z.ZombieType + (z.AttachedWgoData != null ? " at " + z.AttachedWgoData.id : "") + (z.CaretakerTarget != null && !z.CaretakerTarget.IsEmpty ? " target " + z.CaretakerTarget : "");
                if (d.AttachedWorkbenchExtensions.Count > 0) s += " extensions " + string.Join(",", d.AttachedWorkbenchExtensions);
                if (d.WorkbenchParents.Count > 0) s += " workbenches " + string.Join(",", d.WorkbenchParents);
                Print(s);
            }
            foreach (var z in World.zones) foreach (var o in z.Orders) Print("order " + o.what + " -> " + o.Target);
            foreach (var d in World.drops) Print("drop " + d.id + " x" + d.count + " at " + P(d.at));
            Print("bag: " + MainGame.PlayerData.Inventory + "; belt: " + MainGame.PlayerData.toolBeltInventory);
            // Reports "off" unless build mode is active and has a current pointer; a
            // WgoBuildPointer also shows the id of the object it would build.
            var pointer = BuildController.Instance.IsBuildModeActive ? BuildController.Instance.Pointer.Current : null;
            Print("build mode: " + (pointer == null ? "off" : pointer.GetType().Name + (pointer is WgoBuildPointer ? " " + ((WgoBuildPointer)pointer).Def.wgoId : "")));
            // Player resources are printed only when there are any.
            if (MainGame.PlayerData.res.Count > 0) Print("player: " + string.Join(", ", MainGame.PlayerData.res.Select(kv => kv.Key + "=" + kv.Value)));
        }

        // The plug-in's shared move record: its moves and a listener's calls.
        private void Record()
        {
            // The plug-in shares its move record as a dictionary of delegates stored in the
            // AppDomain's data; if the key holds nothing of that type, "record: none" is printed.
            var rec = AppDomain.CurrentDomain.GetData("gk2.movebuilding.v1") as Dictionary<string, object>;
            if (rec == null) { Print("record: none"); return; }
            // lastMoves is called with a limit of 200 and returns rows of at least three strings;
            // moved then gives the current state for each row's first string.
            foreach (var m in ((Func<int, string[][]>)rec["lastMoves"])(200)) Print("moved " + m[0] + " -> " + m[1] + " (" + m[2] + "), now " + ((Func<string, string>)rec["moved"])(m[0]));
        }

        // The optional mods, reached by name like the plug-in reaches them.
        private static string Peer(List<string> w)
        {
            // Searches every loaded assembly for the full type name and uses the first match, so a
            // mod that was never loaded gives a clear error instead of a null.
            Type Type(string name) { return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null) ?? throw new ArgumentException(name + " is not loaded"); }
            switch (w[0])
            {
                // Describe is a static method with no parameters, found and called by name, and
                // its result is returned as the printed text.
                case "framework": return (string)Type("GK2.Framework.FrameworkApi").GetMethod("Describe").Invoke(null, null);
                case "shoppinglist": return (string)Type("GK2ShoppingList.Plugin").GetMethod("Describe").Invoke(null, null);
                case "buildtools":
                {
                    // "plan" sets PlanMode.On, "move" sets MoveSession.Active and any other word
                    // sets EditMode.Active; the value is true only for "on", e.g. "peer buildtools
                    // move on".
                    var t = Type(w[1] == "plan" ? "BuildTools.Planner.PlanMode" : w[1] == "move" ? "BuildTools.MoveSession" : "BuildTools.EditMode");
                    t.GetProperty(w[1] == "plan" ? "On" : "Active").SetValue(null, w[2] == "on");
                    return "Build Tools " + w[1] + " " + w[2];
                }
                default: throw new ArgumentException("unknown peer " + w[0]);
            }
        }
    }
}
