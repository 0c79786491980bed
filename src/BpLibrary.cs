using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LazyBearTechnology;
using Rewired;
using UnityEngine;

namespace GK2MoveBuilding
{
    // The blueprint library. Blueprints are kept as copyable text files in the
    // library folder, so they can be shared, collected and moved between saves.
    // A standalone window: it does not bend the build hand panel around it.
    internal static class BpLibrary
    {
        internal static bool Open;

        private static Vector2 _scroll;
        private static List<Row> _rows = new List<Row>();
        private static int _renaming = -1;
        private static string _renameText = "";
        private static int _confirm = -1;           // a row awaiting its second click to delete
        private static float _confirmUntil;
        private static Action<Blueprint, string> _onPick;
        private static Action _onCancel;

        // While the library is open the player's keyboard and mouse maps are off.
        // One lock acquires and releases for every way out, so it cannot be left set.
        private static readonly InputLock _lock = new InputLock();

        private static GUIStyle _name, _dim, _box;

        // Load the library and show the window.
        public static bool Show(Action<Blueprint, string> onPick, Action onCancel)
        {
            Load();
            // With nothing on the clipboard or in the folder the window is not shown, and the
            // input lock is not taken.
            if (_rows.Count == 0) return false;
            _onPick = onPick; _onCancel = onCancel;
            _scroll = Vector2.zero; _renaming = -1; _confirm = -1;
            Open = true;
            _lock.Acquire();
            return true;
        }

        public static void Close()
        {
            Open = false;
            _renaming = -1; _confirm = -1;
            _askDone = null; _askCommit = null;
            _lock.Release();
            WheelGuard(false);
        }

        // ---------- the wheel ----------

        private static bool _wheelGuard;

        // While the pointer is over the window, the game's own input is switched off
        // so the wheel and clicks do not reach the build mode; it is switched back on
        // when the pointer leaves or the window closes.
        private static void WheelGuard(bool on)
        {
            // Repeated calls with the same state do nothing. This is called every frame from
            // GuardOver.
            if (on == _wheelGuard) return;
            try
            {
                if (on)
                {
                    // When the game already has input off, the flag stays false, so leaving the
                    // window will not switch on input this guard never switched off.
                    if (!LazyInput.IsInputActive()) return;   // the game already has it off
                    LazyInput.SetInputActivity(false);
                    _wheelGuard = true;
                    // Keys and clicks already held are cleared so they do not fire once input
                    // returns.
                    LazyInput.ClearAllKeysDown();
                    LazyInput.ClearKey(GameKey.LeftClick);
                    LazyInput.ClearKey(GameKey.RightClick);
                }
                else
                {
                    // The flag is cleared first, so a throwing call still leaves the guard marked
                    // off.
                    _wheelGuard = false;
                    LazyInput.SetInputActivity(true);
                }
            }
            catch (Exception e) { _wheelGuard = false; Plugin.Log.LogWarning("Blueprint: wheel guard: " + e.Message); }
        }

        // The window rect is in scaled GUI units; the mouse is in screen pixels with
        // y measured from the bottom, so both are brought to the same space here.
        private static void GuardOver(Rect win, float s)
        {
            bool over = false;
            try
            {
                Vector3 m = Input.mousePosition;
                // Mouse y counts up from the bottom of the screen and GUI y counts down from the
                // top, so y is flipped first. The rect is then multiplied by the GUI scale. With s
                // = 1.333 (1440 px high), a window edge at 300 GUI units sits at 400 pixels.
                float my = Screen.height - m.y;
                over = m.x >= win.xMin * s && m.x <= win.xMax * s && my >= win.yMin * s && my <= win.yMax * s;
            }
            catch { }
            WheelGuard(over);
        }

        // ---------- asking for a name ----------

        // A small name box; cancel/skip saves without a name.
        private static string _askText = "";
        private static Action<string> _askCommit;
        private static Action _askDone;

        public static void AskName(string offered, Action<string> commit, Action done)
        {
            _askCommit = commit; _askDone = done;
            _askText = offered ?? "";
            _scroll = Vector2.zero; _renaming = -1; _confirm = -1;
            Open = true;
            _lock.Acquire();
        }

        private static void FinishAsk(bool save)
        {
            // Close clears _askCommit and _askDone, so both callbacks are taken into locals before
            // it runs.
            var commit = _askCommit; var done = _askDone;
            string t = (_askText ?? "").Trim();
            Close();
            // Commit gets null when the player skips, or when the name trims down to nothing. It
            // runs after Close, so a callback that opens the window again finds a clean state.
            try { if (commit != null) commit(save && t.Length > 0 ? t : null); }
            catch (Exception e) { Plugin.Log.LogWarning("Blueprint: " + e); }
            try { if (done != null) done(); } catch (Exception e) { Plugin.Log.LogWarning("Blueprint: " + e); }
        }

