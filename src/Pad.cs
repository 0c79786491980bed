using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2MoveBuilding
{
    /// <summary>
    /// Controller support, read the way the game itself reads it.
    /// </summary>
    internal static class Pad
    {
        /// <summary>
        /// Set once a read has thrown, so every later call is a cheap no-op rather
        /// than a repeated throw, and the failure lands in the log once.
        /// </summary>
        private static bool _broken;

        /// <summary>reflection into LazyInput's queued keys</summary>
        private static FieldInfo _fPressed, _fHolded, _fDirection, _fInstance;

        /// <summary>whether the field reads above have been tried (once)</summary>
        private static bool _fieldsResolved;

        /// <summary>What the pad asked for, captured while this mod OWNS the walk.</summary>
        private static readonly List<GameKey> _downs = new List<GameKey>();
        private static readonly List<GameKey> _helds = new List<GameKey>();
        private static Vector2 _dir;

        /// <summary>
        /// True while this mod owns the walk. Down/Held/Direction then read the
        /// captured copy instead of the game's own queue.
        /// </summary>
        public static bool Owning;

        /// <summary>every static GameKey field in the game's own table</summary>
        private static FieldInfo[] _keyFields;

        /// <summary>The modifier keys, resolved once.</summary>
        private static List<GameKey> _modifiers;

        /// <summary>
        /// When set, a plain (modifier-less) chord does not fire while one of the
        /// modifier keys is held.
        /// </summary>
        public static bool ExclusivePlain;

        /// <summary>Whether the last input was the controller, read from the game's own flag.</summary>
        public static bool Active
        {
            get
            {
                // Once any read has failed, the controller is reported inactive for the rest of
                // the session.
                if (_broken) return false;
                try { return LazyInput.IsGamepadActive; }
                catch (Exception e) { Fail(e); return false; }
            }
        }

        /// <summary>A queued key press, by name, for the game's own table.</summary>
        public static bool Down(GameKey key)
        {
            if (_broken || Missing(key)) return false;
            // When this mod owns the walk, answer from what was captured; when it
            // does not, ask the game's own reader.
            if (Owning) return _downs.Contains(key);
            try { return LazyInput.GetKeyDown(key); }
            catch (Exception e) { Fail(e); return false; }
        }

        /// <summary>A key held right now, for keys that repeat.</summary>
        public static bool Held(GameKey key)
        {
            if (_broken || Missing(key)) return false;
            if (Owning) return _helds.Contains(key);
            try { return LazyInput.GetKey(key); }
            catch (Exception e) { Fail(e); return false; }
        }

        /// <summary>
        /// Retire a key this layer just acted on, so nothing else acts on it again
        /// before the button is released.
        /// </summary>
        public static void Consume(GameKey key)
        {
            if (_broken || Missing(key)) return;
            // While owning, the key is only dropped from this frame's capture; the game's queue
            // was already emptied by Intercept.
            if (Owning) { _downs.Remove(key); _helds.Remove(key); return; }
            try
            {
                // All three are needed: clearing only the press would let the held repeat or the
                // next poll fire the same button again.
                LazyInput.ClearKeyDown(key);                 // off for this frame at least
                LazyInput.ClearKey(key);                     // and stop the repeat now
                LazyInput.WaitForRelease(key);               // until the device reports up
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Take the game's queued keys and direction once, while this mod owns the
        /// walk, so that the game's own reader does not act on them as well.
        /// </summary>
        public static void Intercept()
        {
            if (_broken) return;
            if (!Owning)
            {
                // Drop any capture left over from a frame this mod owned.
                if (_downs.Count > 0 || _helds.Count > 0) { _downs.Clear(); _helds.Clear(); _dir = Vector2.zero; }
                return;
            }
            ResolveFields();
            try
            {
                // If the game's fields were not found, owning captures nothing and Down, Held and
                // Direction answer false and zero.
                if (_fInstance == null) return;
                object instance = _fInstance.GetValue(null);
                if (instance == null) return;
                // Cleared before reading, so a key pressed in an earlier owned frame does not
                // carry into this one.
                _downs.Clear(); _helds.Clear(); _dir = Vector2.zero;
                // The game's lists are emptied after copying, which is what keeps the game's own
                // reader from acting on the same press.
                if (_fPressed != null && _fPressed.GetValue(instance) is List<GameKey> p && p.Count > 0) { _downs.AddRange(p); p.Clear(); }
                if (_fHolded != null && _fHolded.GetValue(instance) is List<GameKey> h && h.Count > 0) { _helds.AddRange(h); h.Clear(); }
                // The direction is zeroed in the game for the same reason, so its menus do not
                // also move.
                if (_fDirection != null) { _dir = (Vector2)_fDirection.GetValue(instance); _fDirection.SetValue(instance, Vector2.zero); }
            }
            catch (Exception e) { Fail(e); }
        }

        private static void ResolveFields()
        {
            if (_fieldsResolved) return;
            // Set before trying, so a failed lookup is not retried every frame.
            _fieldsResolved = true;
            try
            {
                _fInstance = AccessTools.Field(typeof(LazyInput), "instance");
                _fPressed = AccessTools.Field(typeof(LazyInput), "pressedKeys");
                _fHolded = AccessTools.Field(typeof(LazyInput), "holdedKeys");
                _fDirection = AccessTools.Field(typeof(LazyInput), "direction");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gamepad: input fields not found: " + e.Message); }
        }

        /// <summary>The analogue nav direction.</summary>
        public static Vector2 Direction()
        {
            if (_broken) return Vector2.zero;
            // Same capture as Down/Held above, and for the same reason.
            if (Owning) return _dir;
            try { return LazyInput.GetDirection(); }
            catch (Exception e) { Fail(e); return Vector2.zero; }
        }

        /// <summary>The game's own glyph for an action.</summary>
        public static string Glyph(GameKey key)
        {
            if (_broken || Missing(key)) return "";
            try
            {
                var g = ControllerIconLibrary.GetIconId(key, GameKeyIconType.Default, false);
                // A null glyph becomes "", so prompt building can concatenate without null checks.
                return string.IsNullOrEmpty(g) ? "" : g;
            }
            catch (Exception e) { Fail(e); return ""; }
        }

        /// <summary>The static GameKey fields, resolved once, on first use.</summary>
        private static FieldInfo[] KeyFields()
        {
            if (_keyFields != null) return _keyFields;
            try
            {
                // Only fields typed GameKey count, so other statics on the type are not offered as
                // action names.
                _keyFields = typeof(GameKey).GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Where(f => f.FieldType == typeof(GameKey)).ToArray();
            }
            catch { _keyFields = new FieldInfo[0]; }
            return _keyFields;
        }

        /// <summary>
        /// A GameKey by name, or the fallback when the name is empty or unknown.
        /// </summary>
        public static GameKey Parse(string name, GameKey fallback)
        {
            if (string.IsNullOrEmpty(name)) return fallback;
            name = name.Trim();
            if (name.Length == 0) return fallback;

            try
            {
                // The game's own resolver.
                var viaGame = Enumeration.GetByStaticFieldName<GameKey>(name);
                // The game's lookup is tried first; the case-insensitive scan below catches names
                // written with different case.
                if (viaGame != null) return viaGame;
            }
            catch { }

            // Then the static fields themselves, ignoring case.
            foreach (var field in KeyFields())
                if (string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase))
                    if (field.GetValue(null) is GameKey known) return known;

            // Listing every known name lets a user correct a mistyped setting from the log alone.
            Plugin.Log.LogWarning("Gamepad: unknown action '" + name + "', using " + fallback
                + ". Known: " + string.Join(", ", KeyFields().Select(f => f.Name).ToArray()));
            return fallback;
        }

        /// <summary>The modifier keys for chords, named as the game's own table gives them.</summary>
        private static readonly string[] ModifierNames =
        {
            "LeftTrigger", "RightTrigger",
            "RightBumper",
        };

        /// <summary>The modifier keys for a chord, resolved from ModifierNames.</summary>
        private static List<GameKey> Modifiers()
        {
            // Names the game lacks are dropped rather than failing, so the modifier set can be
            // smaller than ModifierNames.
            var mods = new List<GameKey>();
            foreach (var n in ModifierNames)
            {
                // None as the fallback, so an unknown name adds nothing.
                var k = Parse(n, GameKey.None);
                if (!Missing(k)) mods.Add(k);
            }
            return mods;
        }

        /// <summary>
        /// A chord from a spec such as "LeftTrigger+DpadUp": the last part is the
        /// main key, the others are modifiers that must be held.
        /// </summary>
        public static Chord ParseChord(string spec, string fallbackSpec)
        {
            // Spec keeps the text as given, even when parsing falls back to another spec.
            var chord = new Chord { Spec = spec };
            string s = (spec ?? "").Trim();
            if (s.Length == 0 || string.Equals(s, "None", StringComparison.OrdinalIgnoreCase))
                return chord;

            var parts = s.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                var k = Parse(parts[i], GameKey.None);
                // An unknown part is skipped; if it was the last part, Main stays None and the
                // fallback applies.
                if (Missing(k)) continue;
                // "LeftTrigger+Foo" with Foo unknown leaves LeftTrigger as a modifier only and no
                // main key.
                if (i == parts.Length - 1) chord.Main = k;
                else chord.Mods.Add(k);
            }
            if (Missing(chord.Main) && !string.IsNullOrEmpty(fallbackSpec))
                return ParseChord(fallbackSpec, null);
            return chord;
        }

        /// <summary>A chord is complete the frame its main key goes down.</summary>
        public static bool ChordDown(Chord c)
        {
            if (c == null || c.IsNone) return false;
            foreach (var m in c.Mods)
                if (!Held(m)) return false;
            // Keeps a plain DpadUp from also firing when LeftTrigger+DpadUp is meant.
            if (c.Mods.Count == 0 && ExclusivePlain)
            {
                // A plain action: while any modifier is held, it does not fire.
                if (_modifiers == null) _modifiers = Modifiers();
                foreach (var m in _modifiers)
                    if (Held(m)) return false;
            }
            return Down(c.Main);
        }

        public static void ConsumeChord(Chord c)
        {
            if (c == null || c.IsNone) return;
            // Only the main key is retired; held modifiers stay held so the next chord in the same
            // hold can still fire.
            Consume(c.Main);
        }

        /// <summary>The glyphs of a chord, modifiers first, for the prompt line.</summary>
        public static string Glyphs(Chord c)
        {
            if (c == null || c.IsNone) return "";
            string s = "";
            foreach (var m in c.Mods) s += Glyph(m);
            return s + Glyph(c.Main);
        }

        private static void Fail(Exception e)
        {
            // One failure switches off every read, so the warning is logged once instead of every
            // frame.
            _broken = true;
            Plugin.Log.LogWarning("Gamepad support is off: " + e.Message);
        }

        /// <summary>Digital-or-analogue navigation with a repeat, for a menu.</summary>
        public static void Nav(out int dx, out int dy)
        {
            dx = 0; dy = 0;
            if (_broken) return;

            int h = 0, v = 0;
            // Left wins over right and up over down when both are held, so a single step is never
            // cancelled to zero.
            if (Held(GameKey.Left) || Held(GameKey.DpadLeft)) h = -1;
            else if (Held(GameKey.Right) || Held(GameKey.DpadRight)) h = 1;
            if (Held(GameKey.Up) || Held(GameKey.DpadUp)) v = -1;
            else if (Held(GameKey.Down) || Held(GameKey.DpadDown)) v = 1;

            // The stick is read only when no digital key is held, so the d-pad always takes
            // precedence.
            if (h == 0 && v == 0)
            {
                Vector2 d = Direction();
                // Half deflection is the threshold; a resting stick at 0.2 gives no movement.
                if (d.x < -0.5f) h = -1; else if (d.x > 0.5f) h = 1;
                // Stick y is negated: up on the stick is positive, while v = -1 means up in the
                // menu.
                if (d.y > 0.5f) v = -1; else if (d.y < -0.5f) v = 1;
            }
            // Releasing resets the last direction, so the next press acts at once instead of
            // waiting for the repeat.
            if (h == 0 && v == 0) { _lastX = _lastY = 0; return; }

            // New direction: act at once, and rest briefly before repeating.
            if (h != _lastX || v != _lastY)
            {
                // First step fires now, the second after 0.35 seconds, then every 0.12 seconds
                // while held; unscaled time keeps this working while the game is paused.
                _repeatAt = Time.unscaledTime + 0.35f;
                _lastX = h;
                _lastY = v;
                dx = h; dy = v;
                return;
            }
            if (Time.unscaledTime < _repeatAt) return;
            _repeatAt = Time.unscaledTime + 0.12f;
            dx = h; dy = v;
        }

        /// <summary>Navigation repeat state.</summary>
        private static float _repeatAt;
        private static int _lastX;
        private static int _lastY;

        /// <summary>Logs the keys pressed this frame and the active window.</summary>
        public static void LogPressed()
        {
            if (_broken) return;
            var names = new List<string>();
            foreach (var f in KeyFields())
            {
                try
                {
                    // Checks every action through Down, so while owning it reports the captured
                    // keys, not the game's queue.
                    var k = f.GetValue(null) as GameKey;
                    if (Missing(k)) continue;
                    if (Down(k)) names.Add(f.Name);
                }
                catch { }
            }
            if (names.Count == 0) return;
            string window = "-";
            try
            {
                var active = LazyWindowsStackController.ActiveWindow;
                if (active != null) window = active.GetType().Name;
            }
            catch { }
            Plugin.Log.LogInfo("Gamepad down: " + string.Join(", ", names.ToArray()) + "   (window: " + window + ")");
        }

        /// <summary>No key is bound: null or GameKey.None.</summary>
        private static bool Missing(GameKey key)
        {
            // Both null and None count as unbound, so callers never pass a null key to the game.
            return key == null || key == GameKey.None;
        }

        /// <summary>A main key and the modifiers that must be held with it.</summary>
        public sealed class Chord
        {
            public string Spec;

            public bool IsNone
            {
                get { return Pad.Missing(Main); }
            }

            public readonly List<GameKey> Mods = new List<GameKey>();

            /// <summary>
            /// Starts as None, so a chord whose spec never sets a main key is IsNone and never
            /// fires.
            /// </summary>
            public GameKey Main = GameKey.None;
        }
    }
}
