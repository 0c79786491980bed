using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using LazyBearTechnology;

namespace GK2MoveBuilding {
    internal static class RefundCompat {
        private static bool _resolved;
        private static MethodInfo _fullRefund;

        public static List<ItemCount> Adjust(List<ItemCount> items, Wgo wgo, string wgoId, BuildingDef removeDef) {
            // The other mod is looked up only once per run, found or not.
            if (!_resolved) {
                _resolved = true;
                try {
                    var t = AccessTools.TypeByName("FullBuildingRefund.FullRefundHelper");
                    _fullRefund = t != null ? AccessTools.Method(t, "ReplaceWithFullItems") : null;
                    if (_fullRefund != null) Plugin.Log.LogInfo("Full Building Refund found - upgrade in place gives its refund");
                } catch { _fullRefund = null; }
            }
            if (_fullRefund == null || items == null) return items;
            try {
                BuildingDef def = null;
                // The definition may stay null when the id is not buildable; it is handed on as
                // null.
                GameBalance.Me.buildableWgos.TryGetValue(wgoId, out def);
                // A null answer from the other mod falls back to the list that was passed in.
                return (_fullRefund.Invoke(null, new object[] { items, wgo, def, removeDef }) as List<ItemCount>) ?? items;
            } catch (Exception ex) {
                Plugin.Log.LogWarning("Full Building Refund: could not ask it for the refund (" + ex.Message + ") - the usual refund drops");
                // After one failure the other mod is not asked again this run, and the game's own
                // refund list is used.
                _fullRefund = null; return items;
            }
        }
    }

    // Rusty tools: the keeper may destroy a rusty tool once he carries a better one of the same kind. Two
    // spots in the inventory screen ask the definition whether the item CanNotBeDestroyed; both are sent
    // here instead. Nothing else is changed: a tool that was already destroyable stays so.
    internal static class Rusty {
        // Collect the rusty tool ids held in an inventory and in what is put inside it. Depth limits the walk.
        private static void Look(Inventory inv, HashSet<string> found) {
            if (inv != null) Look(inv.Data, found, 0);
        }
        private static void Look(Item item, HashSet<string> found, int depth = 0) {
            // The walk stops below depth 8, so items nested deeper are not seen and a loop of
            // containers cannot recurse without end.
            if (item == null || depth > 8) return;
            if (!item.IsEmpty && item.id != null && Ids.Contains(item.id)) found.Add(item.id);
            var list = item.Inventory; if (list == null) return;   // what is in a chest inside this object
            foreach (var sub in list) Look(sub, found, depth + 1);
        }

        // The rusty tools, in the order they are given back
        private static readonly string[] Order = new[] { "axe_0", "pickaxe_0", "hammer_0", "shovel_0", "sword_0", "armor_0" };
        /// <summary>
        /// The same ids as Order, for quick lookup; both must change together.
        /// </summary>
        private static readonly HashSet<string> Ids = new HashSet<string>(Order);
        /// <summary>
        /// Each tool's "can be destroyed" note is logged once per run, not on every inventory
        /// click.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// The entries in each of these three arrays are in the same language order; Ui.PickText
        /// chooses one by that position or by the key given.
        /// </summary>
        private static readonly string[] GivenText = { "Back in your bag: {0}.", "Снова в сумке: {0}.", "Wieder in der Tasche: {0}.", "De retour dans le sac : {0}.", "De vuelta en la bolsa: {0}.", "De volta na bolsa: {0}.", "Znowu w torbie: {0}.", "Tekrar çantada: {0}.", "袋に戻った：{0}。", "已放回包里：{0}。", "가방에 돌아왔다: {0}." };
        private static readonly string[] NoRoomText = { "No room in the bag for: {0}.", "Нет места в сумке для: {0}.", "Kein Platz in der Tasche für: {0}.", "Pas de place dans le sac pour : {0}.", "No hay sitio en la bolsa para: {0}.", "Sem espaço na bolsa para: {0}.", "Brak miejsca w torbie na: {0}.", "Çantada yer yok: {0}.", "袋に入りきらない：{0}。", "包里放不下：{0}。", "가방에 자리가 없다: {0}." };
        private static readonly string[] HaveAllText = { "Every rusty tool is still around: in the bag, on the belt, in a chest or with a zombie.", "Все ржавые инструменты на месте: в сумке, на поясе, в сундуке или у зомби.", "Alle rostigen Werkzeuge sind noch da: in der Tasche, am Gürtel, in einer Kiste oder bei einem Zombie.", "Tous les outils rouillés sont encore là : dans le sac, à la ceinture, dans un coffre ou chez un zombie.", "Todas las herramientas oxidadas siguen ahí: en la bolsa, en el cinturón, en un cofre o con un zombi.", "Todas as ferramentas enferrujadas ainda estão aí: na bolsa, no cinto, num baú ou com um zumbi.", "Wszystkie zardzewiałe narzędzia wciąż są: w torbie, przy pasie, w skrzyni albo u zombie.", "Paslı aletlerin hepsi duruyor: çantada, kemerde, bir sandıkta ya da bir zombide.", "サビた道具はすべて残っている：袋、ベルト、宝箱、またはゾンビのところに。", "生锈的工具都还在：包里、腰带上、箱子里或僵尸身上。", "녹슨 도구는 모두 남아 있다: 가방, 벨트, 상자 또는 좀비에게." };

