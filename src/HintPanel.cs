using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

namespace GK2MoveBuilding;

// The hints for the blueprint copy and paste modes: keycap chips drawn with IMGUI, anchored
// just above the game's build-mode exit hint bar, else near the bottom-right screen corner.
internal static class HintPanel
{
    /// <summary>
    /// Mode plus the values that change the text; the rows are rebuilt only when this changes.
    /// </summary>
    private static string _stateKey;
    private static string _title;
    private static List<Row> _rows = new();
    private static string _note;
    /// <summary>
    /// Compared against unscaled time, so the note still expires while the game is paused or
    /// slowed.
    /// </summary>
    private static float _noteUntil;

    private sealed class Row
    {
        public string Cap;
        public string Text;
    }

    // A message to the player, shown at the top of the panel for a few seconds.
    public static void Note(string text, float seconds)
    {
        _note = text;
        _noteUntil = Time.unscaledTime + seconds;
    }

    public static void ClearNote()
    {
        _note = null;
        _noteUntil = 0;
    }

    // Builds the title + rows for the armed mode. Returns false when nothing is armed.
    // The rows are only rebuilt when the state key changes.
    private static bool Fill()
    {
        string key;
        string title = null;
        var rows = new List<Row>();
        var pad = Pad.Active;
        if (BpPaste.State == PasteState.Aiming)
        {
            var n = BpPaste.ItemCount;
            // Includes the pad flag: switching between pad and keyboard rebuilds the rows, and on
            // a pad the panel shows the title only.
            key = "paste" + n + pad;
            if (key != _stateKey)
            {
                title = BpText.PasteLabel + ", " + string.Format(BpText.LibPieces, n);
                if (!pad)
                {
                    rows.Add(new Row { Cap = BpText.KeyLmb, Text = BpText.LibPaste });
                    rows.Add(new Row { Cap = KeyOf(GameKey.Rotate, "R"), Text = BpText.HintTurn });
                    rows.Add(new Row { Cap = KeyOf(GameKey.Back, "Esc"), Text = BpText.DlgCancel });
                }
            }
        }
        else if (BpCopy.Armed)
        {
            var first = BpCopy.HasFirstCorner;
            key = "copy" + first + pad;
            if (key != _stateKey)
            {
                title = BpText.CopyLabel;
                if (!pad)
                {
                    rows.Add(new Row { Cap = BpText.KeyLmb, Text = first ? BpText.HintCorner2 : BpText.HintCorner1 });
                    rows.Add(new Row { Cap = KeyOf(GameKey.Back, "Esc"), Text = BpText.DlgCancel });
                }
            }
        }
        else
        {
            // Cleared on disarm, so the same mode armed again rebuilds its rows rather than
            // keeping stale text.
            _stateKey = null;
            return false;
        }

        // Nothing changed between frames -> the rows above are already the ones on screen.
        if (key != _stateKey)
        {
            _stateKey = key;
            _title = title;
            _rows = rows;
        }

        return true;
    }

    // The keycap a chip draws is the player's binding for the action, read from the game's
    // key bindings and named through its ControllerIconLibrary; the fallback when none is found.
    private static string KeyOf(GameKey action, string fallback)
    {
        try
        {
            var bindings = LazyInput.GameBindings;
            if (bindings != null && bindings.keyBindings != null)
            {
                foreach (var kb in bindings.keyBindings)
                {
                    if (kb != null && kb.gameKey == action)
                    {
                        var r = LazyInput.ControllerIconLibrary;
                        // The first binding for the action wins; without an icon library the raw
                        // KeyCode name is shown.
                        return r != null ? r.GetKeycodeString(kb.keyCode) : kb.keyCode.ToString();
                    }
                }
            }
        }
        catch { }

        return fallback;
    }

