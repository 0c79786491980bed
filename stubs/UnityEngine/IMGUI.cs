// Stand-in for Unity's engine: immediate-mode GUI (GUI, GUILayout, Event, styles). Nothing is laid out or drawn: the Repaint pass records each control, and the host presses buttons and types text by queueing them for the next frame.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Ignore = 11,
        Used = 12
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public sealed class ExitGUIException : Exception
    {
    }

    public sealed class Event
    {
        internal Event(EventType type)
        {
            this.type = type;
        }

        public static Event current { get; internal set; }

        public EventType type { get; set; }

        public KeyCode keyCode { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text)
        {
            this.text = text;
        }

        internal GUIContent(Texture image)
        {
            this.image = image;
        }

        internal string text { get; set; } = "";

        internal Texture image { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        internal GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            alignment = other.alignment;
            clipping = other.clipping;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public TextAnchor alignment { get; set; }

        public TextClipping clipping { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public bool richText { get; set; }

        public bool wordWrap { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        private float Size
        {
            get { return fontSize == 0 ? 13f : fontSize; }
        }

        public Vector2 CalcSize(GUIContent content)
        {
            int length = content?.text?.Length ?? 0;
            // Text is not measured with a font as in Unity: width is 0.55 × size per character and
            // height 1.3 × size, with size 13 when fontSize is 0, so ten characters at the default
            // size give 71.5 by 16.9.
            return new Vector2(0.55f * Size * length, 1.3f * Size);
        }

        /// <summary>
        /// Height comes from a line count at the same fixed character width, not from Unity's font
        /// layout. Lines wrap at spaces, and words longer than a line are split. At size 13, a
        /// width of 100 fits 13 characters per line.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float charWidth = 0.55f * Size;
            int perLine = Math.Max(1, (int)Math.Floor(width / charWidth));
            int lines = 0;
            foreach (string paragraph in (content?.text ?? "").Split('\n'))
            {
                lines++;
                int used = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (used > 0 && need > perLine)
                    {
                        lines++;
                        used = word.Length;
                    }
                    else
                    {
                        used = need;
                    }
                    while (used > perLine)
                    {
                        lines++;
                        used -= perLine;
                    }
                }
            }
            return lines * 1.3f * Size;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };

        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly object value;

        internal GUILayoutOption(string kind, object value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>
        /// Does nothing here, whereas Unity rotates GUI.matrix around the pivot.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
        }
    }

    public static class GUI
    {
        public sealed class Control
        {
            public string Kind;
            public string Text;
            public string Name;
        }

        private static readonly Queue<string> Presses = new Queue<string>();
        private static readonly Queue<(string text, string name)> Typed = new Queue<(string text, string name)>();
        private static List<Control> recording;
        private static string press;
        private static bool pressUsed;
        private static (string text, string name)? typing;
        private static string nextName;
        private static string focused = "";

        public static IReadOnlyList<Control> Drawn { get; private set; } = new List<Control>();

        public static bool LastPressMatched { get; private set; }

        public static Color color { get; set; } = Color.white;

        public static Color backgroundColor { get; set; } = Color.white;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin { get; set; } = new GUISkin();

        // Queues a press for the next frame; true when the last Repaint drew a button or toggle with that text.
        public static bool Press(string text)
        {
            Presses.Enqueue(text);
            foreach (Control c in Drawn)
            {
                if ((c.Kind == "button" || c.Kind == "toggle") && c.Text == text)
                {
                    return true;
                }
            }
            return false;
        }

        public static void Type(string text, string controlName = null)
        {
            Typed.Enqueue((text, controlName));
        }

        internal static bool BeginMouseUp()
        {
            press = Presses.Count > 0 ? Presses.Dequeue() : null;
            pressUsed = false;
            typing = Typed.Count > 0 ? Typed.Dequeue() : ((string, string)?)null;
            return press != null || typing != null;
        }

        internal static void EndMouseUp()
        {
            if (press != null)
            {
                LastPressMatched = pressUsed;
            }
            press = null;
            typing = null;
        }

        internal static void BeginRepaint()
        {
            recording = new List<Control>();
        }

        internal static void EndRepaint()
        {
            Drawn = recording;
            recording = null;
        }

        internal static void BeginCall()
        {
            color = Color.white;
            backgroundColor = Color.white;
            matrix = Matrix4x4.identity;
            nextName = null;
        }

        private static string TakeName()
        {
            string n = nextName;
            nextName = null;
            return n;
        }

        private static void Record(string kind, string text, string controlName)
        {
            recording?.Add(new Control { Kind = kind, Text = text, Name = controlName });
        }

        internal static void Show(string kind, GUIContent content)
        {
            string n = TakeName();
            if (content == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(content.text))
            {
                Record(kind, content.text, n);
            }
            else if (content.image != null)
            {
                Record("image", content.image.name, n);
            }
        }

        internal static bool DoButton(string text)
        {
            Record("button", text, TakeName());
            return TakePress(text);
        }

        private static bool TakePress(string text)
        {
            if (press == null || pressUsed || text != press)
            {
                return false;
            }
            pressUsed = true;
            return true;
        }

        internal static bool DoToggle(bool value, string text)
        {
            Record("toggle", text, TakeName());
            if (TakePress(text))
            {
                return !value;
            }
            return value;
        }

        internal static string DoTextField(string text, int maxLength)
        {
            string n = TakeName();
            Record("textfield", text, n);
            // Queued typed text replaces the whole value rather than editing it as Unity's field
            // does, and it is cut to maxLength when that is not negative.
            if (typing != null && (typing.Value.name == null || typing.Value.name == n))
            {
                string typed = typing.Value.text ?? "";
                typing = null;
                if (maxLength >= 0 && typed.Length > maxLength)
                {
                    typed = typed.Substring(0, maxLength);
                }
                return typed;
            }
            return text;
        }

        internal static float DoSlider(float value)
        {
            Record("slider", value.ToString(CultureInfo.InvariantCulture), TakeName());
            return value;
        }

        public static void Box(Rect position, GUIContent content)
        {
            Show("box", content);
        }

        /// <summary>
        /// The position and style are ignored and only the text is recorded, whereas Unity draws
        /// the text at the position with the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Show("label", new GUIContent(text));
        }

        /// <summary>
        /// Draws and records nothing, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void FocusControl(string name)
        {
            focused = name ?? "";
        }

        public static string GetNameOfFocusedControl()
        {
            return focused;
        }

        public static void SetNextControlName(string name)
        {
            nextName = name;
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        /// <summary>
        /// Returns the given position unchanged, whereas Unity returns the position the user
        /// scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.DoButton(text);
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Show("label", new GUIContent(text));
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Show("label", new GUIContent(text));
        }

        public static void Label(Texture image, params GUILayoutOption[] options)
        {
            GUI.Show("label", new GUIContent(image));
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.DoToggle(value, text);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return GUI.DoTextField(text, -1);
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            return GUI.DoTextField(text, maxLength);
        }

        /// <summary>
        /// The bounds are ignored and the value is returned unchanged, whereas Unity returns the
        /// value the user sets by dragging.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUI.DoSlider(value);
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption("Width", width);
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption("Height", height);
        }

        public static GUILayoutOption MinWidth(float minWidth)
        {
            return new GUILayoutOption("MinWidth", minWidth);
        }
    }
}

