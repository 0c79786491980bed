using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace GK2MoveBuilding
{
    // What a mod hands to the shared settings window.
    internal sealed class SaMod
    {
        public string Guid;        // the mod's plugin GUID
        public string Version;     // the mod's version, shown in the window ("" = omitted)
        public string Nexus;       // its Nexus Mods page, "" = none
        public string FaqPage;     // its FAQ page under the FAQ root, "" = none
        public string Dir;         // the mod's own folder ("" = none)
        public int Order;          // sort order in the list
        public Func<string> Name;                   // the mod's name
        public Func<string> Description;            // the mod's description
        public ConfigFile Config;                   // the mod's configuration file
        public Func<Sprite> Icon;                   // optional: the mod's icon
        public Func<string[]> Keys;                 // the settings shown, as "Section.Key"
        public Func<string, string> Label;          // optional: a setting's short name
        public Func<string, string> Help;           // optional: a setting's one-line help
        public Func<string, string> Long;           // optional: a setting's longer help, "" or null = none
        public Func<string, string> Block;          // optional: a section's title
        public Func<string, string, string> Option; // optional: caption for a setting's value
        public Func<string, Dictionary<string, object>> Control; // optional: how a setting is edited ("step", "kind", "options")
        public string Master;
        public Action<string> Applied;
        public Action OpenOwn;         // opens the mod's own settings menu, if any
    }

    // Publishes this mod's settings in a record shared through the AppDomain, and takes
    // part in the election of the mod that hosts the window.
    internal static class SaSettings
    {
        /// <summary>
        /// All mods taking part must use this exact key; the shared record lives in AppDomain data
        /// under it, so every mod in the process finds the same one.
        /// </summary>
        internal const string Key = "gk2.sydavik.settings.v1";
        /// <summary>
        /// A higher level wins the election, so a mod with newer window code takes over hosting.
        /// </summary>
        internal const int Level = 8;
        internal const string FaqRoot = "https://obtevik.github.io/gk2-mods-faq/";

        private static SaMod _me;
        private static Dictionary<string, object> _record;
        private static Dictionary<string, object> _cand;
        private static SaDriver _driver;
        private static bool _active, _quitting, _hooked;
        private static float _nextElect;
        // what this mod published while hosting
        private static Func<string, bool> _pOpen, _pFaq;
        private static Func<bool> _pToggle, _pIsOpen, _pCapturing;

        // Registers the mod and puts it up as a candidate host; a driver on the plugin's
        // game object runs the election. If anything fails the mod works without it.
        internal static void Join(BepInEx.BaseUnityPlugin plugin, SaMod mod)
        {
            try
            {
                // Once the game quits, Leave and Tick do nothing, so nothing is torn down during
                // shutdown.
                if (!_hooked) { _hooked = true; Application.quitting += () => { _quitting = true; }; }
                _me = mod;
                var root = Root(true);
                _record = RecordOf(mod);
                _cand = new Dictionary<string, object>
                {
                    { "guid", mod.Guid },
                    { "level", Level },
                    { "failed", false },
                    { "activate", (Action)DoActivate },
                    { "deactivate", (Action)DoDeactivate },
                };
                lock (root)
                {
                    var cand = root["candidates"] as List<Dictionary<string, object>>;
                    var reg = root["mods"] as Dictionary<string, Dictionary<string, object>>;
                    if (cand != null)
                    {
                        // A candidate with this GUID from an earlier join is replaced, so the list
                        // keeps one entry per mod.
                        cand.RemoveAll(c => c != null && Equals(c.ContainsKey("guid") ? c["guid"] : null, mod.Guid));
                        cand.Add(_cand);
                    }
                    // Under the root lock the mod registry is locked too, since other mods may
                    // read it under its own lock.
                    if (reg != null) lock (reg) reg[mod.Guid] = _record;
                }
                _driver = plugin.gameObject.AddComponent<SaDriver>();
                _driver.Owner = plugin;
                Plugin.Log.LogInfo("Settings window: joined " + Key + " (code level " + Level + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settings window: could not join (" + e.Message + "); the mod works without it");
            }
        }

        // The mod's driver is gone: stop hosting and withdraw the candidate and the record.
        internal static void Leave(SaDriver who)
        {
            // Leave is reached both from Update and OnDestroy; it acts only once, for the current
            // driver.
            if (_me == null || _quitting) return;
            if (_driver != null && who != _driver) return;
            try
            {
                if (_active) DoDeactivate();
                var root = Root(false);
                if (root == null) return;
                lock (root)
                {
                    var cand = root["candidates"] as List<Dictionary<string, object>>;
                    // Removed by reference, so a newer candidate under the same GUID stays.
                    if (cand != null) cand.RemoveAll(c => c == _cand);
                    var reg = root["mods"] as Dictionary<string, Dictionary<string, object>>;
                    if (reg != null) lock (reg)
                        {
                            Dictionary<string, object> existing;
                            // The record is removed only if it is still ours; a later join may
                            // have replaced it.
                            if (reg.TryGetValue(_me.Guid, out existing) && existing == _record) reg.Remove(_me.Guid);
                        }
                }
            }
            catch { }
            _driver = null;
        }

        // The shared record under Key; created when asked and missing, otherwise null if missing.
        internal static Dictionary<string, object> Root(bool create)
        {
            // typeof(AppDomain) is a lock object every mod's copy of this code shares, so two mods
            // cannot both create the root.
            lock (typeof(AppDomain))
            {
                var cur = AppDomain.CurrentDomain.GetData(Key) as Dictionary<string, object>;
                if (cur != null || !create) return cur;
                cur = new Dictionary<string, object>
                {
                    { "v", 1 },
                    { "candidates", new List<Dictionary<string, object>>() },
                    { "mods", new Dictionary<string, Dictionary<string, object>>() },
                };
                AppDomain.CurrentDomain.SetData(Key, cur);
                return cur;
            }
        }

        internal static Dictionary<string, object> RecordOf(SaMod m)
        {
            // Name, description and the per-setting texts are stored as delegates, so the host
            // reads current, translated text each time.
            var record = new Dictionary<string, object>
            {
                { "name", m.Name },
                { "version", m.Version ?? "" },
                { "order", m.Order },
                { "level", Level },
                { "description", m.Description },
                { "nexus", m.Nexus ?? "" },
                { "faqPage", m.FaqPage ?? "" },
                { "config", m.Config },
                { "keys", m.Keys },
                { "dir", m.Dir ?? "" },
                { "label", m.Label },
                { "help", m.Help },
                { "long", m.Long },
                { "block", m.Block },
                { "option", m.Option },
            };
            if (m.Icon != null) record["icon"] = m.Icon;
            if (m.Control != null) record["control"] = m.Control;
            if (!string.IsNullOrEmpty(m.Master)) record["master"] = m.Master;
            if (m.Applied != null) record["applied"] = m.Applied;
            if (m.OpenOwn != null) record["openOwn"] = m.OpenOwn;
            return record;
        }

        internal static T Field<T>(Dictionary<string, object> d, string key) where T : class
        {
            try
            {
                if (d == null) return null;
                // Shared dictionaries are read under their own lock; a missing key or a wrong type
                // gives null.
                lock (d) { object v; return d.TryGetValue(key, out v) ? v as T : null; }
            }
            catch { return null; }
        }

        // Best candidate that hasn't failed: highest level, ties broken by the ordinal smallest guid.
        private static string Elected(Dictionary<string, object> root)
        {
            string best = null;
            int bestLevel = int.MinValue;
            var cand = root["candidates"] as List<Dictionary<string, object>>;
            if (cand == null) return null;
            lock (cand)
            {
                foreach (var c in cand)
                {
                    try
                    {
                        // Failed candidates are skipped, so the next best one gets elected.
                        if (c == null || (c["failed"] is bool && (bool)c["failed"])) continue;
                        string g = c["guid"] as string;
                        int l = c["level"] is int ? (int)c["level"] : 0;
                        if (g == null) continue;
                        // CompareOrdinal ranks null below any string, so the first candidate at a
                        // new level never wins this tie test; only the level check sets best then.
                        if (l > bestLevel || (l == bestLevel && string.CompareOrdinal(g, best) < 0))
                        { best = g; bestLevel = l; }
                    }
                    catch { }
                }
            }
            return best;
        }

        private static string HostGuid(Dictionary<string, object> root)
        {
            lock (root) { object g; return root.TryGetValue("host", out g) ? g as string : null; }
        }

        // Every frame: while hosting, let go if another mod became host, else update the window;
        // when nobody hosts, check the election every 0.5 s and take over if this mod wins.
        internal static void Tick()
        {
            if (_me == null || _quitting) return;
            SaLang.Code();
            var root = Root(false);
            if (root == null) return;
            string host = HostGuid(root);
            if (_active)
            {
                // Another mod took over the host slot, so this one stops without touching its
                // published entries.
                if (!string.Equals(host, _me.Guid)) { DoDeactivate(); return; }
                try { SaHost.Tick(); }
                catch (Exception e) { Fail("update", e); }
                return;
            }
            if (!string.IsNullOrEmpty(host)) return; // somebody else hosts
            // The election runs at most every 0.5 s of unscaled time, so it keeps working while
            // the game is paused.
            if (Time.unscaledTime < _nextElect) return;
            _nextElect = Time.unscaledTime + 0.5f;
            if (string.Equals(Elected(root), _me.Guid, StringComparison.Ordinal)) DoActivate();
        }

        // Start hosting and publish the window's functions. If that fails the candidate is
        // marked as failed so the election moves on.
        private static void DoActivate()
        {
            var root = Root(false);
            if (root == null || _active) return;
            try
            {
                SaHost.Activate(_me);
                _pOpen = SaHost.Open;
                _pToggle = SaHost.Toggle;
                _pIsOpen = SaHost.IsOpen;
                _pCapturing = SaHost.Capturing;
                _pFaq = SaHost.Faq;
                lock (root)
                {
                    root["open"] = _pOpen;
                    root["toggle"] = _pToggle;
                    root["isOpen"] = _pIsOpen;
                    root["capturing"] = _pCapturing;
                    root["faq"] = _pFaq;
                    // The host GUID is set last under the same lock, so a mod that sees it also
                    // sees the functions.
                    root["host"] = _me.Guid;
                }
                _active = true;
                Plugin.Log.LogInfo("Settings window: this mod hosts it (code level " + Level + ")");
            }
            catch (Exception e)
            {
                Fail("start", e);
            }
        }

        // Stop hosting. Clears only what this mod published (a later mod may have replaced it).
        private static void DoDeactivate()
        {
            var root = Root(false);
            // Cleared first, so a failure below cannot leave the mod believing it still hosts.
            _active = false;
            try { SaHost.Deactivate(); }
            catch (Exception e) { Plugin.Log.LogWarning("Settings window: closing down: " + e.Message); }
            if (root == null) return;
            lock (root)
            {
                RemoveIfMine(root, "open", _pOpen);
                RemoveIfMine(root, "toggle", _pToggle);
                RemoveIfMine(root, "isOpen", _pIsOpen);
                RemoveIfMine(root, "capturing", _pCapturing);
                RemoveIfMine(root, "faq", _pFaq);
                // The host slot becomes "" rather than being removed; Tick treats empty the same
                // as no host.
                if (_me != null && string.Equals(HostGuid(root), _me.Guid)) root["host"] = "";
            }
            _pOpen = null; _pToggle = null; _pIsOpen = null; _pCapturing = null; _pFaq = null;
        }

        private static void RemoveIfMine(Dictionary<string, object> root, string key, object mine)
        {
            object v;
            // Compared by reference: an entry another host has since published is left in place.
            if (mine != null && root.TryGetValue(key, out v) && ReferenceEquals(v, mine)) root.Remove(key);
        }

        internal static void Fail(string where, Exception e)
        {
            Plugin.Log.LogWarning("Settings window failed (" + where + "), this mod stops hosting it; the mods work as before: " + e);
            // A failed mod never wins again this session; the flag is never reset.
            if (_cand != null) lock (_cand) _cand["failed"] = true;
            DoDeactivate();
        }

        private static int _capFrame = -1;

        // A function the host published, or null when there is none.
        private static T Published<T>(string key) where T : class
        {
            try { var root = Root(false); return root != null ? Field<T>(root, key) : null; }
            catch { return null; }
        }

        internal static bool Capturing()
        {
            try
            {
                // look the function up once per frame
                int f = Time.frameCount;
                // The shared lookup takes locks, so the delegate is fetched at most once per frame
                // and reused.
                if (f != _capFrame) { _capFrame = f; _capFn = Published<Func<bool>>("capturing"); }
                return _capFn != null && _capFn();
            }
            catch { return false; }
        }

        internal static bool IsOpen()
        {
            try { var f = Published<Func<bool>>("isOpen"); return f != null && f(); }
            catch { return false; }
        }

        internal static bool Open(string guid)
        {
            try { var f = Published<Func<string, bool>>("open"); return f != null && f(guid ?? ""); }
            catch { return false; }
        }

        internal static void OpenFaq(string page)
        {
            try
            {
                var f = Published<Func<string, bool>>("faq");
                // With no host, or when the host declines, the FAQ opens in the browser instead.
                if (f != null && f(page ?? "")) return;
            }
            catch { }
            try { Application.OpenURL(FaqUrl(page)); }
            catch (Exception e) { Plugin.Log.LogWarning("FAQ: " + e.Message); }
        }

        internal static string FaqUrl(string page)
        {
            page = (page ?? "").Trim();
            string anchor = "";
            int h = page.IndexOf('#');
            // A "#section" anchor is moved after the query, e.g. "move-buildings#keys" in Russian
            // gives "<root>move-buildings/?lang=ru#keys".
            if (h >= 0) { anchor = page.Substring(h); page = page.Substring(0, h); }
            string lang = "";
            try
            {
                var code = SaLang.Code() ?? "";
                // The FAQ only has ru, zh and en; every other language gets en.
                lang = code.StartsWith("ru") ? "ru" : code.StartsWith("zh") ? "zh" : "en";
            }
            catch { }
            return FaqRoot + (page.Length > 0 ? page + "/" : "") + (lang.Length > 0 ? "?lang=" + lang : "") + anchor;
        }

        private static Func<bool> _capFn;
    }

    // Unity calls Update on it each frame; it drives the election and leaves with the plugin.
    internal sealed class SaDriver : MonoBehaviour
    {
        internal BepInEx.BaseUnityPlugin Owner;
        /// <summary>
        /// A destroyed plugin compares equal to null in Unity, so the driver withdraws and removes
        /// itself.
        /// </summary>
        private void Update() { if (Owner == null) { SaSettings.Leave(this); Destroy(this); return; } SaSettings.Tick(); }
        private void OnDestroy() { SaSettings.Leave(this); }
    }

    // The game's language, taken over only once a change has held for a moment.
    internal static class SaLang
    {
        private static string _stable, _seen;
        private static float _seenAt;
        private const float Settle = 0.6f;
        // "en" until the game has a language loaded.
        public static string Code()
        {
            string now = null;
            // Reading the game's language can throw early on; that counts as no language yet.
            try { if (LazyBearTechnology.LLBase.IsCurrentLangLoaded) now = LazyBearTechnology.LLBase.CurrentLang; }
            catch { now = null; }
            if (string.IsNullOrEmpty(now)) return _stable ?? "en";
            // The first language seen is taken at once.
            if (_stable == null) { _stable = _seen = now; return now; }
            if (now == _stable) { _seen = now; return now; }
            float now_time = Time.unscaledTime;
            if (now != _seen) { _seen = now; _seenAt = now_time; }
            else if (now_time - _seenAt >= Settle) _stable = now;
            return _stable;
        }

        // The language's place in Codes; 0 (English) for any other.
        public static int Index(string lang)
        {
            lang = (lang ?? "en").Trim().ToLowerInvariant();
            // Starts at 1 so English is the fallback; prefix matching maps "pt-br" to pt and
            // "zh-cn" or "zh_cn" to zh.
            for (int i = 1; i < Codes.Length; i++)
                if (lang.StartsWith(Codes[i], StringComparison.Ordinal)) return i;
            return 0;
        }

        private static readonly string[] Codes = { "en", "ru", "de", "fr", "es", "pt", "pl", "tr", "ja", "zh", "ko" };
    }
}
