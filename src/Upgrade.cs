using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using LazyBearTechnology;

namespace GK2MoveBuilding
{
    // Upgrading a building means building the next tier on top of it without
    // losing what's in it.
    //
    // The buildings are grouped into lines by the tier number in their id. The
    // id -> (line, tier) map is read once from the game's own catalogue
    // (GameBalance.buildableWgos), where id and id_place are the same building.
    // A line is a set of ids that are equal up to their tier. Ids that match
    // Skip are left out, and so is a line whose members all have the same tier.
    //
    // While a site of a higher tier is being placed, the cursor passes through
    // the older building under it. While the site stands, the older building
    // under it is hidden and can't be used. When the site is finished, the old
    // building is handed to Move.UpgradeInto, which moves what should survive
    // over to the new one.

    static class Upgrade
    {
        // The id prefixes that never form a tiered line.
        static readonly Regex Skip = new Regex(@"^(graveyard_module_|conveyor_|test_|grave_|mf_)");

        // The tier in an id: <kind>_<n>, or <kind>_rough (tier 0). An id with
        // neither is tier 1 of a line named after the whole id.
        static readonly Regex Tier = new Regex(@"^(.*?)(?:_(\d+)|_(rough))$");

        // The computed map: id -> (line, tier). Built once, lazily, the first
        // time it's asked for.
        static Dictionary<string, KeyValuePair<string, int>> _tiers;

        // The id of the building being placed, if it is in a line - caught on
        // SetTarget and cleared on every new target.
        static string _placing;

        // The older building under the cursor this frame - the first hit that
        // could be replaced. Picked once per frame by the Filter (below).
        static Wgo _under;
        /// <summary>
        /// -1 never equals a real frame count, so the first Filter call always starts a fresh
        /// frame.
        /// </summary>
        static int _underFrame = -1;

        // Cache of the scene's buildings that belong to a line. Spawn adds to
        // it, the scan prunes it, and leaving the game clears it, so hot paths
        // read the cached list instead of calling Object.FindObjectsByType.
        static readonly HashSet<Wgo> Line = new HashSet<Wgo>();
        static bool _seeded;
        static bool _spawnHooked;
        static float _reseedAt;

        // Buildings that have just appeared, waiting a few seconds for the
        // game to spawn their view. Keyed by the data so the view is looked up
        // fresh when the scan runs.
        static readonly List<KeyValuePair<WgoData, float>> Pending = new List<KeyValuePair<WgoData, float>>();

        // The data being swapped by Move.UpgradeInto - so our own OnAppeared
        // skips it while that runs.
        static WgoData _swapping;

        // Buildings a site has temporarily taken out of circulation, with the
        // bounds they had when they were hidden, so they can still be matched
        // against a site after the view is deactivated.
        static readonly Dictionary<Wgo, Bounds> Hidden = new Dictionary<Wgo, Bounds>();
        static readonly HashSet<WgoData> HiddenData = new HashSet<WgoData>();
        static float _scanAt;
        static PlayerInteractionComponent _interaction;

        internal static readonly string[] LabelText = { "Upgrade", "Улучшить", "Verbessern", "Améliorer", "Mejorar", "Melhorar", "Ulepsz", "Geliştir", "アップグレード", "升级", "업그레이드" };
        internal static readonly string[] NoneText = { "Nothing better than {0} can be built here yet.", "Здесь пока нельзя построить ничего лучше, чем {0}.", "Hier lässt sich noch nichts Besseres als {0} bauen.", "Rien de mieux que {0} ne peut encore être construit ici.", "Aquí aún no se puede construir nada mejor que {0}.", "Ainda não dá para construir nada melhor que {0} aqui.", "Tu nie da się jeszcze zbudować niczego lepszego niż {0}.", "Burada henüz {0} yapısından daha iyisi inşa edilemez.", "ここではまだ{0}より良いものは建てられない。", "这里还不能建造比{0}更好的东西。", "여기서는 아직 {0}보다 나은 것을 지을 수 없다." };

