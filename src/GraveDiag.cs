/*
 * Hooks the build pointer's selection-cell update so that, while Move.PlacingGrave is set or a
 * grave or bench definition is being placed, one info line describes the pointer's overlap state.
 * Patch installs Post as a Harmony postfix, and Post reads the pointer's private fields through
 * Traverse. A log line is written only when the rounded bounds center differs from the last one
 * logged. Each line joins several sections: flags, bounds, preset views inside, physics hits per
 * cell, slot occupants and the nearest cached soft area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2MoveBuilding;

// Diagnostics for the grave problem: logs the build pointer's overlap state while a grave,
// a memorial bench or a move is being placed.
internal static class GraveDiag
{
    public static void Patch(HarmonyLib.Harmony h)
    {
        // If the method can't be found, nothing is patched and Post never runs.
        var m = AccessTools.Method(typeof(WgoBuildPointer), "UpdateSelectionCellsState");
        if (m != null)
        {
            h.Patch(m, postfix: new HarmonyMethod(typeof(GraveDiag), nameof(Post)));
        }
    }

    /// <summary>
    /// One buffer shared by both overlap queries below; a query returns at most 64 colliders, and
    /// any beyond that are not reported.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[64];
    /// <summary>
    /// Last logged bounds center, as formatted text.
    /// </summary>
    private static string _last;
    private static float _lastAt;

    private static void Post(WgoBuildPointer __instance)
    {
        // Log on change only (bounds center) - otherwise it spams every frame of build mode.
        if (__instance == null)
        {
            return;
        }

        try
        {
            // The outer try turns any failure into a single warning. The inner tries let a failing
            // section add its error message while the other sections still log.
            var trav = Traverse.Create(__instance);
            var def = trav.Field("buildingDef").GetValue<BuildingDef>();
            // True only for the empty grave place id or a wgoId starting with "bench_", and only
            // while Move.PlacingGrave is false.
            var grave = def != null && (def.id == "grave_empty_place_p" || (def.wgoId != null && def.wgoId.StartsWith("bench_"))) && !Move.PlacingGrave;
            if (!Move.PlacingGrave && !grave)
            {
                return; // not a move and not a memorial - never log (that spams every frame)
            }

            var b = trav.Property("WorldRoundedBounds").GetValue<Bounds>();
            // One decimal per component, so a center moving from (1.23, 0, 4.56) to (1.24, 0,
            // 4.56) formats the same both times and logs nothing new.
            var key = b.center.ToString("0.0");
            if (key == _last)
            {
                return; // bounds unchanged this frame - say nothing
            }

            _last = key;
            _lastAt = Time.unscaledTime;
            var active = trav.Field("shownAsActive").GetValue<bool>();
            var covered = trav.Field("cachedHasCoveredFullCoverSoftArea").GetValue<bool>();
            var slotFree = trav.Field("cachedFullCoverSoftSlotFree").GetValue<bool>();
            var area = trav.Field("cachedFullCoverSoftArea").GetValue<BuildArea>();
            var mask = trav.Field("overlapMask").GetValue<int>();
            var target = trav.Field("target").GetValue<Wgo>();
            var parts = new List<string>
            {
                $"active={active} covered={covered}{(area != null ? "(" + area.Id + ")" : "")} slotFree={slotFree}",
                $"bounds c={b.center.ToString("0.00")} size={b.size.ToString("0.00")}",
            };

            // How many preset module views lie fully inside the pointer's bounds.
            try
            {
                var views = trav.Property("PreSetModuleBuildViews").GetValue<HashSet<PreSetModuleBuildView>>();
                // -1 marks a missing view set, which keeps it apart from a set with none inside.
                var inside = views == null ? -1 : views.Count(v => v != null && v.IsFullyInsideIn(b));
                parts.Add($"presetViewsInside={inside}/{views?.Count ?? 0}");
            }
            catch (Exception e) { parts.Add("views: " + e.Message); }
            var cells = trav.Field("cells").GetValue<List<BuildSelectionCell>>();
            if (cells != null)
            {
                var hits = new HashSet<string>();
                foreach (var cell in cells)
                {
                    if (cell == null)
                    {
                        continue;
                    }

                    // Each cell is probed with the game's casting box, filtered by the pointer's
                    // own overlap mask, so the hits match what the pointer itself tests.
                    var count = Physics.OverlapBoxNonAlloc(cell.transform.position, BuildConsts.CASTING_BOX_HALF_EXTENTS, Hits, Quaternion.identity, mask);
                    for (var k = 0; k < count && k < Hits.Length; k++)
                    {
                        var c = Hits[k];
                        if (c == null)
                        {
                            continue;
                        }

                        string tag;
                        // Build areas are tagged by id. Other colliders are tagged by their owning
                        // Wgo's data id, or by name and layer when no Wgo is found.
                        if (c.TryGetComponent<BuildArea>(out var ba))
                        {
                            tag = "area:" + ba.Id;
                        }
                        else
                        {
                            var wgo = c.GetComponentInParent<Wgo>();
                            if (wgo == null)
                            {
                                tag = "collider:" + c.name + "@" + c.gameObject.layer;
                            }
                            else if (wgo == target)
                            {
                                // The pointer's own target is left out, so the list holds only
                                // what it collides with.
                                continue;
                            }
                            else
                            {
                                // Marks the object that Move is moving, so it can be told apart
                                // from a real blocker.
                                tag = wgo.Data != null ? wgo.Data.id + (wgo == Move.Source ? "(moved)" : "") : wgo.name;
                            }
                        }

                        hits.Add(tag);
                    }
                }

                // The set keeps each tag once, though several cells may hit the same object.
                parts.Add($"cells={cells.Count} hits: {string.Join(", ", hits.ToArray())}");
            }

            // Report what occupies the cached full-cover soft area the pointer ended up on.
            if (area != null && area.Collider != null)
            {
                var b2 = area.Collider.bounds;
                // Extents are shrunk by one step and clamped at zero, so colliders that only touch
                // the area's border are less likely to count.
                var ext = Vector3.Max(Vector3.zero, b2.extents - VisualConsts.XYZ_STEP);
                var n = Physics.OverlapBoxNonAlloc(b2.center, ext, Hits, Quaternion.identity, mask);
                var occupants = new List<string>();
                for (var k = 0; k < n && k < Hits.Length; k++)
                {
                    var c = Hits[k];
                    // The area's own collider and module slot areas are skipped; only objects
                    // standing in it are listed.
                    if (c == null || c.GetComponent<BuildArea>() != null || c.GetComponent<ModuleSlotArea>() != null)
                    {
                        continue;
                    }

                    var wgo = c.GetComponentInParent<Wgo>();
                    if (wgo != null && wgo != target)
                    {
                        occupants.Add(wgo.Data != null ? wgo.Data.id : wgo.name);
                    }
                }

                parts.Add("slot occupants: " + string.Join(", ", occupants.Distinct().ToArray()));
            }

            // The cached full-cover soft areas and the one whose collider bounds lie nearest to the pointer.
            try
            {
                var controller = Move.Controller();
                var cached = controller != null ? Traverse.Create(controller).Field("fullCoverSoftBuildAreasCache").GetValue<List<BuildArea>>() : null;
                if (cached == null)
                {
                    parts.Add("areas: none cached");
                }
                else
                {
                    BuildArea near = null;
                    var best = float.MaxValue;
                    foreach (var a in cached)
                    {
                        if (a == null || a.Collider == null)
                        {
                            continue;
                        }

                        // Nearest means the smallest distance between collider-bounds centers; the
                        // strict comparison keeps the first area on a tie.
                        var d = Vector3.Distance(a.Collider.bounds.center, b.center);
                        if (d < best)
                        {
                            best = d;
                            near = a;
                        }
                    }

                    parts.Add($"areas cached={cached.Count}" + (near != null ? $" nearest {near.Id} c={near.Collider.bounds.center.ToString("0.00")} size={near.Collider.bounds.size.ToString("0.00")}" : ""));
                }
            }
            catch (Exception e) { parts.Add("areas: " + e.Message); }
            // Grave and bench placements are labelled with the definition id, and all other calls
            // with "(move)".
            Plugin.Log.LogInfo("GraveDiag" + (grave ? " (" + def.id + ")" : " (move)") + ": " + string.Join(" | ", parts.ToArray()));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("GraveDiag: " + e.Message);
        }
    }
}
