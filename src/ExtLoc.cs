using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GK2;

namespace GK2MoveBuilding
{
    // THE LANGUAGE OF THIS MOD, separate from the game's.
    //
    //   1. The mod's OWN override, from the framework setting "Language" (empty = follow the
    //      game's selected language, LLBase.CurrentLang).
    //
    //   2. A JSON file in THIS mod's folder, Localization/<lang>.json, holding
    //      { "<english text>": "<the text>" } pairs; the key is the English text.
    //
    // A missing file or text leaves each caller to its own fallback.

    internal static class ExtLoc
    {
        // The framework "Language" setting. "" = follow the game.
        public static string Override = "";
        /// <summary>
        /// A non-empty override wins and is lowercased. If the game's language cannot be read or is
        /// null, "en" is used.
        /// </summary>
        public static string Lang() { string o = (Override ?? "").Trim(); if (o.Length > 0) return o.ToLowerInvariant(); string l = null; try { l = global::LazyBearTechnology.LLBase.CurrentLang; } catch { } return (l ?? "en").ToLowerInvariant(); }

        public static bool TryGet(string key, out string text) { return TryGet(Lang(), key, out text); }

        public static bool TryGet(string lang, string key, out string text)
        {
            text = null;
            if (key == null) return false;
            var map = For(lang);
            // An empty translation counts as missing, so the caller falls back instead of showing
            // blank text.
            return map != null && map.TryGetValue(key, out text) && !string.IsNullOrEmpty(text);
        }

        // Where this plugin's own files live: the folder of this assembly (the dll sits in the
        // plugin folder, beside Localization\).
        public static string ModDir()
        {
            string loc = typeof(ExtLoc).Assembly.Location;
            // Assembly.Location is empty for an assembly loaded from bytes. The plugin folder path
            // is the fallback for that case.
            return !string.IsNullOrEmpty(loc) ? Path.GetDirectoryName(loc) : Path.Combine(BepInEx.Paths.PluginPath, "GK2MoveBuilding");
        }

        public static string Folder()
        {
            try { return Path.Combine(ModDir(), "Localization"); } catch { return null; }
        }

        // Per language, the texts read from its file, or null when there is none.
        private static readonly Dictionary<string, Dictionary<string, string>> Loaded = new Dictionary<string, Dictionary<string, string>>();

        private static Dictionary<string, string> For(string lang)
        {
            if (lang == null) lang = "en";
            lang = lang.Trim().ToLowerInvariant();
            Dictionary<string, string> map;
            // Failed and missing languages are cached as null too, so files are probed once per
            // language until restart.
            if (Loaded.TryGetValue(lang, out map)) return map;
            map = null;
            try
            {
                string dir = Folder();
                if (dir != null && Directory.Exists(dir))
                    foreach (string name in Candidates(lang))
                    {
                        string path = Path.Combine(dir, name + ".json");
                        if (!File.Exists(path)) continue;
                        map = Parse(File.ReadAllText(path, Encoding.UTF8));
                        // The first candidate whose file exists wins, and the others are not read.
                        Plugin.Log.LogInfo("Localization: " + map.Count + " text(s) for '" + lang + "' from " + path);
                        break;
                    }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Localization: could not read the file for '" + lang + "': " + ex.Message);
                map = null;
            }
            Loaded[lang] = map;
            return map;
        }

        private static IEnumerable<string> Candidates(string lang)
        {
            var seen = new HashSet<string>();
            // Candidates for "pt_br" are "pt_br", "pt-br" and then "pt"; the repeated "pt_br" is
            // dropped by the set. A two-letter code yields only itself.
            foreach (string c in new[] { lang, lang.Replace('_', '-'), lang.Replace('-', '_'), lang.Length > 2 ? lang.Substring(0, 2) : lang })
                if (c.Length > 0 && seen.Add(c)) yield return c;
        }

        // { "key": "text", ... } with JSON escapes, whatever the spacing; other values are
        // skipped. Throws FormatException when it is not this shape, and the caller logs it.
        private static Dictionary<string, string> Parse(string s)
        {
            var dict = new Dictionary<string, string>();
            int i = 0;
            Ws(s, ref i);
            if (i >= s.Length || s[i] != '{') throw new FormatException("the file must be a JSON object { \"key\": \"text\", ... }");
            i++;
            while (true)
            {
                Ws(s, ref i);
                if (i >= s.Length) throw new FormatException("unexpected end of file");
                if (s[i] == '}') break;
                // Commas are skipped wherever they appear, so a trailing or repeated comma is
                // accepted.
                if (s[i] == ',') { i++; continue; }
                string k = Str(s, ref i);
                Ws(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException("':' expected after \"" + k + "\"");
                i++;
                Ws(s, ref i);
                // A key that appears twice keeps its last string value.
                if (i < s.Length && s[i] == '"') dict[k] = Str(s, ref i);
                else Skip(s, ref i);   // a nested object/array/number: not what this file holds, skip it
            }
            return dict;
        }

        /// <summary>
        /// Also skips U+FEFF, so a byte order mark left in the text does not break the '{' check.
        /// </summary>
        private static void Ws(string s, ref int i) { while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\ufeff')) i++; }

        private static string Str(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("a \"quoted\" string expected at " + i);
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the very end leaves the loop and reports an unterminated string.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break; case 't': sb.Append('\t'); break; case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break; case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("bad \\u escape");
                        // Exactly four hex digits are read; a non-hex digit makes Convert throw
                        // FormatException. A surrogate pair arrives as two escapes and is appended
                        // as two chars.
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    default: sb.Append(e); break;   // \" \\ \/ and anything else, kept as is
                }
            }
            throw new FormatException("unterminated string");
        }

        private static void Skip(string s, ref int i)
        {
            int depth = 0;
            while (i < s.Length)
            {
                char c = s[i];
                // Strings are read with Str so brackets inside them do not change the depth. A
                // string at depth 0 is the whole value.
                if (c == '"') { Str(s, ref i); if (depth == 0) return; continue; }
                if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']') { if (depth == 0) return; depth--; }
                else if (c == ',' && depth == 0) return;
                i++;
            }
        }
    }
}