        private static void DrawAsk()
        {
            Styles();
            // GUI scale against a 1080-line reference. 2160 lines gives s = 2. 720 lines gives
            // 0.667, which is clamped to 1, so the window is never shrunk below its design size.
            float s = Mathf.Max(1f, Screen.height / 1080f);
            Matrix4x4 prev = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            float W = Screen.width / s, H = Screen.height / s, w = Mathf.Min(460f, W - 40f), h = 130f;
            var win = new Rect((W - w) / 2f, (H - h) / 2f, w, h);
            GuardOver(win, s);
            GUI.Box(win, GUIContent.none);
            GUI.Box(win, GUIContent.none);
            GUILayout.BeginArea(new Rect(win.x + 12f, win.y + 10f, win.width - 24f, win.height - 20f));

            GUILayout.Label(BpText.LibNameAsk, _name, GUILayout.Height(24f));
            GUI.SetNextControlName("bp_name");
            // Names are capped at 40 characters.
            _askText = GUILayout.TextField(_askText, 40, GUILayout.Height(26f));
            Event e = Event.current;
            // focus the name box once it is on screen, so the player can type straight away
            if (GUI.GetNameOfFocusedControl() != "bp_name" && e.type == EventType.Repaint) GUI.FocusControl("bp_name");
            bool enter = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            bool esc = e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape;

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            bool save = GUILayout.Button(BpText.LibSave, GUILayout.Height(26f));
            bool skip = GUILayout.Button(BpText.LibSkip, GUILayout.Height(26f));
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            GUI.matrix = prev;
            // Enter and Escape are consumed so they are not also handled elsewhere after the box
            // closes.
            if (enter || esc) e.Use();
            if (save || enter) { FinishAsk(true); return; }
            if (skip || esc) FinishAsk(false);
        }

        private static void Cancel()
        {
            // Close clears _onCancel, so it is read first. The callback runs only once the window
            // is shut.
            var c = _onCancel;
            Close();
            if (c != null) c();
        }

        private static void Pick(Row r)
        {
            // Close clears _onPick, so it is read first. Picking closes the window before the
            // layout is handed on.
            var p = _onPick;
            Close();
            if (p != null) p(r.Bp, r.Text);
        }

        // ---------- the list ----------

        private sealed class Row
        {
            public string Path;      // null if it lives only on the clipboard
            public Blueprint Bp;
            public string Text;      // for copying out again
            public string Summary;
            public DateTime When;
            public string Name { get { return string.IsNullOrEmpty(Bp.Name) ? "Layout" : Bp.Name; } }
        }

