// Stand-in for Unity's engine: the player loop the host steps by hand (Awake, Start, Update, OnGUI, OnDestroy, in DefaultExecutionOrder; Destroy at the end of the frame), Time, Screen, Input set by the host, Application and scenes.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // The order a behaviour's messages run in among the others; the default is 0.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        internal int order { get; private set; }

        internal static int Of(Type t)
        {
            var a = (DefaultExecutionOrder)GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            return a != null ? a.order : 0;
        }
    }

    public static class Loop
    {
        public static void Step(float seconds = 1f / 60f)
        {
            Object.DestroyPending();
            Time.Advance(seconds);
            Input.BeginFrame();
            foreach (MonoBehaviour mb in Registry.Behaviours())
            {
                if (Runs(mb) && !mb.started)
                {
                    mb.started = true;
                    Messages.Send(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in Registry.Behaviours())
            {
                if (Runs(mb) && mb.started)
                {
                    Messages.Send(mb, "Update");
                }
            }
            GuiPasses();
            Object.DestroyPending();
            Input.EndFrame();
        }

        public static void Run(float seconds)
        {
            double done = 0;
            while (done + 1e-6 < seconds)
            {
                Step(1f / 60f);
                done += 1.0 / 60.0;
            }
        }

        private static bool Runs(MonoBehaviour mb)
        {
            return !mb.destroyed && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy;
        }

        private static void GuiPasses()
        {
            GuiPass(new Event(EventType.Layout));
            foreach (KeyCode key in Input.TakeKeyEvents())
            {
                GuiPass(new Event(EventType.KeyDown) { keyCode = key });
            }
            if (GUI.BeginMouseUp())
            {
                GuiPass(new Event(EventType.MouseUp));
                GUI.EndMouseUp();
            }
            GUI.BeginRepaint();
            GuiPass(new Event(EventType.Repaint));
            GUI.EndRepaint();
        }

        private static void GuiPass(Event e)
        {
            Event.current = e;
            try
            {
                foreach (MonoBehaviour mb in Registry.Behaviours())
                {
                    if (Runs(mb) && Messages.Has(mb, "OnGUI"))
                    {
                        GUI.BeginCall();
                        Messages.Send(mb, "OnGUI");
                    }
                }
            }
            finally
            {
                Event.current = null;
            }
        }
    }

    // Finds the loop's messages by name on the type chain and calls them, logging what they throw.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out MethodInfo found))
            {
                return found;
            }
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, Flags, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    break;
                }
            }
            Cache[(type, message)] = found;
            return found;
        }

        internal static bool Has(MonoBehaviour mb, string message)
        {
            return Find(mb.GetType(), message) != null;
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = Find(mb.GetType(), message);
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine("[Unity] " + mb.GetType().Name + "." + message + ": " + (e.InnerException ?? e));
            }
        }
    }

    public static class Time
    {
        private static double unscaledNow;

        public static int frameCount { get; private set; }

        public static float unscaledTime
        {
            get { return (float)unscaledNow; }
        }

        /// <summary>
        /// Both clocks read the time the host has stepped, not wall-clock time as Unity's
        /// realtimeSinceStartup does.
        /// </summary>
        public static float realtimeSinceStartup
        {
            get { return (float)unscaledNow; }
        }

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledNow += seconds;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080, whereas Unity reports the real window size.
        /// </summary>
        public static int width { get; } = 1920;

        public static int height { get; } = 1080;
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Equals = 61,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> PendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly List<KeyCode> KeyEvents = new List<KeyCode>();

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKey(KeyCode key)
        {
            return Held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return Down.Contains(key);
        }

        public static void SetKey(KeyCode key, bool down)
        {
            if (down && Held.Add(key))
            {
                PendingDown.Add(key);
                KeyEvents.Add(key);
            }
            else if (!down)
            {
                Held.Remove(key);
            }
        }

        public static void SetMousePosition(Vector3 p)
        {
            mousePosition = p;
        }

        internal static void BeginFrame()
        {
            Down.UnionWith(PendingDown);
            PendingDown.Clear();
        }

        internal static void EndFrame()
        {
            Down.Clear();
        }

        internal static List<KeyCode> TakeKeyEvents()
        {
            List<KeyCode> taken = new List<KeyCode>(KeyEvents);
            KeyEvents.Clear();
            return taken;
        }
    }

    public static class Application
    {
        // The plug-in subscribes; no run here quits, so nothing raises it.
#pragma warning disable CS0067
        public static event Action quitting;
#pragma warning restore CS0067

        public static event Action<string> UrlOpened;

        /// <summary>
        /// Writes the URL to the console and raises UrlOpened, an event Unity does not have,
        /// instead of opening the URL.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("[OpenURL] " + url);
            UrlOpened?.Invoke(url);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        private readonly string sceneName;
        private readonly bool valid;

        internal Scene(string name)
        {
            sceneName = name;
            valid = true;
        }

        public string name
        {
            get { return sceneName; }
        }

        public bool IsValid()
        {
            return valid;
        }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene("Game");
        internal static readonly Scene DontDestroyScene = new Scene("DontDestroyOnLoad");

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static Scene GetActiveScene()
        {
            return active;
        }

        /// <summary>
        /// Root objects not marked to survive are destroyed at once and sceneLoaded is raised
        /// before returning. Unity finishes the load in the next frame and brings in the scene's
        /// contents, which this does not.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (Object o in Registry.Live())
            {
                if (o is GameObject go && go != null && go.transform.parent == null && !go.dontDestroyOnLoad)
                {
                    Object.DestroyImmediate(go);
                }
            }
            active = new Scene(sceneName);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
