// Stand-in for the Shopping List mod: it takes a blueprint's text, works out what its pieces cost
// from the game's catalogue and keeps that on its list, and notes how much of a layout was pasted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using BepInEx;

namespace GK2ShoppingList
{
    [BepInPlugin("gk2.shoppinglist", "Shopping List", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private static Plugin Instance;
        private readonly List<Layout> layouts = new List<Layout>();

        private sealed class Layout
        {
            public string Text, Name;
            public Dictionary<string, int> Cost = new Dictionary<string, int>();
            public int Pasted, Total;
        }

        private void Awake() { Instance = this; }

        // True when the text is a blueprint whose pieces the catalogue knows; its cost is listed.
        public bool AddLayout(string text)
        {
            var clean = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (!clean.StartsWith("GK2BP1:")) return false;
            JsonElement root;
            try { root = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(clean.Substring(7)))).RootElement; }
            catch (Exception) { return false; }
            var layout = new Layout { Text = clean, Name = root.TryGetProperty("n", out var n) ? n.GetString() : "layout" };
            foreach (var p in root.GetProperty("p").EnumerateArray())
            {
                BuildingDef def;
                if (!GameBalance.Me.buildableWgos.TryGetValue(p.GetProperty("i").GetString(), out def)) continue;
                layout.Total++;
                foreach (var need in def.needs) layout.Cost[need.id] = (layout.Cost.TryGetValue(need.id, out var c) ? c : 0) + need.count;
            }
            if (layout.Total == 0) return false;
            layouts.RemoveAll(l => l.Text == clean);
            layouts.Add(layout);
            return true;
        }

        public void LayoutPasted(string text, int pasted, int total)
        {
            var clean = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            var layout = layouts.FirstOrDefault(l => l.Text == clean);
            if (layout != null) layout.Pasted = pasted;
        }

        public static string Describe()
        {
            if (Instance == null || Instance.layouts.Count == 0) return "shopping list: empty";
            return string.Join("\n", Instance.layouts.Select(l => "shopping list: " + l.Name + ": " + string.Join(", ", l.Cost.Select(kv => kv.Key + " x" + kv.Value))
                + " (pasted " + l.Pasted + " of " + l.Total + ")"));
        }
    }
}