    // Where to draw, in screen points: the right edge and top of the game's exit-hint bar,
    // plus the screen points per canvas unit. The bar is the parent of the BuildingHUD exit
    // hint's holder. Returns false when the bar can't be read.
    private static bool Bar(out float right, out float top, out float unit)
    {
        right = top = unit = 0;
        try
        {
            // Cached: found once, then reused while it lives.
            if (_bar == null)
            {
                var hud = LazyUI.Get<BuildingHUD>();
                var hint = hud != null ? Traverse.Create(hud).Field("exitHint").GetValue<Component>() : null;
                var wrapper = hint != null ? hint.transform.parent : null;
                _bar = wrapper != null ? wrapper.parent as RectTransform : null;
            }

            if (_bar == null || !_bar.gameObject.activeInHierarchy)
            {
                return false;
            }

            var canvas = _bar.GetComponentInParent<Canvas>();
            Camera cam = null;
            // An overlay canvas needs a null camera for WorldToScreenPoint; other render modes
            // need their own camera.
            if (canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                cam = canvas.rootCanvas.worldCamera; // null for a camera-less world canvas -> screen-space math
            }

            var c = new Vector3[4];
            _bar.GetWorldCorners(c);
            // Corners 0 and 2 are bottom-left and top-right.
            var bl = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
            var tr = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
            var w = _bar.rect.width;
            if (w < 1f)
            {
                return false;
            }

            // For example, a 400-unit-wide bar spanning 800 screen points gives 2 points per unit.
            unit = (tr.x - bl.x) / w; // screen points per canvas unit
            if (unit < 0.5f || unit > 30f)
            {
                return false; // a zoom that does not make sense - not worth drawing from
            }

            right = tr.x;
            top = Screen.height - tr.y; // screen y comes from the bottom; IMGUI's from the top
            return true;
        }
        catch
        {
            // Dropped on failure, so the next frame looks the bar up again.
            _bar = null;
            return false;
        }
    }

    private static void Box(Rect r, Color c)
    {
        var prev = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = prev;
    }

    // Text with a dark drop shadow behind it, offset in proportion to the font size.
    private static void Text(Rect r, string text, GUIStyle style, Color color)
    {
        var prev = style.normal.textColor;
        style.normal.textColor = new Color(0.08f, 0.07f, 0.1f, 0.95f);
        // At size 28 the shadow is offset 2 points; it is never below 1 point.
        var sh = Mathf.Max(1f, style.fontSize / 14f); // proportional shadow, ~1pt at the game scale
        GUI.Label(new Rect(r.x + sh, r.y + sh, r.width, r.height), text, style);
        style.normal.textColor = color;
        GUI.Label(r, text, style);
        style.normal.textColor = prev;
    }

    public static void Draw()
    {
        var e = Event.current;
        if (e == null || e.type != EventType.Repaint)
        {
            // IMGUI runs OnGUI for every event; drawing only on Repaint keeps the panel from being
            // drawn more than once per frame.
            return; // IMGUI draws stack on every event - one drawing, on the repaint
        }

        if (BpLibrary.Open || !Move.BuildModeActive())
        {
            return;
        }

        try
        {
            if (!Fill())
            {
                return;
            }

            var noting = _note != null && Time.unscaledTime < _noteUntil;
            if ((_rows == null || _rows.Count == 0) && string.IsNullOrEmpty(_title) && !noting)
            {
                return;
            }

            // The game's chip bar if it can be read; else near the screen's bottom-right corner.
            float barRight, barTop, unit;
            if (Bar(out barRight, out barTop, out unit))
            {
                barTop -= 4f * unit; // 4 canvas units above the bar: a small gap
            }
            else
            {
                // Fallback scale: 1080 screen rows give 2 points per unit, and the scale never
                // drops below 2.
                unit = Mathf.Max(2f, Screen.height / 540f);
                barRight = Screen.width - 9f * unit;
                barTop = Screen.height - 70f * unit;
            }

            var capSize = 16f * unit;
            var gap = 1f * unit;
            var pad = 5f * unit;
            var fontSize = Mathf.Round(capSize * 0.62f);
            // Styles need GUI.skin, which is only available inside OnGUI, so they are built on the
            // first draw and not when the class loads.
            if (_label == null)
            {
                // created once; Text() sets the colour per call
                _label = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    clipping = TextClipping.Overflow,
                    wordWrap = false,
                    richText = false,
                };
                _cap = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    clipping = TextClipping.Overflow,
                    wordWrap = false,
                    fontStyle = FontStyle.Bold,
                };
            }

            // The font size is set on every draw, since the unit can change with resolution or
            // with the bar's scale.
            _label.fontSize = _cap.fontSize = (int)fontSize;
            var msgCol = new Color(0.851f, 0.702f, 0.475f, 1f); // amber #D9B379: descriptions and notes
            var capCol = new Color(1f, 0.765f, 0f, 1f); // gold: the keycap labels
            var titleCol = new Color(0.72f, 0.64f, 0.5f, 1f); // dimmed amber for the title
            var colGap = 0.5f * capSize; // between a keycap and its description (keycap = game button size)

            var wRows = new List<Vector2>();
            var inner = 0f; // widest [keycap][desc] row
            foreach (var r in _rows)
            {
                // A keycap is at least square and gets 0.3 cap of padding on each side of its
                // label.
                var wc = Mathf.Max(capSize, _cap.CalcSize(new GUIContent(r.Cap)).x + 0.6f * capSize);
                var wt = _label.CalcSize(new GUIContent(r.Text)).x;
                wRows.Add(new Vector2(wc, wt));
                inner = Mathf.Max(inner, wc + colGap + wt);
            }