        // Whether an id is in one of the tiered lines; line and tier are out.
        public static bool TierOf(string id, out string line, out int tier)
        {
            line = null; tier = 0;
            if (string.IsNullOrEmpty(id)) return false;
            // The map is built on first use. Build always leaves it non-null, even if empty, so
            // the catalogue is read only once.
            if (_tiers == null) Build();
            // A site's id is its building's id with _place.
            if (id.EndsWith("_place")) id = id.Substring(0, id.Length - 6);
            KeyValuePair<string, int> v;
            if (_tiers == null || !_tiers.TryGetValue(id, out v)) return false;
            line = v.Key; tier = v.Value;
            return true;
        }

        // The id a building of that id is upgraded into - the lowest higher
        // tier in its line, or null at the end of the line.
        public static string NextTier(string id)
        {
            string line; int tier;
            // A site has no next tier of its own, and an id outside every line has none either.
            if (id == null || id.EndsWith("_place") || !TierOf(id, out line, out tier)) return null;
            string best = null; int bestTier = int.MaxValue;
            // This is a linear pass over the whole map. With tiers 1, 2 and 4 in a line, tier 1
            // gives tier 2 and tier 2 gives tier 4.
            foreach (var p in _tiers)
                if (p.Value.Key == line && p.Value.Value > tier && p.Value.Value < bestTier)
                { best = p.Key; bestTier = p.Value.Value; }
            return best;
        }

        internal static Bounds BoundsOf(Wgo w) { return Bounds(w); }

