using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GK2MoveBuilding
{
    // The plug-in's face in the game's own UI: the Move entry (and the blueprint entries) in a
    // desk's build window, their names and icon, the messages shown to the player, and the
    // choice of a text by the plug-in's language.
    internal static class Ui
    {
        private static string _iconFor;
        private static Sprite _icon;

        // UIBuildingWindowData's constructor (postfix): the Move entry goes at the end of every
        // desk's list; the factory's desk also gets the blueprint entries while they are on.
        public static void AddMoveEntry(object windowData)
        {
            try
            {
                var list = Traverse.Create(windowData).Field("buildDataList").GetValue<List<BuildData>>();
                if (list == null) return;
                // Looked at before the entries are added, which have no definition.
                bool factory = list.Any(b => b != null && b.Definition != null && GameBalance.Me.conveyorWgosCache.ContainsKey(b.WgoId ?? ""));
                list.Add(Move.NewEntry());
                if (factory && Plugin.Blueprints.Value)
                {
                    list.Add(BpCopy.NewEntry());
                    list.Add(BpPaste.NewEntry());
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Move button: could not add it to the build window: " + e.Message); }
        }

        // UIBuildingWidgetData's constructor (postfix): the entries are remove entries underneath,
        // so each gets its own name.
        public static void RenameMoveWidget(object widgetData, BuildData buildData)
        {
            string name = Move.IsMoveEntry(buildData) ? PickText(MoveText, "Move")
                : BpCopy.IsEntry(buildData) ? BpText.CopyLabel
                : BpPaste.IsEntry(buildData) ? BpText.PasteLabel : null;
            if (name == null) return;
            try { Traverse.Create(widgetData).Field("title").SetValue(name); }
            catch (Exception e) { Plugin.Log.LogWarning("Move button: could not name it: " + e.Message); }
        }

        // UIBuildingWidget.Redraw (postfix): the Move entry shows its own icon.
        public static void ApplyIcon(object widget)
        {
            try
            {
                var data = Traverse.Create(widget).Field("data").GetValue();
                if (data == null || !Move.IsMoveEntry(Traverse.Create(data).Field("buildData").GetValue<BuildData>())) return;
                var sprite = MoveIcon();
                var image = Traverse.Create(widget).Field("icon").GetValue<Image>();
                if (sprite != null && image != null) image.sprite = sprite;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Move button: could not set its icon: " + e.Message); }
        }

        // The sprite named by the MoveIcon setting; empty picks the first loaded sprite with
        // "move" in its name, remove icons aside. The candidates are logged once per setting
        // value, so the player can choose another.
        private static Sprite MoveIcon()
        {
            string want = (Plugin.MoveIconId.Value ?? "").Trim();
            if (_icon != null && _iconFor == want) return _icon;
            var all = Resources.FindObjectsOfTypeAll<Sprite>().Where(s => s != null && !string.IsNullOrEmpty(s.name)).ToList();
            var candidates = all.Where(s => s.name.IndexOf("move", StringComparison.OrdinalIgnoreCase) >= 0
                    && s.name.IndexOf("remove", StringComparison.OrdinalIgnoreCase) < 0)
                .Select(s => s.name).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();
            Sprite found = want.Length > 0 ? all.FirstOrDefault(s => s.name == want) : null;
            if (want.Length > 0 && found == null) Plugin.Log.LogWarning("Move button: no sprite named " + want + " - picking one");
            if (found == null && candidates.Count > 0) found = all.First(s => s.name == candidates[0]);
            Plugin.Log.LogInfo("Move button: icon " + (found != null ? found.name : "none") + "; candidates: " +
                (candidates.Count > 0 ? string.Join(", ", candidates.ToArray()) : "none") + " (the MoveIcon setting takes any sprite name)");
            _iconFor = want;
            _icon = found;
            return found;
        }

        // A message in front of the player for a few seconds, and in the log.
        public static void Say(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Plugin.Log.LogInfo("Said: " + text);
            try { GameMessages.Show(text, 4f); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not show a message: " + e.Message); }
        }

        public static void SayCannotMove() { Say(PickText(CannotMoveText, "CannotMove")); }

        public static void SayPlanBusy() { Say(PickText(PlanBusyText, "PlanBusy")); }

        public static void SayDesk() { Say(PickText(DeskText, "Desk")); }

        // The text for the plug-in's language: a text the Localization file gives for the key or
        // for the English text wins, then the table's text for the language, then English. A
        // table shorter than the language's place, or an empty entry, falls back to English.
        public static string PickText(string[] table, string key)
        {
            string en = table != null && table.Length > 0 ? table[0] : key;
            string file;
            if ((key != null && ExtLoc.TryGet(key, out file)) || (en != null && ExtLoc.TryGet(en, out file))) return file;
            if (table == null || table.Length == 0) return key;
            int i = SaLang.Index(ExtLoc.Lang());
            return i < table.Length && !string.IsNullOrEmpty(table[i]) ? table[i] : en;
        }

        private static readonly string[] MoveText = { "Move", "Перенести", "Versetzen", "Déplacer", "Mover", "Mover", "Przenieś", "Taşı", "移動", "移动", "이동" };

        private static readonly string[] CannotMoveText =
        {
            "This can't be moved.",
            "Это нельзя перенести.",
            "Das lässt sich nicht versetzen.",
            "Impossible de déplacer ceci.",
            "Esto no se puede mover.",
            "Isto não pode ser movido.",
            "Tego nie da się przenieść.",
            "Bu taşınamaz.",
            "これは移動できない。",
            "这个无法移动。",
            "이것은 옮길 수 없다.",
        };

        private static readonly string[] PlanBusyText =
        {
            "Build Tools is planning - leave its plan mode first.",
            "Build Tools в режиме плана - сначала выйдите из него.",
            "Build Tools plant gerade - verlasse zuerst den Planmodus.",
            "Build Tools est en mode plan - quittez-le d'abord.",
            "Build Tools está en modo plan: sal de él primero.",
            "O Build Tools está no modo de plano - saia dele primeiro.",
            "Build Tools jest w trybie planu - najpierw go opuść.",
            "Build Tools plan modunda - önce ondan çıkın.",
            "Build Toolsが計画モード中。先に終了すること。",
            "Build Tools 正处于规划模式，请先退出。",
            "Build Tools가 계획 모드다. 먼저 나가야 한다.",
        };

        private static readonly string[] DeskText =
        {
            "The clerk's and reporter's desks can't be moved.",
            "Столы клерка и репортёра переносить нельзя.",
            "Die Tische von Schreiber und Reporter lassen sich nicht versetzen.",
            "Les bureaux du greffier et du reporter ne se déplacent pas.",
            "Las mesas del escribiente y del reportero no se pueden mover.",
            "As mesas do escrivão e do repórter não podem ser movidas.",
            "Biurek urzędnika i reportera nie da się przenieść.",
            "Kâtip ve muhabir masaları taşınamaz.",
            "書記と記者の机は移動できない。",
            "书记员和记者的桌子无法移动。",
            "서기와 기자의 책상은 옮길 수 없다.",
        };
    }
}
