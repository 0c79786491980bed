using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GK2MoveBuilding
{
    // One placed piece of a saved build, positioned relative to the blueprint's own origin so the paste can lay
    // it out anywhere the cursor points. Coordinates are stored as whole numbers scaled from the game's metres.
    internal sealed class BpPiece
    {
        public string Id;
        public int X;                                  // metres x 100
        public int Y;                                  // metres x 80 (game "z")
        public int R;                                  // 0..3

        // Configuration carried with the piece, each optional: filters as a state-name -> channel map (only
        // channels whose filter is on) and a carried crafting recipe. Old blueprints, and pieces that carry
        // none, paste ready to build with nothing wired or loaded.
        public Dictionary<string, string> Filters;
        public string CraftId;
        public int CraftCount;
        public bool CraftInfinite;

        /// <summary>
        /// Undoes the scaling of the stored whole numbers: X=250 gives 2.5 m, and Y=100 gives 1.25
        /// m because 1/80 is 0.0125.
        /// </summary>
        public Vector3 Offset => new Vector3(X * 0.01f, 0f, Y * 0.0125f);
    }

    // A saved build: its pieces, held as JSON, not a game save file, and carried as a GK2BP1:<base64> string
    // so it moves by copy/paste as easily as a file.
    internal sealed class Blueprint
    {
        public const string Prefix = "GK2BP1:";

        public string Name;
        public readonly List<BpPiece> Pieces = new List<BpPiece>();

        // The last blueprint written or read, as text, whether or not it could be put on the clipboard, so a
        // paste off-platform or after a denied clipboard still has something to work from.
        public static string LastText;

        public string Encode()
        {
            var o = new JObject { {"v", 1 } };
            if (!string.IsNullOrEmpty(Name)) o["n"] = Name;
            var pieces = new JArray();
            foreach (var p in Pieces)
            {
                var j = new JObject { {"i", p.Id}, {"x", p.X}, {"y", p.Y}, {"r", p.R } };
                // Empty filter maps and recipes with no id or a count of zero or less are left
                // out, so a bare piece encodes as just i, x, y and r.
                if (p.Filters != null && p.Filters.Count > 0)
                {
                    var f = new JObject();
                    foreach (var kv in p.Filters) f[kv.Key] = kv.Value;
                    j["f"] = f;
                }
                if (!string.IsNullOrEmpty(p.CraftId) && p.CraftCount > 0)
                    j["c"] = p.CraftInfinite ? new JArray(p.CraftId, p.CraftCount, 1) : new JArray(p.CraftId, p.CraftCount);
                pieces.Add(j);
            }
            o["p"] = pieces;
            return Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(o.ToString(Formatting.None)));
        }

        public static bool LooksLike(string text) =>
            !string.IsNullOrEmpty(text) && text.TrimStart().StartsWith(Prefix, StringComparison.Ordinal);

        public static Blueprint Decode(string text, out string error)
        {
            error = null;
            try
            {
                // Tolerate whitespace a pasted string can pick up (line wraps, a trailing newline).
                var clean = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
                if (!clean.StartsWith(Prefix, StringComparison.Ordinal)) { error = "not a blueprint"; return null; }
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(clean.Substring(Prefix.Length)));
                var o = JObject.Parse(json);
                // A missing "v" reads as 0 and is rejected as "version 0".
                int v = (int?)o["v"] ?? 0;
                if (v != 1) { error = "version " + v; return null; }
                var bp = new Blueprint { Name = (string)o["n"] };
                var pieces = o["p"] as JArray;
                if (pieces == null) { error = "no pieces"; return null; }
                foreach (var j in pieces)
                {
                    string id = (string)j["i"];
                    // Pieces with no id are dropped silently. If every piece is dropped, the
                    // blueprint fails below with "no pieces".
                    if (string.IsNullOrEmpty(id)) continue;
                    // Missing coordinates or rotation default to 0, so the piece lands at the
                    // blueprint origin facing the first way.
                    var p = new BpPiece { Id = id, X = (int?)j["x"] ?? 0, Y = (int?)j["y"] ?? 0, R = (int?)j["r"] ?? 0 };
                    if (j["f"] is JObject f && f.Count > 0)
                    {
                        p.Filters = new Dictionary<string, string>();
                        foreach (var kv in f) p.Filters[kv.Key] = (string)kv.Value;
                    }
                    if (j["c"] is JArray c && c.Count >= 2)
                    {
                        p.CraftId = (string)c[0];
                        p.CraftCount = (int)c[1];
                        // Any third value other than 1 also reads as finite.
                        p.CraftInfinite = c.Count >= 3 && (int)c[2] == 1; // older blueprints had no third value
                    }
                    bp.Pieces.Add(p);
                }
                if (bp.Pieces.Count == 0) { error = "no pieces"; return null; }
                return bp;
            }
            catch (Exception e) { error = e.Message; return null; }
        }

        // The folder blueprint files are written to, under the mod loader's config folder. Save returns the
        // file's path, or null if it could not write it. The file is for sharing a build by hand; copying
        // still works on its own.
        public static string Folder => Path.Combine(Path.Combine(Paths.ConfigPath, "GK2MoveBuilding"), "blueprints");

        public static string Save(Blueprint bp, string text)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string stem = string.IsNullOrEmpty(bp.Name)
                    ? "layout"
                    : new string(bp.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
                string path = Path.Combine(Folder, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_" + stem + "_" + bp.Pieces.Count + "pcs.txt");
                // No byte-order mark, so the file's text begins with the prefix itself when copied
                // out by hand.
                File.WriteAllText(path, text, new UTF8Encoding(false));
                return path;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blueprint: could not save the file: " + e.Message); return null; }
        }

        // The blueprint to paste, best source first: the clipboard, then the last one this session read or
        // wrote, then the newest file in the folder. Returns the text too, so it can land back on the
        // clipboard where ctrl-v will get it.
        //
        // Why not the file first: the folder fills with every layout saved, so taking the newest file would
        // make ctrl-c, ctrl-v hand back the last file saved instead of the blueprint just copied. A copy has
        // to mean the same thing as ctrl-c everywhere else, which is the clipboard.
        public static Blueprint ForPaste(out string text)
        {
            text = null;
            string clip = null;
            // Reading the system clipboard can throw. That is treated the same as an empty
            // clipboard.
            try { clip = GUIUtility.systemCopyBuffer; } catch { }
            if (LooksLike(clip))
            {
                var bp = Decode(clip, out string err);
                if (bp != null) { text = clip; return bp; }
                // A clipboard code that fails to decode is logged, and the search falls through to
                // the next source.
                Plugin.Log.LogWarning("Blueprint: the clipboard string could not be read: " + err);
            }
            if (LooksLike(LastText))
            {
                var bp = Decode(LastText, out string err2);
                if (bp != null) { text = LastText; return bp; }
            }
            try
            {
                if (Directory.Exists(Folder))
                {
                    // Only the most recently written file is tried. If it fails to decode, older
                    // files are not tried and null is returned.
                    var file = new DirectoryInfo(Folder).GetFiles("*.txt").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                    if (file != null)
                    {
                        string t = File.ReadAllText(file.FullName);
                        var bp = Decode(t, out string err);
                        if (bp != null) { text = t; return bp; }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blueprint: could not read the blueprints folder: " + e.Message); }
            return null;
        }
    }
}