        // From the game's own catalogue: every line with two or more distinct
        // tiers is kept. The prefixes in Skip are left out.
        static void Build()
        {
            // Never null once this runs - an empty map on failure rather than a
            // null: the caller would rescan the catalogue on every call.
            // An id and its id_place are counted as one building.
            var tiers = new Dictionary<string, KeyValuePair<string, int>>();
            try
            {
                var ids = new HashSet<string>();
                // A building and its site appear as two keys; the set folds them into one id so a
                // line isn't counted twice.
                foreach (var wgoId in GameBalance.Me.buildableWgos.Keys)
                    ids.Add(wgoId.EndsWith("_place") ? wgoId.Substring(0, wgoId.Length - 6) : wgoId);
                var lines = new Dictionary<string, List<KeyValuePair<string, int>>>();
                foreach (var id in ids)
                {
                    if (Skip.IsMatch(id)) continue;
                    string line = id; int tier = 1;
                    // The lazy prefix takes only the last suffix: "a_b_3" is line "a_b", tier 3.
                    // "a_rough" is line "a", tier 0. "a" alone doesn't match and stays line "a",
                    // tier 1.
                    Match m = Tier.Match(id);
                    if (m.Success) { line = m.Groups[1].Value;
                                     // Group 3 succeeds only for the _rough suffix. Otherwise
                                     // group 2 holds digits, and int.Parse throws on a number
                                     // beyond int's range, which the catch turns into an empty
                                     // map.
                                     tier = m.Groups[3].Success ? 0 : int.Parse(m.Groups[2].Value); }
                    // chest_good is tier 2 among the chests.
                    if (id == "chest_good") { line = "chest"; tier = 2; }
                    List<KeyValuePair<string, int>> list;
                    if (!lines.TryGetValue(line, out list)) lines[line] = list = new List<KeyValuePair<string, int>>();
                    list.Add(new KeyValuePair<string, int>(id, tier));
                }
                foreach (var line in lines)
                    if (line.Value.Select((v) => v.Value).Distinct().Count() > 1)
                        foreach (var id in line.Value) tiers[id.Key] = new KeyValuePair<string, int>(line.Key, id.Value);
                Plugin.Log.LogInfo("Upgrade: " + tiers.Count + " buildings in " + tiers.Values.Select((v) => v.Key).Distinct().Count() + " lines");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Upgrade: could not read the building lines: " + e.Message); }
            // This is assigned outside the try, so a failed read still stores the partial or empty
            // map and is never retried.
            _tiers = tiers;
        }

        // Sets the building under the cursor for this frame.
        internal static void UnderIs(Wgo w) { _under = w; _underFrame = Time.frameCount; }

        // A new build pointer: note the tiered building being placed, if an
        // upgrade in place may happen.
        public static void OnSetTarget(WgoBuildPointer p)
        {
            // Both are cleared on every new target, so a building chosen under an earlier pointer
            // can't carry over.
            _placing = null; _under = null;
            if (Diag.On && p != null && Plugin.UpgradeInPlace.Value && (Move.Active || BuildToolsLink.Busy))
                Diag.Log("upgrade in place skipped on SetTarget: " + (Move.Active ? "a move of ours is active" : "Build Tools is busy"));
            // The same conditions as the log above. No line is noted while one of our moves or
            // Build Tools is running.
            if (p == null || Move.Active || !Plugin.UpgradeInPlace.Value || BuildToolsLink.Busy) return;
            try
            {
                var def = Traverse.Create(p).Field("buildingDef").GetValue<BuildingDef>();
                string line; int tier;
                if (def != null && TierOf(def.wgoId, out line, out tier)) _placing = def.wgoId;
            }
            catch { }
        }

        // Prunes the hit list before the game's placement picker chooses one:
        // the older building under the cursor is taken out of the hits, so it
        // doesn't block placing a higher tier over it.
        public static void Filter(Collider[] hits, ref int count)
        {
            if (_placing == null || Move.Active || hits == null || count <= 0) return;
            string line; int tier;
            if (!TierOf(_placing, out line, out tier)) return;
            // _under is kept for the rest of the frame, so every call in the same frame drops the
            // same building.
            if (Time.frameCount != _underFrame) { _underFrame = Time.frameCount; _under = null; }
            // This guards a count larger than the array.
            int n = Math.Min(count, hits.Length), pos = 0;
            for (int i = 0; i < n; i++)
            {
                Collider h = hits[i];
                Wgo w = null;
                if (h != null) { try { w = h.GetComponentInParent<Wgo>(); } catch { } }
                if (w != null && w.Data != null && Replaceable(w, line, tier))
                {
                    // Only the first replaceable building hit is taken out. A second older
                    // building under the cursor still blocks.
                    if (_under == null) _under = w;
                    // All colliders of the chosen building are dropped, since each maps to the
                    // same Wgo.
                    if (w == _under) continue;
                }
                // Kept hits are compacted to the front in their original order.
                hits[pos++] = h;
            }
            // This clears the tail so entries past the new count aren't left duplicated.
            for (int i = pos; i < n; i++) hits[i] = null;
            count = pos;
        }

        // A finished building of the same line and a lower tier.
        static bool Replaceable(Wgo w, string line, int tier)
        {
            string id = w.Data.id;
            // A site whose id is in a line would otherwise count as tier-lower and be replaced.
            if (id.EndsWith("_place")) return false;    // a site is never replaced
            string l; int t;
            return TierOf(id, out l, out t) && l == line && t < tier;
        }

        // Whether a live building belongs to one of the lines.
        static bool IsLine(Wgo w)
        {
            string line; int tier;
            return w != null && w.Data != null && TierOf(w.Data.id, out line, out tier);
        }

        public static void OnSpawn(Wgo __result)
        {
            // Before the first Seed, the scene scan will pick it up anyway.
            if (_seeded && IsLine(__result)) Line.Add(__result);
        }

        static void Seed()
        {
            Line.Clear();
            foreach (var w in UnityEngine.Object.FindObjectsByType<Wgo>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (IsLine(w)) Line.Add(w);
            _seeded = true;
            // Without the Spawn hook, the scene is scanned again after a minute.
            _reseedAt = Time.unscaledTime + 60f;
            Plugin.Log.LogInfo("Upgrade: " + Line.Count + " buildings of the lines in the scene");
        }

        static List<Wgo> LineNow()
        {
            // Without the Spawn hook, the cache is rebuilt whenever a minute has passed since the
            // last seed.
            if (!_seeded || (!_spawnHooked && Time.unscaledTime >= _reseedAt)) Seed();
            // A destroyed Unity object compares equal to null, so this drops buildings removed
            // from the scene.
            Line.RemoveWhere((w) => w == null || w.Data == null);
            // This returns a copy, so Line can be changed by Spawn or pruning while the caller
            // iterates.
            return Line.ToList();
        }

        // A building appeared. Queue it for the scan in Tick, unless a move,
        // a swap by us, or a Build Tools operation is in progress.
        public static void OnAppeared(WgoData data)
        {
            if (Diag.On && data != null && Plugin.UpgradeInPlace.Value
                && data != _swapping && (Move.Active || Move.JustFinished || BuildToolsLink.Busy))
                    Diag.Log("upgrade in place skipped for " + data.id + " " + data.UniqueId
                        + ": " + (Move.Active ? "a move of ours is active"
                        : (Move.JustFinished ? "a move of ours has just finished" : "Build Tools is busy")));
            // _swapping is the data Move.UpgradeInto is changing. Letting it through would queue
            // the building being upgraded as if it were new.
            if (data == null || data == _swapping || Move.Active || Move.JustFinished || !Plugin.UpgradeInPlace.Value
                || BuildToolsLink.Busy) return;
            try
            {
                // Sites are never queued; only a finished building can replace one under it.
                if (data.id == null || data.id.EndsWith("_place")) return;
                string line; int tier;
                if (!TierOf(data.id, out line, out tier)) return;
                // The view is looked up for up to five seconds; after that the entry is dropped.
                Pending.Add(new KeyValuePair<WgoData, float>(data, Time.unscaledTime + 5f));
            }
            catch { }
        }

        // WorldData.ChangeWgoData(WgoData __0) (Harmony postfix): the data of
        // a building was replaced - a finished site goes through here.
        public static void OnChanged(WgoData __0)
        {
            try
            {
                // The one just changed - if the game has already spawned a
                // view for it.
                Wgo fresh = (__0 != null && _seeded) ? SafeView(__0) : null;
                if (IsLine(fresh)) Line.Add(fresh);
            }
            catch { }
            OnAppeared(__0);
        }

        // A building added to the world while one is being placed.
        public static void OnAdded(WgoData data)
        {
            // Added buildings count only while a tiered building is being placed.
            if (_placing != null) OnAppeared(data);
        }

        // On the game's update: the hidden buildings' state, and the queued
        // buildings whose view has appeared.
        public static void Tick()
        {
            TickHide();
            TickInteraction();
            if (Pending.Count == 0) return;
            // The loop runs backwards so RemoveAt doesn't shift entries not yet visited.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                KeyValuePair<WgoData, float> p = Pending[i];
                Wgo fresh = SafeView(p.Key);   // null while the game has no view for it
                // Still no view: it is kept until its deadline, then forgotten without a replace.
                if (fresh == null) { if (Time.unscaledTime > p.Value) Pending.RemoveAt(i); continue; }
                // This is removed before the attempt, so a throwing replace isn't retried every
                // frame.
                Pending.RemoveAt(i);
                try { TryReplace(fresh); }
                catch (Exception e) { Plugin.Log.LogError("Upgrade: replacing failed: " + e); }
            }
        }

        static Wgo SafeView(WgoData d)
        {
            try { return GameScene.GetWgoViewGlobal(d.UniqueId); } catch { return null; }
        }

        static void TryReplace(Wgo fresh)
        {
            if (fresh == null || fresh.Data == null || fresh.Data == _swapping) return;
            string line; int tier;
            if (!TierOf(fresh.Data.id, out line, out tier)) return;
            Bounds box = Bounds(fresh);
            // A zero size means the building has no usable colliders and can't be placed over
            // anything.
            if (box.size == Vector3.zero) return;
            List<Wgo> under = Under(box, line, tier, fresh);
            if (under.Count == 0) return;
            // More than one candidate underneath is treated as ambiguous, and nothing is replaced.
            if (under.Count > 1) { Plugin.Log.LogWarning("Upgrade: " + fresh.Data.id + " stands on " + under.Count + " older buildings - none is replaced"); return; }
            Wgo old = under[0];
            string fromId = old.Data.id;
            // It leaves the hidden sets before the swap, so a later TickHide won't treat it as
            // hidden by a site.
            Hidden.Remove(old);
            HiddenData.Remove(old.Data);
            // This is set for the whole call and cleared in finally even if the upgrade throws, so
            // OnAppeared/OnChanged can't loop back into it.
            _swapping = old.Data;
            try
            {
                if (Move.UpgradeInto(old, fresh.Data))
                    Plugin.Log.LogInfo("Upgrade: " + fromId + " became " + old.Data.id + " - its contents and crafts stay in it");
            }
            finally { _swapping = null; }
        }

        // The live buildings of the line and a lower tier standing in a plot -
        // plus the hidden ones among them.
        static List<Wgo> Under(Bounds box, string line, int tier, Wgo self)
        {
            // This shrinks the plot by 0.1 in x and z (0.05 per side; 4 wide becomes 3.9), so a
            // neighbour only touching the edge isn't counted. Height is left as is.
            box.Expand(new Vector3(-0.1f, 0f, -0.1f));
            var res = new List<Wgo>();
            foreach (Wgo w in LineNow())
            {
                // Inactive views are skipped here; hidden buildings are matched below by the
                // bounds stored when they were hidden.
                if (w == null || w == self || w.Data == null || !w.gameObject.activeInHierarchy) continue;
                if (!Replaceable(w, line, tier) || !Overlaps(Bounds(w), box)) continue;
                res.Add(w);
            }
            foreach (var h in Hidden)
            {
                Wgo old = h.Key;
                // This skips one already found live, so a building is never listed twice.
                if (old == null || old == self || old.Data == null || res.Contains(old)) continue;
                if (!Replaceable(old, line, tier) || !Overlaps(h.Value, box)) continue;
                res.Add(old);
            }
            return res;
        }

        // footprints touching, not level
        static bool Overlaps(Bounds b, Bounds box)
        {
            // The zero-size fallback from Bounds never overlaps.
            if (b.size == Vector3.zero) return false;
            // Only x and z are compared, so a difference in height doesn't stop a match.
            return b.min.x < box.max.x && b.max.x > box.min.x &&
                   b.min.z < box.max.z && b.max.z > box.min.z;
        }

        // PlayerInteractionComponent.GetWgoTargetsFromColliders (postfix): a
        // hidden building is never a target.
        static void TargetsPost(List<Wgo> wgoTargets)
        {
            if (HiddenData.Count == 0 || wgoTargets == null) return;
            wgoTargets.RemoveAll((w) => w != null && w.Data != null && HiddenData.Contains(w.Data));
        }

        // WgoData.IsInteractable (getter postfix): a hidden building can't be
        // used.
        static void InteractablePost(WgoData __instance, ref bool __result)
        {
            // Only a true result is turned off. Anything the game already refuses stays refused.
            if (__result && HiddenData.Count > 0 && HiddenData.Contains(__instance)) __result = false;
        }

        // Once a second, on the game's update: hide what a site stands over,
        // show the rest again.
        public static void TickHide()
        {
            if (Time.unscaledTime < _scanAt) return;
            // The throttle is one second of unscaled time, so pausing doesn't stop it. ScanSoon
            // sets it to zero to force the next tick.
            _scanAt = Time.unscaledTime + 1f;
            try
            {
                // Destroyed buildings are pruned first, and any HiddenData entry without a live
                // key goes with them.
                foreach (Wgo k in Hidden.Keys.Where((k) => k == null || k.Data == null).ToList()) Hidden.Remove(k);
                HiddenData.RemoveWhere((d) => d == null || !Hidden.Keys.Any((k) => k != null && k.Data == d));
                var mg = MainGame.Instance;
                // Not in play: the world is being loaded or unloaded
                if (mg == null || mg.gameState != MainGame.GameState.InGame || !Plugin.UpgradeInPlace.Value)
                {
                    // Out of play or with the option off, everything hidden is shown again.
                    foreach (Wgo k in Hidden.Keys.ToList()) Show(k, "upgrade in place is off");
                    // The cache is kept only while in game; the next LineNow reseeds from the
                    // loaded scene.
                    if (mg == null || mg.gameState != MainGame.GameState.InGame) { _seeded = false; Line.Clear(); }
                    return;
                }
                var keep = new HashSet<Wgo>();
                foreach (Wgo w in LineNow())
                {
                    // Only active sites are scanned for what stands under them.
                    if (w == null || w.Data == null || w.Data.id == null || !w.Data.id.EndsWith("_place") || !w.gameObject.activeInHierarchy) continue;
                    if (!TierOf(w.Data.id, out string line, out int tier)) continue;
                    Bounds box = Bounds(w);
                    if (box.size == Vector3.zero) continue;
                    var under = Under(box, line, tier, w);
                    if (under.Count != 1) continue;     // nothing yet, or ambiguous: leave alone
                    // Kept even if already hidden, so the loop below doesn't show it again.
                    keep.Add(under[0]);
                    if (!Hidden.ContainsKey(under[0])) Hide(under[0], w.Data.id);
                }
                foreach (Wgo k in Hidden.Keys.ToList())
                {
                    if (!keep.Contains(k)) Show(k, "its site is gone");
                    else if (k.gameObject.activeSelf) k.gameObject.SetActive(false);   // the game may turn it back on
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Upgrade: hiding the old buildings failed: " + e.Message); }
        }

        // Lets the scan recheck on the next tick.
        public static void ScanSoon() { _scanAt = 0f; }

        // The player leaves the interaction with a building that has been
        // hidden.
        public static void TickInteraction()
        {
            if (Hidden.Count == 0) return;
            try
            {
                // The component is found once and cached. On any error the cache is reset so the
                // next tick looks again.
                if (_interaction == null) _interaction = UnityEngine.Object.FindObjectOfType<PlayerInteractionComponent>();
                if (_interaction == null) return;
                var t = Traverse.Create(_interaction);
                Wgo current = t.Field("wgoUnderInteraction").GetValue<Wgo>();
                // Leaving is forced if the player is interacting with a building that is now
                // hidden.
                if (current != null && Hidden.ContainsKey(current)) t.Method("DoLeaveWgoInteraction").GetValue();
            }
            catch (Exception e)
            {
                _interaction = null;
                Plugin.Log.LogWarning("Upgrade: interaction clean-up: " + e.Message);
            }
        }

        // Take a building out of the world while a site stands over it; its
        // worker is let go first.
        static void Hide(Wgo w, string site)
        {
            Bounds box = Bounds(w);
            // A building with no colliders isn't hidden, since its stored bounds couldn't be
            // matched later.
            if (box.size == Vector3.zero) return;
            // The worker is released while the building is still active, before its view is turned
            // off.
            Move.LetWorkerGo(w.Data);
            Hidden[w] = box;
            HiddenData.Add(w.Data);
            w.gameObject.SetActive(false);
            Plugin.Log.LogInfo("Upgrade: " + w.Data.id + " is hidden under the site of " + site);
        }

        // Bring a hidden building back.
        static void Show(Wgo w, string why)
        {
            // Removal comes first, so a destroyed key is still taken out of Hidden.
            Hidden.Remove(w);
            if (w != null && w.Data != null) HiddenData.Remove(w.Data);
            if (w == null) return;
            try { w.gameObject.SetActive(true); } catch { }
            Plugin.Log.LogInfo("Upgrade: " + (w.Data != null ? w.Data.id : "a building") + " is back - " + why);
        }

        // The mod going down would leave buildings hidden - bring everything
        // back.
        public static void ShowAll()
        {
            foreach (var w in Hidden.Keys.ToList()) Show(w, "the mod is unloading");
        }

        // Combined bounds of a building's enabled, non-trigger colliders, in
        // world coordinates. A building with none at all falls back to a point
        // at its own position, which can't overlap anything.
        static Bounds Bounds(Wgo w)
        {
            Bounds bs = default(Bounds);
            bool any = false;
            foreach (Collider cc in w.GetComponentsInChildren<Collider>())
            {
                if (cc == null || !cc.enabled || cc.isTrigger) continue;
                // The first collider sets the start; starting from default(Bounds) would always
                // include the world origin.
                if (!any) { bs = cc.bounds; any = true; } else bs.Encapsulate(cc.bounds);
            }
            return any ? bs : new Bounds(w.transform.position, Vector3.zero);
        }

        // The localized title of a building id. Falls back to the id itself.
        internal static string Name(string id)
        {
            try
            {
                foreach (var key in new[] { id + "_place_p", id + "_p", id })
                    if (LLBase.HasL(key))
                    {
                        string t = LLBase.L(key);
                        // A title starting with "[" isn't used; the next key, then the id, is
                        // tried.
                        if (!string.IsNullOrEmpty(t) && !t.StartsWith("[")) return t;
                    }
            }
            catch { }
            return id;
        }

        public static void Patch(Harmony h)
        {
            try
            {
                // Postfix: every spawned building of a line goes into the cache
                var spawn = AccessTools.Method(typeof(Wgo), nameof(Wgo.Spawn));
                // OnSpawn takes __result as Wgo, so the hook is applied only if Spawn returns one.
                // Otherwise the minute rescan takes over.
                if (spawn != null && spawn.ReturnType == typeof(Wgo))
                {
                    h.Patch(spawn, postfix: new HarmonyMethod(typeof(Upgrade), nameof(OnSpawn)));
                    _spawnHooked = true;
                }
                else Plugin.Log.LogWarning("Upgrade: Wgo.Spawn not found - the scene is scanned once a minute instead");
                // Postfix: a finished site changes its data through here
                var change = AccessTools.Method(typeof(WorldData), nameof(WorldData.ChangeWgoData), new[] { typeof(WgoData), typeof(string) });
                // The overload is chosen by its (WgoData, string) parameters; OnChanged reads only
                // the first argument.
                if (change != null) h.Patch(change, postfix: new HarmonyMethod(typeof(Upgrade), nameof(OnChanged)));
                else Plugin.Log.LogWarning("Upgrade: WorldData.ChangeWgoData not found - a finished site won't replace the old building");
                // Postfix: hidden buildings are taken out of the target list
                var targets = AccessTools.Method(typeof(PlayerInteractionComponent), "GetWgoTargetsFromColliders");
                if (targets != null) h.Patch(targets, postfix: new HarmonyMethod(typeof(Upgrade), nameof(TargetsPost)));
                else Plugin.Log.LogWarning("Upgrade: PlayerInteractionComponent.GetWgoTargetsFromColliders not found");
                var interact = AccessTools.PropertyGetter(typeof(WgoData), nameof(WgoData.IsInteractable));
                if (interact != null) h.Patch(interact, postfix: new HarmonyMethod(typeof(Upgrade), nameof(InteractablePost)));
                else Plugin.Log.LogWarning("Upgrade: WgoData.IsInteractable not found - a hidden building can still be used");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Upgrade patch: " + e.Message); }
        }
    }
}
