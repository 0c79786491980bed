using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace GK2MoveBuilding
{
    // The shared settings window, while this mod hosts it (SaSettings runs the election). It lists
    // every mod in the shared record and edits the settings each one lists; SaWindow draws it
    // with IMGUI. Nothing inside this mod opens it, so F8 opens and closes it.
    internal static class SaHost
    {
        // The window's key. Not a setting: the window is where settings are changed.
        internal const KeyCode ToggleKey = KeyCode.F8;
        // The page listing the collection and the recommended mods; no GUID looks like it.
        private const string OthersPage = "\u0001others";

        private static SaMod _me;
        private static GameObject _go;
        private static bool _open;
        private static string _page = "";          // the GUID of the mod shown, or OthersPage
        private static string _choosing;           // "Section.Key" whose option list is open
        private static ConfigEntryBase _capture;   // the shortcut waiting for a key
        private static Vector2 _listScroll, _pageScroll;
        // What a box holds while it is typed in, so "1." is not cut back to "1" mid-number.
        private static readonly Dictionary<string, string> _typed = new Dictionary<string, string>();
        // What the controls asked for, done after the pass, so no pass changes its layout halfway.
        private static readonly List<Action> _after = new List<Action>();
        // The button texts drawn this pass.
        private static readonly HashSet<string> _drawn = new HashSet<string>();
        // While the window is open the player's keys and mouse stay out of the game.
        private static readonly InputLock _lock = new InputLock();
        private static List<KeyValuePair<string, Dictionary<string, object>>> _mods;
        private static int _modsFrame = -1;
        private static KeyCode[] _keys;
        private static GUIStyle _head, _dim;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static void Activate(SaMod me)
        {
            Deactivate();
            _me = me;
            _go = new GameObject("GK2MoveBuilding.SettingsWindow");
            // Its own object, kept across scenes: the window outlives any one scene.
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _go.AddComponent<SaWindow>();
        }

        internal static void Deactivate()
        {
            Close();
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null;
            _me = null;
        }

        // Every frame while hosting: a waiting key capture takes the keys; otherwise F8 opens and
        // closes the window and Esc closes it.
        internal static void Tick()
        {
            if (_capture != null) { Listen(); return; }
            if (Input.GetKeyDown(ToggleKey)) Toggle();
            else if (_open && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        internal static bool Open(string guid)
        {
            if (_go == null) return false;
            if (!string.IsNullOrEmpty(guid) && Mods().Any(m => m.Key == guid)) ShowPage(guid);
            if (!_open) { _open = true; _lock.Acquire(); }
            return true;
        }

        internal static bool Toggle()
        {
            if (_open) Close(); else Open("");
            return _open;
        }

        internal static bool IsOpen() { return _open; }

        internal static bool Capturing() { return _capture != null; }

        // The FAQ lives on the web, so the host opens it in the browser.
        internal static bool Faq(string page)
        {
            return Url(SaSettings.FaqUrl(page));
        }

        private static void Close()
        {
            _open = false;
            _capture = null; _choosing = null;
            _typed.Clear();
            _lock.Release();
        }

        private static void ShowPage(string page)
        {
            _page = page;
            _capture = null; _choosing = null;
            _typed.Clear();
            _pageScroll = Vector2.zero;
        }

        // The first key held down becomes the shortcut; Esc gives up and keeps the old one.
        private static void Listen()
        {
            if (!_open) { _capture = null; return; }
            if (Input.GetKey(KeyCode.Escape)) { _capture = null; return; }
            // Mouse and joystick buttons are left out: the click that started the capture, or any
            // click in the window, must not become the key.
            if (_keys == null)
                _keys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
                    .Where(k => k != KeyCode.None && k != KeyCode.Escape && !k.ToString().StartsWith("Mouse", StringComparison.Ordinal)
                        && !k.ToString().StartsWith("Joystick", StringComparison.Ordinal)).ToArray();
            foreach (KeyCode k in _keys)
                if (Input.GetKey(k))
                {
                    var entry = _capture;
                    _capture = null;
                    Set(entry, new KeyboardShortcut(k));
                    return;
                }
        }

        // ---------- the shared record ----------

        // The mods of the shared record by their order, read once per frame so every pass of a
        // frame draws the same list.
        private static List<KeyValuePair<string, Dictionary<string, object>>> Mods()
        {
            if (_mods != null && _modsFrame == Time.frameCount) return _mods;
            var list = new List<KeyValuePair<string, Dictionary<string, object>>>();
            var root = SaSettings.Root(false);
            var reg = root != null ? SaSettings.Field<Dictionary<string, Dictionary<string, object>>>(root, "mods") : null;
            if (reg != null) lock (reg) list.AddRange(reg.Where(m => m.Value != null));
            _mods = list.OrderBy(m => Order(m.Value)).ThenBy(m => m.Key, StringComparer.Ordinal).ToList();
            _modsFrame = Time.frameCount;
            return _mods;
        }

        private static int Order(Dictionary<string, object> rec)
        {
            object o;
            lock (rec) { if (!rec.TryGetValue("order", out o)) o = null; }
            return o is int ? (int)o : 0;
        }

        // The mod shown: the one chosen, else this mod, else the first.
        private static KeyValuePair<string, Dictionary<string, object>> Current(List<KeyValuePair<string, Dictionary<string, object>>> mods)
        {
            foreach (var m in mods) if (m.Key == _page) return m;
            foreach (var m in mods) if (_me != null && m.Key == _me.Guid) return m;
            return mods.Count > 0 ? mods[0] : default(KeyValuePair<string, Dictionary<string, object>>);
        }

        // The record's delegates belong to other mods: one that throws reads as missing.
        private static string Text(Dictionary<string, object> rec, string field)
        {
            try { var f = SaSettings.Field<Func<string>>(rec, field); return f != null ? f() ?? "" : ""; }
            catch { return ""; }
        }

        private static string Text(Dictionary<string, object> rec, string field, string sk)
        {
            try { var f = SaSettings.Field<Func<string, string>>(rec, field); return f != null ? f(sk) ?? "" : ""; }
            catch { return ""; }
        }

        private static string Caption(Dictionary<string, object> rec, string sk, string value)
        {
            string c = null;
            try { var f = SaSettings.Field<Func<string, string, string>>(rec, "option"); if (f != null) c = f(sk, value); }
            catch { }
            return string.IsNullOrEmpty(c) ? value : c;
        }

        private static Dictionary<string, object> Control(Dictionary<string, object> rec, string sk)
        {
            try { var f = SaSettings.Field<Func<string, Dictionary<string, object>>>(rec, "control"); return f != null ? f(sk) : null; }
            catch { return null; }
        }

        private static Texture Icon(Dictionary<string, object> rec)
        {
            try { var f = SaSettings.Field<Func<Sprite>>(rec, "icon"); var s = f != null ? f() : null; return s != null ? s.texture : null; }
            catch { return null; }
        }

        private static string Name(string guid, Dictionary<string, object> rec)
        {
            string n = Text(rec, "name");
            return n.Length > 0 ? n : guid;
        }

        // ---------- the window ----------

        private static void Styles()
        {
            if (_head != null) return;
            _head = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.95f, 0.8f, 0.5f) } };
            _dim = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, normal = { textColor = new Color(0.8f, 0.78f, 0.72f) } };
        }

        // Every button's text is unique within a pass, so a press by its text finds exactly one;
        // a repeated text gets a number.
        private static string Unique(string text)
        {
            text = text ?? "";
            string t = text;
            for (int n = 2; !_drawn.Add(t); n++) t = text + " (" + n + ")";
            return t;
        }

        private static bool Button(string text, params GUILayoutOption[] options) { return GUILayout.Button(Unique(text), options); }

        internal static void Draw()
        {
            if (!_open || Event.current == null) return;
            Matrix4x4 prev = GUI.matrix;
            try
            {
                _drawn.Clear();
                Styles();
                // Scaled against a 1080-line screen, never below the design size (as BpLibrary).
                float s = Mathf.Max(1f, Screen.height / 1080f);
                GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
                float W = Screen.width / s, H = Screen.height / s;
                float w = Mathf.Min(960f, W - 40f), h = Mathf.Min(680f, H - 40f);
                var win = new Rect((W - w) / 2f, (H - h) / 2f, w, h);
                // Drawn twice, so less of the game shows through.
                GUI.Box(win, GUIContent.none);
                GUI.Box(win, GUIContent.none);
                GUILayout.BeginArea(new Rect(win.x + 12f, win.y + 10f, win.width - 24f, win.height - 20f));

                GUILayout.BeginHorizontal();
                GUILayout.Label(SaText.T("Title"), _head, GUILayout.Height(24f));
                GUILayout.FlexibleSpace();
                if (Button(SaText.T("Close"), GUILayout.Width(90f), GUILayout.Height(24f))) _after.Add(Close);
                GUILayout.EndHorizontal();

                var mods = Mods();
                var cur = Current(mods);
                string shown = _page == OthersPage ? OthersPage : cur.Key;
                GUILayout.BeginHorizontal();

                GUILayout.BeginVertical(GUILayout.Width(230f));
                _listScroll = GUILayout.BeginScrollView(_listScroll);
                foreach (var m in mods) ModRow(m.Key, m.Value, m.Key == shown);
                GUILayout.Space(10f);
                if (Button(SaText.T("OtherMods"), GUILayout.Height(28f))) _after.Add(() => ShowPage(OthersPage));
                GUILayout.EndScrollView();
                GUILayout.EndVertical();

                GUILayout.BeginVertical();
                _pageScroll = GUILayout.BeginScrollView(_pageScroll);
                if (shown == OthersPage) Others();
                else if (cur.Value != null) ModPage(cur.Key, cur.Value);
                GUILayout.EndScrollView();
                GUILayout.EndVertical();

                GUILayout.EndHorizontal();
                GUILayout.EndArea();
            }
            catch (Exception e)
            {
                if (e is ExitGUIException) throw;
                _after.Clear();
                SaSettings.Fail("window", e);
                return;
            }
            finally { GUI.matrix = prev; }
            if (_after.Count == 0) return;
            var todo = _after.ToArray();
            _after.Clear();
            // A setting's own change handler may throw; that is its mod's problem, not the window's.
            foreach (var a in todo)
                try { a(); }
                catch (Exception e) { Plugin.Log.LogWarning("Settings window: " + e.Message); }
        }

        private static void ModRow(string guid, Dictionary<string, object> rec, bool chosen)
        {
            GUILayout.BeginHorizontal();
            Texture icon = Icon(rec);
            if (icon != null) GUILayout.Label(icon, GUILayout.Width(32f), GUILayout.Height(32f));
            Color bg = GUI.backgroundColor;
            if (chosen) GUI.backgroundColor = new Color(1f, 0.85f, 0.5f);
            if (Button(Name(guid, rec), GUILayout.Height(32f))) _after.Add(() => ShowPage(guid));
            GUI.backgroundColor = bg;
            string version = SaSettings.Field<string>(rec, "version") ?? "";
            if (version.Length > 0) GUILayout.Label(version, _dim, GUILayout.Width(50f));
            GUILayout.EndHorizontal();
        }

        private static void ModPage(string guid, Dictionary<string, object> rec)
        {
            GUILayout.BeginHorizontal();
            Texture icon = Icon(rec);
            if (icon != null) GUILayout.Label(icon, GUILayout.Width(48f), GUILayout.Height(48f));
            string version = SaSettings.Field<string>(rec, "version") ?? "";
            GUILayout.Label(Name(guid, rec) + (version.Length > 0 ? "  " + version : ""), _head, GUILayout.Height(48f));
            GUILayout.EndHorizontal();
            string desc = Text(rec, "description");
            if (desc.Length > 0) GUILayout.Label(desc, _dim);

            GUILayout.BeginHorizontal();
            string nexus = SaSettings.Field<string>(rec, "nexus") ?? "";
            if (nexus.Length > 0 && Button(SaText.T("Nexus"))) _after.Add(() => Url(nexus));
            string faq = SaSettings.Field<string>(rec, "faqPage") ?? "";
            if (faq.Length > 0 && Button(SaText.T("Faq"))) _after.Add(() => Url(SaSettings.FaqUrl(faq)));
            string dir = SaSettings.Field<string>(rec, "dir") ?? "";
            // Offered only when the mod's folder has the file.
            if (dir.Length > 0 && SaHelp.FileFor(dir, SaLang.Code()) != null && Button(SaText.T("SettingsTxt")))
                _after.Add(() => SaHelp.OpenFile(dir, SaLang.Code()));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            var config = SaSettings.Field<ConfigFile>(rec, "config");
            string[] keys = null;
            try { var f = SaSettings.Field<Func<string[]>>(rec, "keys"); if (f != null) keys = f(); }
            catch { }
            if (config == null || keys == null) return;
            // Grouped by section in the order the sections first come; a key splits at its last
            // dot, since a section name may hold dots.
            foreach (var section in keys.Where(k => k != null && k.LastIndexOf('.') > 0).GroupBy(k => k.Substring(0, k.LastIndexOf('.'))))
            {
                string title = Text(rec, "block", section.Key);
                GUILayout.Space(8f);
                GUILayout.Label(title.Length > 0 ? title : section.Key, _head);
                foreach (string sk in section)
                {
                    ConfigEntryBase entry = null;
                    try { entry = config[new ConfigDefinition(section.Key, sk.Substring(sk.LastIndexOf('.') + 1))]; }
                    catch { }
                    if (entry != null) Setting(rec, sk, entry);
                }
            }
        }

        private static void Setting(Dictionary<string, object> rec, string sk, ConfigEntryBase entry)
        {
            string label = Text(rec, "label", sk);
            if (label.Length == 0) label = entry.Definition.Key;
            var control = Control(rec, sk);
            Type type = entry.SettingType;
            GUILayout.BeginVertical(GUI.skin.box);
            string[] options = null;
            if (type == typeof(bool))
            {
                bool v = entry.BoxedValue is bool && (bool)entry.BoxedValue;
                // The toggle carries the label, so it is pressed by it.
                if (GUILayout.Toggle(v, Unique(label)) != v) _after.Add(() => Set(entry, !v));
            }
            else
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(label, GUILayout.Width(260f));
                if (type == typeof(KeyboardShortcut))
                {
                    bool waiting = _capture == entry;
                    // Pressed again while waiting, it gives up like Esc.
                    if (Button(waiting ? SaText.T("PressKey") : Convert.ToString(entry.BoxedValue, Inv)))
                        _after.Add(() => { _capture = waiting ? null : entry; _choosing = null; });
                }
                else if (control != null && Equals(Get(control, "kind"), "choice") && (options = Get(control, "options") as string[]) != null)
                {
                    string cur = Show(entry.BoxedValue);
                    if (Button(Caption(rec, sk, cur) + " ▾")) _after.Add(() => { _choosing = _choosing == sk ? null : sk; });
                }
                else
                {
                    float step = Step(control), min, max;
                    if (step > 0f && IsNumber(type) && Range(entry, out min, out max)) Slider(entry, step, min, max);
                    Box(sk, entry);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            string help = Text(rec, "help", sk), more = Text(rec, "long", sk);
            if (help.Length > 0) GUILayout.Label(help, _dim);
            if (more.Length > 0 && more != help) GUILayout.Label(more, _dim);
            if (options != null && _choosing == sk)
                foreach (string o in options)
                {
                    string value = o ?? "";
                    if (Button(Caption(rec, sk, value)))
                        _after.Add(() =>
                        {
                            object v;
                            if (Parse(value, entry.SettingType, out v)) Set(entry, v);
                            _choosing = null;
                        });
                }
            GUILayout.EndVertical();
        }

        // A text box over the value's text form: a string as it is typed, a number once what is
        // typed reads as one.
        private static void Box(string sk, ConfigEntryBase entry)
        {
            string shown = Show(entry.BoxedValue), typed;
            object tv;
            // What was typed stays while it doesn't read as a value or still reads as this one; a
            // value changed elsewhere wins.
            if (_typed.TryGetValue(sk, out typed) && (!Parse(typed, entry.SettingType, out tv) || Equals(tv, entry.BoxedValue))) shown = typed;
            GUI.SetNextControlName(sk);
            string now = GUILayout.TextField(shown, GUILayout.MinWidth(200f));
            if (now == shown) return;
            _typed[sk] = now;
            object v;
            if (Parse(now, entry.SettingType, out v)) _after.Add(() => Set(entry, v));
        }

        private static void Slider(ConfigEntryBase entry, float step, float min, float max)
        {
            float v;
            try { v = Convert.ToSingle(entry.BoxedValue, Inv); } catch { return; }
            float now = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(200f));
            if (now == v) return;
            now = Mathf.Clamp(Mathf.Round(now / step) * step, min, max);
            object value;
            if (Parse(now.ToString("R", Inv), entry.SettingType, out value)) _after.Add(() => Set(entry, value));
        }

        private static void Others()
        {
            GUILayout.Label(SaText.T("Collection"), _head);
            foreach (var m in SaOthers.Ours) OtherRow(m);
            GUILayout.Space(10f);
            GUILayout.Label(SaText.T("Recommended"), _head);
            foreach (var m in SaOthers.Melletor) OtherRow(m);
        }

        // A mod by name, installed or not; its button opens the mod's page.
        private static void OtherRow(SaOthers.Info m)
        {
            GUILayout.BeginHorizontal();
            string url = m.Url;
            if (Button(m.Name + " ↗", GUILayout.Width(280f))) _after.Add(() => Url(url));
            GUILayout.Label(SaOthers.IsInstalled(m.Guid) ? SaText.T("Installed") : SaText.T("NotInstalled"), _dim);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        // ---------- values ----------

        private static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        private static float Step(Dictionary<string, object> control)
        {
            try { object s = control != null ? Get(control, "step") : null; return s != null ? Convert.ToSingle(s, Inv) : 0f; }
            catch { return 0f; }
        }

        // A slider needs both ends; BepInEx's AcceptableValueRange names them MinValue and MaxValue.
        private static bool Range(ConfigEntryBase entry, out float min, out float max)
        {
            min = max = 0f;
            try
            {
                var r = entry.Description != null ? entry.Description.AcceptableValues : null;
                if (r == null) return false;
                var t = r.GetType();
                var lo = t.GetProperty("MinValue"); var hi = t.GetProperty("MaxValue");
                if (lo == null || hi == null) return false;
                min = Convert.ToSingle(lo.GetValue(r, null), Inv);
                max = Convert.ToSingle(hi.GetValue(r, null), Inv);
                return max > min;
            }
            catch { return false; }
        }

        private static bool IsNumber(Type t)
        {
            return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
                || t == typeof(float) || t == typeof(double) || t == typeof(decimal);
        }

        private static string Show(object value)
        {
            return Convert.ToString(value, Inv) ?? "";
        }

        // Text as a value of the setting's type; false when it doesn't read as one.
        private static bool Parse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) { value = text ?? ""; return true; }
                text = (text ?? "").Trim();
                if (type.IsEnum) { value = Enum.Parse(type, text, true); return true; }
                value = Convert.ChangeType(text, type, Inv);
                return true;
            }
            catch { return false; }
        }

        private static void Set(ConfigEntryBase entry, object value)
        {
            try { entry.BoxedValue = value; }
            catch (Exception e) { Plugin.Log.LogWarning("Settings window: " + entry.Definition + " was not changed: " + e.Message); }
        }

        private static bool Url(string url)
        {
            try { Application.OpenURL(url); return true; }
            catch (Exception e) { Plugin.Log.LogWarning("Settings window: " + url + " did not open: " + e.Message); return false; }
        }
    }

    // Draws the settings window; SaHost.Activate adds it on an object of its own, and
    // Deactivate destroys that object.
    internal sealed class SaWindow : MonoBehaviour
    {
        private void OnGUI() { SaHost.Draw(); }
    }
}
