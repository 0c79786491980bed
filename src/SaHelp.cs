/*
 * Looks up settings help text in a Settings file, with the player's language tried first and
 * English after, and can open that file in the system's own viewer. FileFor turns a folder and
 * language into a path, Lines parses that file once and caches the parsed result by path, and Long
 * reads one key from it. Both caches are locked, so calls may come from more than one thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using LazyBearTechnology;

namespace GK2MoveBuilding {
    // Settings.txt lives next to the plugin DLL. A translated copy, Settings.<lang>.txt, is used when there
    // is one for the language asked; otherwise the English one. Which file that is, and what it holds, is
    // looked up once per run.
    internal static class SaHelp {
        public static string ModDir(string pluginFolder) {
            // The folder of this assembly is used first; if its location is empty or cannot be
            // read, the BepInEx plugin folder plus the given subfolder is used instead.
            try { string p = typeof(SaHelp).Assembly.Location; if (!string.IsNullOrEmpty(p)) return Path.GetDirectoryName(p); } catch { }
            return Path.Combine(BepInEx.Paths.PluginPath, pluginFolder);
        }

        public static string Long(string dir, string lang, string sectionKey) {
            try {
                var txt = Lines(dir, lang); string line;
                if (txt != null && txt.TryGetValue(sectionKey, out line)) return line;
                // Reached when the language file is missing or lacks the key; for an English code
                // this looks in the same file a second time.
                var eng = Lines(dir, "en"); if (eng != null && eng.TryGetValue(sectionKey, out line)) return line;
            } catch { }
            return "";
        }

        public static string FileFor(string dir, string lang) {
            // A null path is cached too, so a missing file is not searched for again on each call.
            string key = dir + "|" + lang, path;
            lock (Found) { if (Found.TryGetValue(key, out path)) return path; }
            path = Find(dir, lang);
            lock (Found) Found[key] = path;
            return path;
        }

        // A file for the player's language first, then the English file. A code also tries the other
        // separator and its first two letters.
        private static string Find(string dir, string lang) {
            // A null code counts as English, and any code starting with "en" goes straight to
            // Settings.txt. For "pt_BR" the names tried are pt_br, pt-br, pt_br again, then pt.
            lang = (lang ?? "en").Trim().ToLowerInvariant();
            if (lang.Length > 0 && !lang.StartsWith("en", StringComparison.Ordinal))
                foreach (var form in new[] { lang, lang.Replace('_', '-'), lang.Replace('-', '_'), lang.Length > 2 ? lang.Substring(0, 2) : lang }) {
                    string p = Path.Combine(dir, "Settings." + form + ".txt");
                    if (File.Exists(p)) return p;
                }
            string eng = Path.Combine(dir, "Settings.txt");
            return File.Exists(eng) ? eng : null;
        }

        private static readonly Dictionary<string, Dictionary<string, string>> Cache = new Dictionary<string, Dictionary<string, string>>();
        private static readonly Regex Head = new Regex(@"\[([^\]]+)\]\s*$", RegexOptions.Compiled);
        private static readonly Dictionary<string, string> Found = new Dictionary<string, string>();

        private static Dictionary<string, string> Lines(string dir, string lang) {
            string path = FileFor(dir, lang); if (path == null) return null;
            // Each file is read only once per run, so edits made while the game runs are not seen.
            lock (Cache) { Dictionary<string, string> c; if (Cache.TryGetValue(path, out c)) return c; c = Parse(File.ReadAllText(path, Encoding.UTF8)); Cache[path] = c; return c; }
        }

        // A line ending in [section.key] followed by indented lines: the key and its text, the lines joined
        private static Dictionary<string, string> Parse(string text) {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                var line = lines[i];
                // Blank lines, indented body lines and lines starting with "==" are never
                // headings.
                if (line.Length == 0 || Char.IsWhiteSpace(line[0]) || line.StartsWith("==", StringComparison.Ordinal)) continue;
                var m = Head.Match(line); if (!m.Success) continue;
                // Anything after a comma is dropped, so "[ui.move, x]" gives the key "ui.move"; a
                // name without a dot is not a key.
                var head = m.Groups[1].Value; int comma = head.IndexOf(','); string key = (comma < 0 ? head : head.Substring(0, comma)).Trim();
                if (key.IndexOf('.') < 0) continue;
                var sb = new StringBuilder();
                int j = i + 1;
                // The body ends at the first empty or unindented line, and its trimmed lines are
                // joined by single spaces.
                while (j < lines.Length && lines[j].Length > 0 && Char.IsWhiteSpace(lines[j][0])) { if (sb.Length > 0) sb.Append(' '); sb.Append(lines[j].Trim()); j++; }
                // If a key appears twice, the first one is kept.
                if (!map.ContainsKey(key)) map[key] = sb.ToString();
                i = j - 1;
            }
            return map;
        }

        public static bool OpenFile(string dir, string lang) {
            // With UseShellExecute, the program the system links to .txt files opens it; false
            // means no file was found or it failed to start.
            try { string path = FileFor(dir, lang); if (path == null) return false; System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); return true; }
            catch (Exception ex) { Plugin.Log.LogWarning("Settings.txt did not open: " + ex.Message); return false; }
        }
    }
}