        private static void Load()
        {
            _rows = new List<Row>();

            // The current clipboard, if it is a blueprint, labelled as such.
            string clip = null;
            try { clip = GUIUtility.systemCopyBuffer; } catch { }
            string err;
            if (Blueprint.LooksLike(clip))
            {
                Blueprint b = Blueprint.Decode(clip, out err);
                if (b != null) _rows.Add(new Row { Bp = b, Text = clip, Summary = Summarize(b), When = DateTime.Now });
            }

            try
            {
                if (Directory.Exists(Blueprint.Folder))
                    foreach (var fi in new DirectoryInfo(Blueprint.Folder).GetFiles("*.txt").OrderByDescending(x => x.LastWriteTimeUtc))
                    {
                        try
                        {
                            string text = File.ReadAllText(fi.FullName);
                            // Make sure it decodes — a stray text file should not become a row that does nothing.
                            Blueprint b = Blueprint.Decode(text, out err);
                            // Files that do not decode are skipped, and any read error drops just
                            // that file.
                            if (b == null) continue;
                            // And should not duplicate the clipboard row if we just saved the current one.
                            if (_rows.Count > 0 && _rows[0].Path == null && _rows[0].Text.Trim() == text.Trim())
                                _rows.RemoveAt(0);
                            _rows.Add(new Row { Path = fi.FullName, Bp = b, Text = text, Summary = Summarize(b), When = fi.LastWriteTime });
                        }
                        catch { }
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blueprint: could not read the library: " + e.Message); }
        }

        // What is in it, in building names, for the row — so two blueprints with the
        // same count of pieces are still told apart. Commonest first, at most four
        // kinds, with an ellipsis when there are more.
        private static string Summarize(Blueprint bp)
        {
            string[] kinds = bp.Pieces.GroupBy(p => p.Id).OrderByDescending(g => g.Count()).Take(4)
                .Select(g => { string n = LLBase.L(g.Key); return (string.IsNullOrEmpty(n) ? g.Key : n) + " ×" + g.Count(); }).ToArray();
            string s = string.Join(", ", kinds);
            // Counts the distinct kinds past the four shown. Six kinds gives 2, which adds the
            // ellipsis. Four or fewer adds nothing.
            int more = bp.Pieces.GroupBy(p => p.Id).Count() - 4;
            return more > 0 ? s + " …" : s;
        }

        // ---------- file handling ----------

        // Writes the blueprint to a file in the library folder (or refreshes it).
        private static void Save(Row r)
        {
            string path = Blueprint.Save(r.Bp, r.Text);
            // A null path leaves the row as a clipboard row, so its Save button stays.
            if (path != null) { r.Path = path; r.When = DateTime.Now; }
        }

        private static void Rename(Row r, string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return;
            r.Bp.Name = name;
            // Re-encoded so that copying the text out again carries the new name.
            r.Text = r.Bp.Encode();
            if (r.Path != null)
                try
                {
                    // The file name follows the layout's name; the original timestamp
                    // prefix is kept.
                    string stamp = Path.GetFileName(r.Path).Length >= 15 ? Path.GetFileName(r.Path).Substring(0, 15) : DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    // Characters the file system refuses are replaced with '_', so any typed name
                    // can become a file name.
                    string safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                    string dest = Path.Combine(Blueprint.Folder, stamp + "_" + safe + "_" + r.Bp.Pieces.Count + "pcs.txt");
                    // The new text is written to the current file before the move, so the contents
                    // are updated even if the move fails.
                    File.WriteAllText(r.Path, r.Text, new UTF8Encoding(false));
                    // The comparison ignores case, so a name that differs only in case is not
                    // moved onto itself.
                    if (!string.Equals(dest, r.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        // File.Move throws when the target exists, so an older file with that
                        // exact name is replaced.
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(r.Path, dest);
                        r.Path = dest;
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Blueprint: could not rename: " + e.Message); }
        }

        private static void Delete(Row r)
        {
            try { if (r.Path != null && File.Exists(r.Path)) File.Delete(r.Path); }
            catch (Exception e) { Plugin.Log.LogWarning("Blueprint: could not delete: " + e.Message); }
            // The row leaves the list even if the file could not be deleted.
            _rows.Remove(r);
        }

        // ---------- the window ----------

        private static void Styles()
        {
            if (_name != null) return;
            _name = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.95f, 0.8f, 0.5f) }, clipping = TextClipping.Clip };
            _dim  = new GUIStyle(GUI.skin.label) { fontSize = 12, normal = { textColor = new Color(0.8f, 0.78f, 0.72f) }, clipping = TextClipping.Clip };
            _box = new GUIStyle(GUI.skin.box);
        }

        public static void Draw()
        {
            if (!Open) return;
            if (Event.current == null) return;
            try
            {
                // Ask FIRST: asking for a layout's name is its own moment and is not
                // dismissed with the build mode.
                if (_askCommit != null) { DrawAsk(); return; }
                // Leaving the build mode closes the library through the cancel path.
                if (!Move.BuildModeActive()) { Cancel(); return; }   // left the build mode
                Event e = Event.current;
                // While a name is being edited, Escape belongs to the rename box and only ends the
                // edit.
                if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && _renaming < 0) { e.Use(); Cancel(); return; }

                Styles();
                float s = Mathf.Max(1f, Screen.height / 1080f);
                Matrix4x4 prev = GUI.matrix;
                GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
                float W = Screen.width / s, H = Screen.height / s;
                float w = Mathf.Min(640f, W - 40f), h = Mathf.Min(520f, H - 40f);
                var win = new Rect((W - w) / 2f, (H - h) / 2f, w, h);

                GuardOver(win, s);
                GUI.Box(win, GUIContent.none);
                GUI.Box(win, GUIContent.none);
                GUILayout.BeginArea(new Rect(win.x + 12f, win.y + 10f, win.width - 24f, win.height - 20f));

                GUILayout.BeginHorizontal();
                GUILayout.Label(BpText.LibTitle, _name, GUILayout.Height(24f));
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("?", GUILayout.Width(28f), GUILayout.Height(24f))) SaSettings.OpenFaq("move-buildings#blueprints");
                // A control returns in the middle of layout, so every group opened so far is ended
                // and the matrix restored before leaving.
                if (GUILayout.Button(BpText.LibClose, GUILayout.Width(80f), GUILayout.Height(24f))) { Cancel(); GUILayout.EndHorizontal(); GUILayout.EndArea(); GUI.matrix = prev; return; }
                GUILayout.EndHorizontal();

                _scroll = GUILayout.BeginScrollView(_scroll);
                // An armed delete lapses back to its normal label once its time runs out.
                if (_confirm >= 0 && Time.unscaledTime > _confirmUntil) _confirm = -1;

                for (int i = 0; i < _rows.Count; i++)
                {
                    Row r = _rows[i];
                    GUILayout.BeginVertical(_box);

                    GUILayout.BeginHorizontal();
                    if (_renaming == i)
                    {
                        GUI.SetNextControlName("bp_rename");
                        _renameText = GUILayout.TextField(_renameText, 40, GUILayout.Height(24f));
                        if (GUI.GetNameOfFocusedControl() != "bp_rename" && Event.current.type == EventType.Repaint)
                            GUI.FocusControl("bp_rename");
                        Event re = Event.current;
                        bool enter = re.type == EventType.KeyDown && (re.keyCode == KeyCode.Return || re.keyCode == KeyCode.KeypadEnter);
                        bool esc = re.type == EventType.KeyDown && re.keyCode == KeyCode.Escape;
                        if (GUILayout.Button(BpText.LibSave, GUILayout.Width(90f), GUILayout.Height(24f)) || enter) { Rename(r, _renameText); _renaming = -1; if (enter) re.Use(); }
                        else if (esc) { _renaming = -1; re.Use(); }
                    }
                    else
                    {
                        GUILayout.Label(r.Name + (r.Path == null ? "   (" + BpText.LibClipboard + ")" : ""), _name, GUILayout.Height(22f));
                        GUILayout.FlexibleSpace();
                        GUILayout.Label(string.Format(BpText.LibPieces, r.Bp.Pieces.Count), _dim, GUILayout.Width(90f));
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.Label(r.Summary + (r.Path != null ? "   ·   " + r.When.ToString("yyyy-MM-dd HH:mm") : ""), _dim);

                    GUILayout.BeginHorizontal();
                    // Pick closes the window, so the open groups are ended here and not by the
                    // loop.
                    if (GUILayout.Button(BpText.LibPaste, GUILayout.Height(24f))) { Pick(r); GUILayout.EndHorizontal(); GUILayout.EndVertical(); GUILayout.EndScrollView(); GUILayout.EndArea(); GUI.matrix = prev; return; }
                    if (r.Path == null)
                    {
                        if (GUILayout.Button(BpText.LibSaveToLibrary, GUILayout.Height(24f))) Save(r);
                    }
                    else
                    {
                        if (GUILayout.Button(BpText.LibRename, GUILayout.Height(24f))) { _renaming = i; _renameText = r.Name; }
                        if (GUILayout.Button(BpText.LibCopyText, GUILayout.Height(24f)))
                            try { GUIUtility.systemCopyBuffer = r.Text; } catch { }
                        bool sure = _confirm == i;
                        if (GUILayout.Button(sure ? BpText.LibDeleteSure : BpText.LibDelete, GUILayout.Height(24f)))
                        {
                            // Second click within the window deletes. The list has changed, so
                            // drawing stops this frame and does not index past the removed row.
                            if (sure) { Delete(r); _confirm = -1; GUILayout.EndHorizontal(); GUILayout.EndVertical(); GUILayout.EndScrollView(); GUILayout.EndArea(); GUI.matrix = prev; return; }
                            // The first click only arms the button, for three seconds of unscaled
                            // time, so it still counts down while the game is paused.
                            _confirm = i; _confirmUntil = Time.unscaledTime + 3f;
                        }
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.EndVertical();
                }

                GUILayout.EndScrollView();
                GUILayout.EndArea();
                GUI.matrix = prev;
            }
            catch (Exception e) { if (!(e is ExitGUIException)) Plugin.Log.LogWarning("Blueprint: library window: " + e.Message); GUI.matrix = Matrix4x4.identity; }
        }
    }

    // Keeps the player's keys out of the game while one of this mod's windows is
    // open, so typing in a name box never reaches the build-mode controls. It
    // disables every enabled keyboard and mouse map of every Rewired player and
    // re-enables exactly those on release. Acquire/Release are idempotent.
    internal sealed class InputLock
    {
        private readonly List<ControllerMap> _disabled = new List<ControllerMap>();
        private bool _held;

        public void Acquire()
        {
            // Repeated Acquire calls do nothing until Release, so maps disabled by this lock are
            // never recorded twice.
            if (_held) return;
            _held = true;
            try
            {
                _disabled.Clear();
                // If Rewired is not ready the lock is still marked held with nothing recorded, and
                // Release then only clears the flag.
                if (!ReInput.isReady) return;
                foreach (Player p in ReInput.players.AllPlayers)
                {
                    if (p == null) continue;
                    foreach (ControllerType ct in new[] { ControllerType.Keyboard, ControllerType.Mouse })
                        foreach (ControllerMap cm in p.controllers.maps.GetAllMaps(ct))
                            if (cm != null && cm.enabled) { cm.enabled = false; _disabled.Add(cm); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blueprint: input lock: " + e.Message); }
        }

        public void Release()
        {
            if (!_held) return;
            _held = false;
            // Each map is re-enabled on its own, so one failure does not leave the rest disabled.
            foreach (ControllerMap cm in _disabled)
                try { cm.enabled = true; } catch { }
            _disabled.Clear();
        }
    }

}
