/*
 * Writes "[Diag]" lines to the BepInEx log only while the Debug/Diagnostics setting is on, so Bind
 * must run before anything is written. Own stores this mod's record keys and wheel entry;
 * Published reads them back later. Start runs once and logs the plugin list and the shared
 * records. Each Tick call watches for entry into a game world and logs the records once more ten
 * seconds later. Log drops a line equal to the one before it, while Once and Changed keep per-key
 * memory under one lock, which Reset and Forget clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using GK2;

namespace GK2MoveBuilding
{
    // Diagnostics for compatibility testing (config: [Debug] Diagnostics, off by default).
    //
    // It writes to the log:
    //   * which of the other family mods are loaded, and which other plugins, taken from
    //     Chainloader.PluginInfos;
    //   * which records were left in the shared AppDomain bag and what they hold;
    //   * what THIS mod published under its own keys, and whether its wheel entry is listed.
    //
    // Read-only: nothing here changes what the game does. A line equal to the last one
    // written is dropped.

    internal static class Diag
    {
        /// <summary>
        /// Log prepends this to every line before the repeat check, so the comparison is made on
        /// tagged text.
        /// </summary>
        private const string Tag = "[Diag] ";

        // One more look at the records, this many seconds after a game world was entered.
        private const float RecheckAfter = 10f;

        // The other family members, by their BepInEx GUID.
        private static readonly string[] Others =
        {
            "gk2.ZombieChores", "gk2.StockLimits", "gk2.Almanac", "gk2.BuildTools",
            "gk2.StorageAccess", "gk2.ClerkDesk", "gk2.ReporterDesk", "gk2.ZombieCare",
            "gk2.UnofficialPatch", "gk2.SmartBags", "gk2.SealedDepths",
            "gk2.NoSleepNoTomorrow", "gk2.CarouselVeterans", "gk2.SortedChests",
            "gk2.KeyboardComfort", "gk2.BattleComfort"
        };

        // The keys this mod publishes; set by Own.
        private static string[] _ownKeys = new string[0];

        /// <summary>
        /// Stays null until Bind runs, and On reads false while it is null.
        /// </summary>
        internal static ConfigEntry<bool> Setting;

        internal static void Bind(ConfigFile cfg)
        {
            // Registered under section "Debug" with key "Diagnostics", off by default.
            Setting = cfg.Bind("Debug", "Diagnostics", false,
                Cm.D("Writes \"[Diag]\" lines to the log: which of the other mods are loaded, which " +
                     "shared records exist, and the decisions this mod takes next to them. Never " +
                     "every frame. Meant for a compatibility test.", "Diagnostic log", 90, true, null, true));
        }

        internal static bool On
        {
            // Any exception while reading the value counts as off, so a diagnostics call never
            // throws from here.
            get { try { return Setting != null && Setting.Value; } catch { return false; } }
        }

        // The keys this mod publishes and its own wheel entry.
        internal static void Own(string[] recordKeys, string wheelMod, string wheelId)
        {
            // A null key list becomes an empty array, so the loop in Published needs no null
            // check.
            _ownKeys = recordKeys ?? new string[0];
            // A null mod name makes Published skip the wheel check entirely.
            _wheelMod = wheelMod;
            _wheelId = wheelId;
        }

        /// <summary>
        /// Guards Seen, Values and _last. _started, _wasIn and _due are not locked, and only Start
        /// and Tick touch them.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keys that Once has already written.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();
        /// <summary>
        /// The last value recorded per key by Changed.
        /// </summary>
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        private static string _wheelMod, _wheelId;
        /// <summary>
        /// The last full line passed to the logger, kept for the repeat check.
        /// </summary>
        private static string _last;
        /// <summary>
        /// _wasIn is whether the previous Tick saw the game in a world; a change in it is what
        /// schedules or cancels the recheck.
        /// </summary>
        private static bool _started, _wasIn;
        /// <summary>
        /// Realtime moment for the recheck; 0 means none is pending.
        /// </summary>
        private static float _due;

        // Forgets one key, so its next Once/Changed is written again.
        internal static bool Reset(string key)
        {
            if (!On) return false;
            // Returns true only when Changed held a value for the key; clearing Seen does not
            // affect the result.
            lock (Gate) { bool had = Values.Remove(key); Seen.Remove(key); return had; }
        }

        // Forgets every key that starts with the prefix.
        internal static void Forget(string prefix)
        {
            // Unlike Reset, this runs even while diagnostics are off. Matching is ordinal and
            // case-sensitive.
            lock (Gate)
            {
                // Keys are collected first, because removing from a Dictionary while enumerating
                // its Keys throws.
                var drop = new List<string>();
                foreach (var k in Values.Keys) if (k.StartsWith(prefix, StringComparison.Ordinal)) drop.Add(k);
                foreach (var k in drop) Values.Remove(k);
                Seen.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
            }
        }

        // --- writing ---

        internal static void Log(string text)
        {
            if (!On || text == null) return;
            string s = Tag + text;
            // Only the line just before is compared, so A, B, A writes all three. The lock covers
            // the comparison only; the write happens outside it.
            lock (Gate) { if (s == _last) return; _last = s; }
            // A failing logger is ignored, so diagnostics never break the caller.
            try { Plugin.Log.LogInfo(s); } catch { }
        }

        /// <summary>
        /// HashSet.Add returns false for a key already present, so the text is written at most once
        /// until Reset or Forget drops the key. Log can still drop it if it equals the previous
        /// line.
        /// </summary>
        internal static void Once(string key, string text) { if (!On) return; lock (Gate) { if (!Seen.Add(key)) return; } Log(text); }

        internal static void Changed(string key, string value, string text)
        {
            if (!On) return;
            // Writes when the key is new or its value differs. Example: ("a","1") writes,
            // ("a","1") again is skipped, ("a","2") writes. The value is stored before Log runs.
            lock (Gate) { string p; if (Values.TryGetValue(key, out p) && p == value) return; Values[key] = value; }
            Log(text);
        }

        // A Rect, short enough for a log line ("x 431 y 312 w 320 h 28").
        internal static string R(Rect r) { return "x " + Math.Round(r.x, 1) + " y " + Math.Round(r.y, 1) + " w " + Math.Round(r.width, 1) + " h " + Math.Round(r.height, 1); }

        // The version of another plugin, or null when it is not loaded.
        internal static string VersionOf(string guid)
        {
            // A lookup that throws, for example before the plugin table is ready, gives null just
            // as a missing plugin does.
            try { string v; return Find(Chainloader.PluginInfos, guid, out v) ? v : null; } catch { return null; }
        }

        internal static string Presence(string label, string guid)
        {
            string v = VersionOf(guid);
            // Example: label "Almanac" with version 1.2.0 gives "Almanac 1.2.0 is loaded".
            return v != null ? label + " " + v + " is loaded" : label + " is not loaded";
        }

        // --- once, at start ---

        internal static void Start()
        {
            if (_started) return;
            // Set before the On check, so switching the setting on later never replays the
            // start-up report.
            _started = true;
            if (!On) return;
            Plugins();
            Records("at start");
        }

        // When a game world is entered, takes one more look at the records 10 s later.
        internal static void Tick()
        {
            if (!On) return;
            try
            {
                MainGame mg = MainGame.Instance;
                bool inworld = mg != null && mg.gameState == MainGame.GameState.InGame;
                // Entering a world at realtime 100 s sets _due to 110. Leaving the world before
                // then cancels it, and entering again schedules a new one.
                if (inworld && !_wasIn) { _wasIn = true; _due = Time.realtimeSinceStartup + RecheckAfter; }
                else if (!inworld && _wasIn) { _wasIn = false; _due = 0f; }
                // realtimeSinceStartup does not follow Time.timeScale, so a paused game still gets
                // its recheck. _due is reset first, so this fires only once per world entry.
                if (_due > 0f && Time.realtimeSinceStartup >= _due) { _due = 0f; Records("10 s after the game loaded"); }
            }
            catch { }
        }

        // --- the shared AppDomain records ---

        // The shared records in one line, then what this mod published.
        internal static void Records(string when)
        {
            if (!On) return;
            try
            {
                // Each helper returns a short status, and the first line joins the five with " |
                // ". Any exception ends the report with its message.
                var sb = new StringBuilder();
                sb.Append(Name()).Append(" records ").Append(when).Append(": ");
                sb.Append("jobs.v1 ").Append(Jobs()).Append(" | ");
                sb.Append("zombieChores.v1 ").Append(ZombieChores()).Append(" | ");
                sb.Append("stockLimits.v1 ").Append(StockLimits()).Append(" | ");
                sb.Append("wheel.v1 ").Append(Wheel()).Append(" | ");
                sb.Append("hub.v1 ").Append(Hub());
                Log(sb.ToString());
                Log(Name() + " published " + when + ": " + Published());
            }
            catch (Exception ex) { Log(Name() + " records failed: " + ex.Message); }
        }

        private static object Get(string key)
        {
            // Gives null for an absent key and for a failed read alike.
            try { return AppDomain.CurrentDomain.GetData(key); } catch { return null; }
        }

        private static string Jobs()
        {
            // Each value is a string, and its type is the text before the first ':'. Values
            // "haul:12", "haul:7" and "dig" give "present, 3 held (dig 1, haul 2)". A value that
            // is not a string counts as "?".
            object o = Get("gk2kit.jobs.v1");
            if (o == null) return "absent";
            IDictionary d = o as IDictionary;
            if (d == null) return "present, unexpected type " + o.GetType().Name;
            // SortedDictionary keeps the types in ordinal order in the output.
            var by = new SortedDictionary<string, int>();
            int n;
            // The shared dictionary object itself is locked, so the count and the tally come from
            // one pass.
            lock (d)
            {
                n = d.Count;
                foreach (DictionaryEntry e in d)
                {
                    string v = e.Value as string ?? "?";
                    int c = v.IndexOf(':');
                    // c > 0 means a value that starts with ':' counts as a type in full.
                    string type = c > 0 ? v.Substring(0, c) : v;
                    int k;
                    by.TryGetValue(type, out k);
                    by[type] = k + 1;
                }
            }
            var parts = new List<string>();
            foreach (var kv in by) parts.Add(kv.Key + " " + kv.Value);
            return "present, " + n + " held" + (parts.Count > 0 ? " (" + string.Join(", ", parts.ToArray()) + ")" : "");
        }

        private static string ZombieChores()
        {
            object o = Get("gk2kit.zombieChores.v1");
            if (o == null) return "absent";
            var d = o as IDictionary<string, object>;
            if (d == null) return "present, unexpected type " + o.GetType().Name;
            Func<bool> on = null;
            Func<string[]> chores = null;
            string fields;
            lock (d)
            {
                fields = string.Join(",", new List<string>(d.Keys).ToArray());
                // Only the delegates are copied out under the lock; a value of the wrong delegate
                // type is treated as absent.
                object v; if (d.TryGetValue("on", out v)) on = v as Func<bool>;
                if (d.TryGetValue("chores", out v)) chores = v as Func<string[]>;
            }
            // The delegates run after the lock.
            string st = "no on()", ch = "no chores()";
            // An exception from either delegate becomes text that names only its type, so one bad
            // record does not stop the report.
            if (on != null) { try { st = "on=" + on(); } catch (Exception ex) { st = "on() threw " + ex.GetType().Name; } }
            if (chores != null) { try { string[] ids = chores(); ch = ids == null ? "chores()=null" : "chores=[" + string.Join(",", ids) + "]"; } catch (Exception ex) { ch = "chores() threw " + ex.GetType().Name; } }
            return "present, " + st + ", " + ch + " (fields " + fields + ")";
        }

        private static string StockLimits()
        {
            object o = Get("gk2kit.stockLimits.v1");
            if (o == null) return "absent";
            var d = o as IDictionary<string, object>;
            if (d == null) return "present, unexpected type " + o.GetType().Name;
            lock (d)
            {
                // Lists only the field names, never their values.
                return "present (fields " + string.Join(",", new List<string>(d.Keys).ToArray()) + ")";
            }
        }

        private static string Wheel()
        {
            object o = Get("gk2kit.wheel.v1");
            if (o == null) return "absent";
            var l = o as IList;
            if (l == null) return "present, unexpected type " + o.GetType().Name;
            var names = new List<string>();
            lock (l)
            {
                foreach (object e in l)
                {
                    var d = e as IDictionary<string, object>;
                    // An entry that is not a dictionary, or that lacks "mod" or "id", shows as
                    // "?". An empty list gives "0 entries".
                    if (d == null) { names.Add("?"); continue; }
                    object a, b;
                    d.TryGetValue("mod", out a); d.TryGetValue("id", out b);
                    names.Add((a as string ?? "?") + "/" + (b as string ?? "?"));
                }
            }
            return names.Count + " entries" + (names.Count > 0 ? " (" + string.Join(", ", names.ToArray()) + ")" : "");
        }

        private static string Hub()
        {
            object o = Get("gk2kit.hub.v1");
            if (o == null) return "absent";
            var d = o as IDictionary<string, object>;
            if (d == null) return "present, unexpected type " + o.GetType().Name;
            object h = null;
            lock (d) { d.TryGetValue("host", out h); }
            string s = h as string;
            // A null host gives "(none)", an empty one gives "\"\" (none left)", and any other
            // value is shown as is.
            return "present, host " + (s == null ? "(none)" : s.Length == 0 ? "\"\" (none left)" : s);
        }

        // What THIS mod has in the bag under its own keys, and whether its wheel entry is listed.
        private static string Published()
        {
            var r = new List<string>();
            foreach (string key in _ownKeys)
            {
                object o = Get(key);
                IDictionary<string, object> d = o as IDictionary<string, object>;
                // Each own key reports one of three states: absent, present with a type that is
                // not a dictionary (named by type), or a dictionary with its field count and
                // names.
                if (o == null) r.Add(key + " not published");
                else if (d == null) r.Add(key + " published (" + o.GetType().Name + ")");
                else
                {
                    lock (d)
                    {
                        r.Add(key + " published, " + d.Count + " fields (" + string.Join(",", new List<string>(d.Keys).ToArray()) + ")");
                    }
                }
            }
            if (_wheelMod != null)
            {
                bool found = false;
                IList wheel = Get("gk2kit.wheel.v1") as IList;
                if (wheel != null)
                {
                    lock (wheel)
                    {
                        foreach (object e in wheel)
                        {
                            var d = e as IDictionary<string, object>;
                            object a, b;
                            // An entry matches only when both "mod" and "id" are present and
                            // equal, case-sensitively, to the values given to Own. A missing wheel
                            // list counts as not found.
                            if (d != null && d.TryGetValue("mod", out a) && d.TryGetValue("id", out b) &&
                                _wheelMod.Equals(a as string) && _wheelId.Equals(b as string)) { found = true; break; }
                        }
                    }
                }
                r.Add("wheel entry " + _wheelMod + "/" + _wheelId + (found ? " in the list" : " NOT in the list"));
            }
            // "nothing" appears only when Own gave no keys and no wheel mod.
            return r.Count > 0 ? string.Join("; ", r.ToArray()) : "nothing";
        }

        // --- the plugins ---
        // PluginInfo is BepInEx's own record of a loaded plugin (Guid, Metadata.Version).

        private static string Name() { return "[" + Plugin.Guid + " " + Plugin.Version + "]"; }

        /// <summary>
        /// A linear scan with a case-insensitive GUID match. When the GUID is not found, version
        /// stays "", and it becomes "?" when the metadata cannot be read.
        /// </summary>
        private static bool Find(IDictionary<string, PluginInfo> infos, string guid, out string version)
        {
            version = "";
            foreach (var kv in infos)
                if (kv.Key.Equals(guid, StringComparison.OrdinalIgnoreCase))
                {
                    try { version = kv.Value.Metadata.Version.ToString(); } catch { version = "?"; }
                    return true;
                }
            return false;
        }

        private static void Plugins()
        {
            try
            {
                var infos = Chainloader.PluginInfos;
                var loaded = new List<string>();
                var missing = new List<string>();
                // Case-insensitive so that the second loop leaves out the family GUIDs whatever
                // their casing.
                var others = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string o in Others)
                {
                    others.Add(o);
                    string v;
                    // Loaded and missing lists follow the order of Others.
                    if (Find(infos, o, out v)) loaded.Add(o + " " + v); else missing.Add(o);
                }
                var all = new List<string>();
                foreach (var kv in infos)
                {
                    if (others.Contains(kv.Key)) continue;
                    if (kv.Key.Equals(Plugin.Guid, StringComparison.OrdinalIgnoreCase)) continue; // this mod names itself
                    string v = "?";
                    try { v = kv.Value.Metadata.Version.ToString(); } catch { }
                    all.Add(kv.Key + " " + v);
                }
                // Two lines: the family split first, then every other plugin, with this mod left
                // out.
                Log(Name() + " plugins loaded: " + (loaded.Count == 0 ? "none of the other family's" : string.Join(", ", loaded.ToArray())) +
                    " | not loaded: " + (missing.Count == 0 ? "none" : string.Join(", ", missing.ToArray())));
                Log(Name() + " other plugins: " + (all.Count == 0 ? "none" : string.Join(", ", all.ToArray())));
            }
            catch (Exception ex) { Log(Name() + " plugin list failed: " + ex.Message); }
        }
    }
}
