using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GK2MoveBuilding
{
    // A small icon to the left of a building window's close button that
    // takes you to the next tier, without going through the shop.
    internal static class UpgradeIcon
    {
        static GameObject _root;
        static RectTransform _button, _labelRect;
        static TextMeshProUGUI _label;
        static object _window;
        static Wgo _station;
        static string _next;          // next tier's id, or null at the last one
        static Wgo _pending;          // held while the window's close animation runs
        static float _pendingSince;
        static bool _warned;
        // Every tooltip-like control in the scene; the icon hides under them.
        static readonly List<RectTransform> Popups = new List<RectTransform>();
        static readonly string[] PopupTypes = { "UITooltip", "UICraftHintWidget", "UIMouseTooltip", "UIQualityTooltipWidget" };
        static bool _popupsFound;
        static bool _sceneHooked;
        // Resolved once from the game's assembly; names missing in this
        // build are left out.
        static Type[] _popupTypes;
        // Scratch buffer for GetWorldCorners.
        static readonly Vector3[] Corners = new Vector3[4];
        const string RootName = "GK2MoveBuilding_UpgradeIcon";
        static float _scannedAt;
        static object _scannedFor;
        static float _portraitOffset;
        static bool _hasPortrait;
        static Canvas _canvas;   // our own, sorted above the game's
        static Sprite _sprite;
        // Pixels across the icon.
        const int IconPixels = 15;

        static readonly HashSet<string> Logged = new HashSet<string>();
        internal static readonly string[] LabelText =
        {
            "Upgrade: {0}", "Улучшить: {0}", "Verbessern: {0}",
            "Améliorer : {0}", "Mejorar: {0}", "Melhorar: {0}",
            "Ulepsz: {0}", "Geliştir: {0}", "アップグレード：{0}",
            "升级：{0}", "업그레이드: {0}",
        };

        static string LabelFor(string next)
        {
            string text = string.Format(Ui.PickText(LabelText, "UpgradeTo"), Upgrade.Name(next));
            // With a pad active, the label is prefixed by the configured key's glyph when one
            // exists.
            if (!Pad.Active) return text;
            string glyph = Pad.Glyph(Pad.Parse(Plugin.PadUpgradeKey.Value, GameKey.None));
            return string.IsNullOrEmpty(glyph) ? text : glyph + " " + text;
        }

        static readonly FieldInfo ActiveWindow =
            AccessTools.Field(typeof(LazyWindowsStackController), "activeWindow");

        public static void Tick()
        {
            // Runs before the early returns, because Move, UpgradeFlow or a hidden window must not
            // keep a queued upgrade from starting.
            TickPending();
            try
            {
                // Moving a building - its window closed on purpose and
                // another one opens under the pointer. Don't rebuild the
                // chain and flip the icon.
                if (!Plugin.UpgradeInPlace.Value || Move.Active || UpgradeFlow.Busy)
                {
                    Hide();
                    return;
                }
                // activeWindow is a static field, so it is read with a null target.
                object window = ActiveWindow != null ? ActiveWindow.GetValue(null) : null;
                if (window == null || !IsShown(window))
                {
                    _window = null;
                    Hide();
                    return;
                }
                // Resolve reflects over every field of the window's data, so it runs only when a
                // different window becomes active, not every frame.
                if (!ReferenceEquals(window, _window))
                {
                    _window = window;
                    Resolve(window);
                }
                if (_station == null || _station.Data == null)
                {
                    Hide();
                    return;
                }
                if (!Place(window))
                {
                    Hide();
                    return;
                }
                if (!Plugin.UpgradeIconShown.Value || UnderPopup()) Hide();
                else Show();
                // Pad.Down fires on the edge of a whole press, so the
                // confirmation this opens after the flow's delay doesn't see
                // the same press running down and close itself.
                GameKey pad = Pad.Parse(Plugin.PadUpgradeKey.Value, GameKey.None);
                // Consume keeps the same press from reaching the game's own handling of that key.
                if (Pad.Active && Pad.Down(pad)) { Pad.Consume(pad); Press(); }
            }
            catch (Exception ex)
            {
                // Per frame - a persistent failure logs once per session, not
                // forty times a second.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Upgrade icon: " + ex.Message); }
                Hide();
            }
        }

        static bool IsShown(object window)
        {
            // A window type without an IsShown property counts as not shown, which hides the icon.
            try { return Traverse.Create(window).Property("IsShown").GetValue<bool>(); }
            catch { return false; }
        }

        // What the window is showing and the next tier after it. Taken from
        // the window's data rather than from what was clicked, which a moved
        // building's window may come from.
        static void Resolve(object window)
        {
            _station = null;
            _next = null;
            object data = null;
            try { data = Traverse.Create(window).Field("data").GetValue(); } catch { }
            if (data == null) return;
            // The field is declared as the WGO view in some windows and as
            // its data in others - either way the object carries an id.
            // Walking the whole class chain - fields declared on a base type
            // are read at that type.
            for (Type t = data.GetType(); t != null && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                WgoData d = null;
                try
                {
                    object v = f.GetValue(data);
                    if (v is Wgo dv) d = dv.Data;
                    // ZombieWgoData extends WgoData and is skipped.
                    else if (v is WgoData wd && !(wd is ZombieWgoData)) d = wd;
                }
                catch { }
                // Fields that hold nothing with an id, or whose tier is the last one, are passed
                // over; the first field leading to a next tier and a live view is the one used.
                if (d == null || d.id == null) continue;
                string next = Upgrade.NextTier(d.id);
                if (next == null) continue;
                // The view of that very building, found by its unique id.
                Wgo view = null;
                // Without a view in the scene, the icon isn't offered for that field.
                try { view = GameScene.GetWgoViewGlobal(d.UniqueId); } catch { }
                if (view == null) continue;
                _station = view;
                _next = next;
                return;
            }
        }

        // Closes the window; the upgrade flow starts once its close
        // animation is over (see TickPending).
        static void Press()
        {
            // Copied first because _station is cleared below, while the pending upgrade still
            // needs it.
            Wgo station = _station;
            if (station == null) return;
            try { Traverse.Create(_window).Method("Close").GetValue(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Upgrade icon: could not close the window: " + ex.Message); }
            // Close may fail, yet the upgrade is still queued; TickPending's timeout releases it.
            _pending = station;
            _pendingSince = Time.unscaledTime;
            // Clearing the window means the next window opened is resolved fresh, even if it is
            // the same instance.
            _window = null;
            _station = null;
            Hide();
        }

        // Released once no modal window is open any more. Together with a
        // timeout - so a close that doesn't clear the flag can't leave the
        // flow stuck.
        static void TickPending()
        {
            if (_pending == null) return;
            bool closing = false;
            try { closing = LazyWindowsStackController.HasAnyModalWindowOpened; }
            catch { }
            // While a modal window still reports open, the flow waits, but never longer than 1.5
            // seconds after the press; past that, Begin runs even if the flag never clears.
            if (closing && Time.unscaledTime - _pendingSince < 1.5f) return;
            Wgo station = _pending;
            _pending = null;
            UpgradeFlow.Begin(station);
        }

        // Left of the close button, or left of the portrait where one is
        // found. False when the window has no visible close button.
        static bool Place(object window)
        {
            Component closeButton = null;
            Canvas gameCanvas = null;
            try
            {
                var t = Traverse.Create(window);
                closeButton = t.Field("closeButton").GetValue<Component>();
                gameCanvas = t.Field("canvas").GetValue<Canvas>();
            }
            catch { }
            var rt = closeButton != null ? closeButton.transform as RectTransform : null;
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            // World-space canvases need their camera for the projection.
            Camera cam = gameCanvas != null && gameCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? gameCanvas.worldCamera : null;
            Rect win = ScreenRect(rt, cam);
            float side = win.height;
            // Default anchor when no portrait is found: 1.2 button heights left of the close
            // button, so a 40 px button puts it 48 px to the left.
            float left = win.xMin - side * 1.2f;
            // Rescanned when the window changes or half a second has passed.
            if (!ReferenceEquals(window, _scannedFor) || Time.unscaledTime - _scannedAt > 0.5f)
            {
                // Set before the find so a window whose scan throws is retried only after half a
                // second.
                _scannedFor = window;   // before the find - one that throws must not be re-run every frame
                _scannedAt = Time.unscaledTime;
                float p = FindPortrait(window, rt, cam, win);
                _hasPortrait = p < float.MaxValue;
                // Stored relative to the close button's left edge, so the portrait position
                // follows the window if it moves between rescans. When no portrait is found, p is
                // float.MaxValue and the offset is ignored because _hasPortrait is false.
                _portraitOffset = p - win.xMin;
                // Once per window type this session.
                if (Logged.Add(window.GetType().Name))
                    Plugin.Log.LogInfo("Upgrade icon: " + window.GetType().Name + " - " + (_hasPortrait ? "left of the portrait" : "no portrait, next to the close button"));
            }
            if (_hasPortrait) left = win.xMin + _portraitOffset;
            // Whole multiples of the scale the game draws its UI at, so the
            // pixel art lands on whole output pixels.
            float u = Mathf.Max(1f, Mathf.Floor(Screen.height / 540f));
            float s = IconPixels * u;
            Ensure(window);
            // Layer runs every frame, so the icon follows the window's canvas if its sorting or
            // camera changes.
            Layer(gameCanvas);
            _button.sizeDelta = new Vector2(s, s);
            // The icon's right edge sits 23 * u px left of the anchor; with u = 2, s = 30 and left
            // = 500 that is x = 500 - 30 - 46 = 424.
            float x = left - s - 23 * u;                  // a 23 px gap
            float y = win.center.y - s * 0.5f;
            _button.anchoredPosition = new Vector2(
                Mathf.Round(x / u) * u, Mathf.Round(y / u) * u);
            // The label is built but kept hidden here every frame.
            _labelRect.gameObject.SetActive(false);
            return true;
        }

        // The left edge of the portrait - the leftmost drawn control of a
        // size comparable to the close button, level with it and just to its
        // left. float.MaxValue when there isn't one.
        static float FindPortrait(object window, RectTransform rt, Camera cam, Rect btnRect)
        {
            float size = btnRect.height;
            float closestX = float.MaxValue;
            foreach (RectTransform child in ((Component)window).GetComponentsInChildren<RectTransform>(false))
            {
                // The window's own panels contain the close button, and rt.IsChildOf drops them,
                // along with the button itself, so they can't count as the portrait.
                if (child == null || child == rt || rt.IsChildOf(child)) continue;
                var g = child.GetComponent<Graphic>();
                if (g == null || !g.enabled) continue;
                Rect box = ScreenRect(child, cam);
                // Only boxes 0.6 to 3 times the button's height in width, that cross the button's
                // vertical centre, end no more than 2 px into the button, and start no more than
                // 1.5 heights left of it.
                if (box.width < size * 0.6f || box.width > size * 3f) continue;
                if (box.yMin > btnRect.center.y || box.yMax < btnRect.center.y) continue;
                if (box.xMax > btnRect.xMin + 2f) continue;
                if (box.xMax < btnRect.xMin - size * 1.5f) continue;
                // The leftmost match wins, so a portrait frame and the image inside it resolve to
                // the frame's edge.
                if (box.xMin < closestX) closestX = box.xMin;
            }
            return closestX;
        }

        static Rect ScreenRect(RectTransform rt, Camera cam)
        {
            rt.GetWorldCorners(Corners);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                                   Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        static void Ensure(object window)
        {
            if (_root != null) return;
            _root = new GameObject(RootName);
            // Kept across scene loads, so it is created once per session and reused by later
            // windows.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            // The game's UI sits on an overlay canvas - drawing on one of our
            // own above it is what put us on top.
            _canvas = _root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A starting value only; Layer replaces it with the window canvas's order plus one.
            _canvas.sortingOrder = 1;
            _root.AddComponent<GraphicRaycaster>();

            var go = new GameObject("Button", typeof(RectTransform));
            go.transform.SetParent(_root.transform, false);
            _button = (RectTransform)go.transform;
            _button.anchorMin = _button.anchorMax = Vector2.zero;
            _button.pivot = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.sprite = IconSprite();
            img.preserveAspect = true;
            var b = go.AddComponent<Button>();
            b.targetGraphic = img;
            // No navigation, so the pad's selection never lands on the icon.
            var nav = b.navigation;
            // With a pad, the game's selection could otherwise step onto the icon and activate it
            // with the confirm key.
            nav.mode = Navigation.Mode.None;
            b.navigation = nav;
            b.onClick.AddListener(Press);

            // A label for the next tier's name.
            var labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(_root.transform, false);
            _labelRect = (RectTransform)labelGo.transform;
            _labelRect.anchorMin = _labelRect.anchorMax = Vector2.zero;
            _labelRect.pivot = Vector2.zero;
            _label = labelGo.AddComponent<TextMeshProUGUI>();
            _label.alignment = TextAlignmentOptions.MidlineRight;
            _label.textWrappingMode = TextWrappingModes.NoWrap;
            _label.raycastTarget = false;
            _label.color = new Color(0.878f, 0.667f, 0.424f, 1f);
            // The window's own font, taken from its labels rather than
            // guessed at by name.
            try
            {
                // The first label that has a font wins; inactive children are included so a hidden
                // label still counts.
                foreach (TextMeshProUGUI t in ((Component)window).GetComponentsInChildren<TextMeshProUGUI>(true))
                    if (t != null && t.font != null) { _label.font = t.font; _label.fontSharedMaterial = t.fontSharedMaterial; break; }
            }
            catch { }
        }

        // A pixel-art arrow pointing up, drawn in code so no asset has to
        // ship. The map is written with row 0 at the top and flipped when
        // the texture is filled, since Unity counts rows from the bottom.
        static Sprite IconSprite()
        {
            // Built once and reused; the texture lives for the session.
            if (_sprite != null) return _sprite;
            bool[,] filled = new bool[IconPixels, IconPixels];
            // Arrowhead
            for (int y = 1; y <= 7; y++)
                for (int c = 7 - (y - 1); c <= 7 + (y - 1); c++)
                    filled[c, y] = true;
            // Shaft
            for (int y = 8; y <= 13; y++)
                for (int c = 5; c <= 9; c++)
                    filled[c, y] = true;
            Color32 outline = new Color32(43, 27, 18, 255);      // dark brown
            Color32 highlight = new Color32(255, 224, 138, 255); // cream
            Color32 fill = new Color32(240, 176, 64, 255);       // amber
            Color32 shade = new Color32(184, 114, 30, 255);      // deeper amber
            Color32 deepShade = new Color32(134, 76, 20, 255);   // deeper again
            Texture2D texture = new Texture2D(IconPixels, IconPixels, TextureFormat.RGBA32, false);
            // Point filtering keeps the art sharp when scaled by u.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < IconPixels; y++)
                for (int c = 0; c < IconPixels; c++)
                {
                    Color32 px = new Color32(0, 0, 0, 0);
                    if (filled[c, y])
                    {
                        bool leftEdge = c == 0 || !filled[c - 1, y];
                        bool rightEdge = c == IconPixels - 1 || !filled[c + 1, y];
                        bool topEdge = y == 0 || !filled[c, y - 1];
                        bool bottomEdge = y == IconPixels - 1 || !filled[c, y + 1];
                        // The checks go in order: bottom edges darkest, then right edges, then the
                        // lit left and top edges. Inner pixels right of the centre column are
                        // shaded.
                        if (bottomEdge) px = deepShade;
                        else if (rightEdge) px = shade;
                        else if (leftEdge || topEdge) px = highlight;
                        else px = c >= 8 ? shade : fill;
                        // The arrowhead's middle column, lit at its tip.
                        if (y <= 7 && c == 7 && !bottomEdge)
                            px = y <= 2 ? highlight : fill;
                    }
                    else
                    {
                        // An outline around every filled pixel.
                        bool nextToShape = (c > 0 && filled[c - 1, y]) || (c < IconPixels - 1 && filled[c + 1, y])
                            || (y > 0 && filled[c, y - 1]) || (y < IconPixels - 1 && filled[c, y + 1]);
                        if (nextToShape) px = outline;
                    }
                    // Row y of the map is written to texture row 14 - y.
                    texture.SetPixel(c, IconPixels - 1 - y, px);
                }
            texture.Apply();
            _sprite = Sprite.Create(texture, new Rect(0, 0, IconPixels, IconPixels), new Vector2(.5f, .5f), 16f);
            return _sprite;
        }

        static void FindPopups()
        {
            _popupsFound = true;
            Popups.Clear();
            try
            {
                if (_popupTypes == null)
                {
                    System.Reflection.Assembly asm = typeof(Wgo).Assembly;
                    // A name not found in the game's assembly, or not a Component, is dropped
                    // rather than failing the scan.
                    _popupTypes = PopupTypes.Select(n => asm.GetType(n, false))
                        .Where(t => t != null && typeof(Component).IsAssignableFrom(t)).ToArray();
                }
                foreach (Type t in _popupTypes)
                    foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsByType(t, FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        var c = o as Component;
                        if (c == null) continue;
                        // FindObjectsByType with inactive included also returns prefab assets,
                        // which belong to no valid scene.
                        if (!c.gameObject.scene.IsValid()) continue;   // instances of the prefabs
                        var box = c.transform as RectTransform;
                        // Inactive tooltips are kept, since they may show later; UnderPopup checks
                        // whether each is active.
                        if (box != null) Popups.Add(box);
                    }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Upgrade icon: tooltips not found: " + ex.Message); }
        }

        static void SceneLoaded(Scene s, LoadSceneMode m)
        {
            // A single-mode load replaces every scene, so the list is rebuilt. Additive loads
            // rescan only once a scan has been made; before that, the first UnderPopup call scans
            // anyway.
            if (m == LoadSceneMode.Single || _popupsFound) FindPopups();
        }

        internal static void HookScenes()
        {
            if (_sceneHooked) return;
            _sceneHooked = true;
            SceneManager.sceneLoaded += SceneLoaded;
        }

        // Whether the icon's box reaches a tooltip - checked per frame
        // rather than on events, since a tooltip can appear under a pointer
        // that isn't moving.
        static bool UnderPopup()
        {
            if (_button == null) return false;
            if (!_popupsFound) FindPopups();
            // Anchors and pivot are at the bottom-left, so anchoredPosition and sizeDelta give the
            // icon's box in canvas units, and that box is compared against the tooltips' screen
            // rects.
            Rect icon = new Rect(_button.anchoredPosition, _button.sizeDelta);
            foreach (RectTransform box in Popups)
            {
                if (box == null || !box.gameObject.activeInHierarchy) continue;
                Canvas owner = box.GetComponentInParent<Canvas>();
                // Each tooltip is projected through its own root canvas, which may differ from the
                // window's.
                Canvas root = owner != null ? owner.rootCanvas : null;
                // The same camera rule as Place.
                Camera cam = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay
                    ? root.worldCamera : null;
                if (ScreenRect(box, cam).Overlaps(icon)) return true;
            }
            return false;
        }

        // Copies the game's render mode and camera onto our canvas and draws
        // just above the window's canvas.
        static void Layer(Canvas gameCanvas)
        {
            if (_canvas == null || gameCanvas == null) return;
            // The sorting order of a nested canvas isn't what decides draw order on screen, so the
            // root's render mode and camera are copied.
            Canvas root = gameCanvas.rootCanvas != null ? gameCanvas.rootCanvas : gameCanvas;
            if (_canvas.renderMode != root.renderMode) _canvas.renderMode = root.renderMode;
            if (root.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                _canvas.worldCamera = root.worldCamera;
                _canvas.planeDistance = root.planeDistance;
            }
            // A nested canvas that doesn't override sorting draws at its root's layer and order.
            Canvas sorting = gameCanvas.overrideSorting ? gameCanvas : root;
            _canvas.sortingLayerID = sorting.sortingLayerID;
            // One above the window's canvas, so the icon draws over the window and nothing else
            // moves.
            _canvas.sortingOrder = sorting.sortingOrder + 1;
        }

        static void Show() { if (_root != null && !_root.activeSelf) _root.SetActive(true); }
        static void Hide() { if (_root != null && _root.activeSelf) _root.SetActive(false); }

        public static void Destroy()
        {
            // Unhooked so a later HookScenes can hook again without adding a second handler.
            if (_sceneHooked) { SceneManager.sceneLoaded -= SceneLoaded; _sceneHooked = false; }
            if (_root != null) UnityEngine.Object.Destroy(_root);
            // A queued upgrade is dropped, so nothing starts after Destroy.
            _root = null; _window = null; _station = null; _pending = null;
        }
    }
}