            var wTitle = string.IsNullOrEmpty(_title) ? 0f : _label.CalcSize(new GUIContent(_title)).x;
            inner = Mathf.Max(inner, wTitle);
            // At least 22 caps wide, but never over 38% of the screen; the note wraps inside this
            // width.
            var panelW = Mathf.Min(Screen.width * 0.38f, Mathf.Max(inner, 22f * capSize)); // wrap a long note, mind the screen
            float noteH = 0;
            float noteW = 0;
            var noteStyle = new GUIStyle(_label) { wordWrap = true, alignment = TextAnchor.UpperRight };
            if (noting)
            {
                // The +2 keeps a note that just fits from wrapping on rounding.
                noteW = Mathf.Min(_label.CalcSize(new GUIContent(_note)).x + 2f, panelW - capSize - colGap);
                noteH = Mathf.Max(capSize, noteStyle.CalcHeight(new GUIContent(_note), noteW)) + gap;
                inner = Mathf.Max(inner, noteW + colGap + capSize); // the note carries its keycap too
            }

            // Rows are separated by gaps, so the last row's trailing gap is taken back; the note's
            // height already includes its own gap.
            var totH = pad * 2 + noteH + (string.IsNullOrEmpty(_title) ? 0f : capSize + gap) + _rows.Count * (capSize + gap) - (_rows.Count > 0 ? gap : 0);
            var totW = inner + pad * 2;
            // Grows up and left from the anchor: right edge on the bar's right edge, bottom at the
            // bar's top.
            var box = new Rect(barRight - totW, barTop - totH, totW, totH);
            Box(box, new Color(0.07f, 0.07f, 0.1f, 0.62f)); // 38% see-through panel: the scene reads behind the text
            var y = box.y + pad;
            var inRight = box.xMax - pad;
            if (noting)
            {
                Text(new Rect(inRight - noteW, y, noteW, noteH - gap), _note, noteStyle, msgCol);
                // the note's own "!" keycap, just left of the note text
                var noteCap = new Rect(inRight - noteW - colGap - capSize, y, capSize, capSize);
                Box(noteCap, new Color(0.12f, 0.12f, 0.16f, 0.95f));
                Box(new Rect(noteCap.x, noteCap.y, noteCap.width, Mathf.Max(1f, unit * 0.5f)), new Color(0.42f, 0.42f, 0.5f, 1f));
                Box(new Rect(noteCap.x, noteCap.yMax - Mathf.Max(1f, unit * 0.5f), noteCap.width, Mathf.Max(1f, unit * 0.5f)), new Color(0.04f, 0.04f, 0.06f, 1f));
                Text(noteCap, "!", _cap, capCol);
                y += noteH;
            }

            if (!string.IsNullOrEmpty(_title))
            {
                var titleStyle = new GUIStyle(_label) { alignment = TextAnchor.MiddleRight };
                Text(new Rect(inRight - inner, y, inner, capSize), _title, titleStyle, titleCol);
                y += capSize + gap;
            }

            for (var i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                var wc = wRows[i].x;
                var wt = wRows[i].y;
                var textX = inRight - wt; // descriptions right-aligned; the keycap sits just before them
                Text(new Rect(textX, y, wt + 2f, capSize), r.Text, _label, msgCol);
                var cap = new Rect(textX - colGap - wc, y, wc, capSize);
                Box(cap, new Color(0.12f, 0.12f, 0.16f, 0.95f));
                Box(new Rect(cap.x, cap.y, cap.width, Mathf.Max(1f, unit * 0.5f)), new Color(0.42f, 0.42f, 0.5f, 1f));
                Box(new Rect(cap.x, cap.yMax - Mathf.Max(1f, unit * 0.5f), cap.width, Mathf.Max(1f, unit * 0.5f)), new Color(0.04f, 0.04f, 0.06f, 1f));
                Text(cap, r.Cap, _cap, capCol);
                y += capSize + gap;
            }
        }
        catch (Exception ex)
        {
            // Logged once only, since a persistent fault would otherwise log on every repaint.
            if (!_loggedFail)
            {
                _loggedFail = true;
                Plugin.Log.LogWarning("Blueprint: hint panel: " + ex.Message);
            }
        }
    }

    private static GUIStyle _label;
    private static GUIStyle _cap;
    private static RectTransform _bar;
    private static bool _loggedFail;
}