        // Give the rusty tools back to the keeper. What already exists anywhere in the world is left alone,
        // so a second run adds nothing.
        public static void GiveBack() {
            var gm = MainGame.Instance;PlayerData pd = MainGame.PlayerData;
            if (gm == null || gm.gameState != MainGame.GameState.Game || pd == null || pd.Inventory == null) { Plugin.Log.LogInfo("Rusty tools: not in a game - load a save and turn the switch on again"); return; }
            // The bag, the belt, what is held overhead, every world object (often a chest, and what is put
            // in it), and a zombie's own item and porter inventory.
            var found = new HashSet<string>();
            // Any place the keeper's tools may be counts as found, so the tool is not given a
            // second time.
            Look(pd.Inventory, found); Look(pd.toolBeltInventory, found);
            try { Look(pd.overheadItem, found, 0); } catch { }
            int scanned = 0;
            var wd = MainGame.WorldData;
            if (wd != null && wd.gameSceneDataList != null)
                foreach (var scene in wd.gameSceneDataList.ToList()) {
                    if (scene == null || scene.wgoDataList == null) continue;
                    foreach (var w in scene.wgoDataList.ToList()) {
                        if (w == null) continue;
                        scanned++;
                        try { Look(w.Inventory, found); } catch { }   // a chest and what was put in it
                        var z = w as ZombieWgoData;                   // porter carrying it, or his own hand
                        // porterInventory is read by name; if it is missing, the exception is
                        // swallowed and that zombie's carried load is not searched.
                        if (z != null) { try { Look(z.ZombieItem, found, 0); } catch { } try { Look(Traverse.Create(z).Field("porterInventory").GetValue<Inventory>(), found); } catch { } }
                    }
                }
            var given = new List<string>(); var full = new List<string>();
            foreach (var id in Order)
                if (!found.Contains(id)) {
                    bool ok = false;
                    // Room is checked before adding; a tool that cannot be added goes into the
                    // no-room list instead.
                    try { if (pd.Inventory.CanAddItemToInventory(id, 1)) ok = pd.Inventory.AddItemToInventory(new Item(id, 1), null, false); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Rusty tools: could not give " + id + ": " + ex.Message); }
                    (ok ? given : full).Add(id);
                }
            Plugin.Log.LogInfo("Rusty tools: searched the bag, the belt and " + scanned + " objects; found " + Join(found) + "; given " + Join(given) + (full.Count > 0 ? "; no room for " + Join(full) : ""));
            var parts = new List<string>();
            if (given.Count > 0) parts.Add(string.Format(Ui.PickText(GivenText, "RustyGiven"), Names(given)));
            if (full.Count > 0) parts.Add(string.Format(Ui.PickText(NoRoomText, "RustyNoRoom"), Names(full)));
            // The "all present" text is shown only when nothing was given and nothing failed.
            if (parts.Count == 0) parts.Add(Ui.PickText(HaveAllText, "RustyHaveAll"));
            Ui.Say(string.Join(" ", parts.ToArray()));
        }

        private static string Join(IEnumerable<string> ids) { string[] a = ids.ToArray(); return a.Length == 0 ? "none" : string.Join(", ", a); }
        private static string Names(List<string> ids) {
            var n = new List<string>();
            // The translated name is used when the game has one, otherwise the raw id.
            foreach (var id in ids) { string s = null; try { if (LLBase.HasL(id)) s = LLBase.L(id); } catch { } n.Add(string.IsNullOrEmpty(s) ? id : s); }
            return string.Join(", ", n.ToArray());
        }

        public static void Patch(Harmony h) {
            try {
                var getter = AccessTools.PropertyGetter(typeof(ItemDef), "CanNotBeDestroyed");
                var target = typeof(PlayerInventoryUIItemOpHandler);
                var m1 = AccessTools.Method(target, "OnPlayerInvItemPressed2");
                var m2 = AccessTools.Method(target, "TryDestroyItem");
                // With either method or the getter missing, nothing is patched, so the game's own
                // rule is kept in both places.
                if (getter == null || m1 == null || m2 == null) { Plugin.Log.LogWarning("Rusty tools: the game's destroy code has changed - the option does nothing"); return; }
                var swap = new HarmonyMethod(typeof(Rusty), "Swap");
                h.Patch(m1, transpiler: swap);
                h.Patch(m2, transpiler: swap);
            } catch (Exception ex) { Plugin.Log.LogWarning("Rusty tools patch: " + ex.Message); }
        }

        private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code) {
            var getter = AccessTools.PropertyGetter(typeof(ItemDef), "CanNotBeDestroyed");
            var ours = AccessTools.Method(typeof(Rusty), "CanNotBeDestroyed");
            int n = 0;
            foreach (var ins in code) {
                // Each call to the getter becomes a static call to Rusty.CanNotBeDestroyed, which
                // takes the same ItemDef from the stack that the instance getter would have used.
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call) && ins.operand as MethodInfo == getter) { ins.opcode = OpCodes.Call; ins.operand = ours; n++; }
                yield return ins;
            }
            // This warning comes once per patched method that held no such call.
            if (n == 0) Plugin.Log.LogWarning("Rusty tools: the destroy check was not found in a method");
        }

        // What the game would say, unless the switch is on, this is a rusty tool and the keeper carries a
        // better one of the same kind; a rusty tool with nothing better to take its place stays
        // indestructible, so the game can never be left without a tool of that kind.
        public static bool CanNotBeDestroyed(ItemDef def) {
            bool locked = def != null && def.CanNotBeDestroyed;
            // The rule is only loosened, never tightened: a tool the game already lets you destroy
            // returns false at once.
            if (!locked || !Plugin.DestroyRusty.Value || !Ids.Contains(def.id)) return locked;
            try {
                string better = Better(def);
                if (better == null) return true;
                if (Logged.Add(def.id)) Plugin.Log.LogInfo("Rusty tools: " + def.id + " can be destroyed (the keeper carries " + better + ")");
                return false;
            } catch (Exception ex) { Plugin.Log.LogWarning("Rusty tools: " + ex.Message); return true; }
        }

        // A tool of the same kind in the bag or on the belt whose id is not one of the rusty ones.
        private static string Better(ItemDef rusty) {
            var pd = MainGame.PlayerData; if (pd == null) return null;
            foreach (var inv in new[] { pd.Inventory, pd.toolBeltInventory }) {
                var data = inv != null ? inv.Data : null;
                if (data == null || data.Inventory == null) continue;
                foreach (var it in data.Inventory) {
                    if (it == null || it.IsEmpty) continue;
                    var d = it.Definition;
                    // Same type and not itself rusty; the first match found is reported.
                    if (d != null && d.type == rusty.type && !Ids.Contains(d.id)) return d.id;
                }
            }
            return null;
        }
    }
}
