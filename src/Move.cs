/*
 * Moves a placed building to a new spot without tearing it down and paying to rebuild it. A remove
 * action picks the target up (TryPickUp), build mode is reopened for free placement (StartPlacing,
 * MakeFree), the pointer hooks ignore the building's own colliders or refuse pointers a move
 * cannot finish, and OnWgoAdded catches the new marker. Finish or ConveyorAfterPlace then removes
 * the old building and carries its contents, links and records over. Graves and buildings with
 * queued crafts are handled differently: the old data itself is shifted onto the marker's spot.
 * All state lives in static fields, and per-frame Tick methods do work that must wait a frame,
 * such as aborts, re-entering move mode, turning the pointer, relinking, icon redraws and a
 * one-time repair pass over each loaded save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2MoveBuilding
{
    /// <summary>
    /// Holds one move at a time in static fields. Every pickup path overwrites Source, _def,
    /// _grave, _conveyor and _placed, and every ending path (Finish, ConveyorAfterPlace, Cancel,
    /// RefuseSpecialPointer) sets State back to Idle.
    /// </summary>
    internal static class Move
    {
        /// <summary>
        /// True only while build mode was opened with the move entry: set by OnBuildModeEntered and
        /// TickRearm, and cleared by Finish, ConveyorAfterPlace, Cancel, the refused-pointer abort
        /// and TickBuildClosed.
        /// </summary>
        internal static bool Armed;
        /// <summary>
        /// The building being moved. It stays in the world during placing, which is why
        /// FilterOwnColliders has to hide its colliders, until Finish or ConveyorBeforePlace
        /// removes it.
        /// </summary>
        internal static Wgo Source;
        /// <summary>
        /// The definition the pointer places. It is the building's own buildable entry, or the one
        /// found under id + "_place", or for graves always "grave_empty_place".
        /// </summary>
        private static BuildingDef _def;
        /// <summary>
        /// TryPickUp resets this to null, and RunRemoveEffects evaluates whatever it holds once
        /// against the old building's data before clearing it again.
        /// </summary>
        internal static List<LazyExpression> RemoveEffects;
        /// <summary>
        /// Non-null only when the definition was found under the "_place" suffix. FinishPlaced then
        /// turns the placed marker back into this id, and IsTheMovedKind accepts this id + "_place"
        /// as the moved kind.
        /// </summary>
        private static string _replaceTo;
        private static bool _grave;
        /// <summary>
        /// The data of the newly placed building, captured by OnWgoAdded and handed on and cleared
        /// by FinishPlaced, FinishGrave or the crafts path of Finish.
        /// </summary>
        private static WgoData _placed;
        /// <summary>
        /// Building placed by the last move, relinked a second time by TickRelink on a later frame.
        /// </summary>
        private static WgoData _relink;
        /// <summary>
        /// Data of the building just removed. IsRemoved and IsGone treat links to it as dead until
        /// TickRelink clears the field.
        /// </summary>
        private static WgoData _removed;
        private static Vector3 _sweepAt;
        private static bool _abortPending;
        /// <summary>
        /// Negative means no icon sweep is running; otherwise it holds the unscaled time at which
        /// the sweep window closes.
        /// </summary>
        private static float _sweepUntil = -1f;
        /// <summary>
        /// Throttles the conveyor "cell is blocked" log line to at most one every 2 seconds.
        /// </summary>
        private static float _blockLoggedAt = -100f;
        /// <summary>
        /// Read by JustFinished, which stays true for 3 seconds after a move ends.
        /// </summary>
        private static float _finishedAt = -100f;
        /// <summary>
        /// When the current save was first seen; TickRescue waits 5 seconds after this before its
        /// repair pass. -1 means not yet seen.
        /// </summary>
        private static float _saveSeenAt = -1f;
        /// <summary>
        /// Unscaled time after which MendZombies runs again on the rescued save; ReleaseWorker sets
        /// it 4 seconds ahead. -1 means nothing is pending.
        /// </summary>
        private static float _mendAt = -1f;

        // The conveyor piece being moved.
        private static bool _conveyor;
        /// <summary>
        /// Items lifted out of the old conveyor piece in ConveyorBeforePlace, put into the new
        /// piece or dropped in ConveyorAfterPlace.
        /// </summary>
        private static List<Item> _convCarried;
        /// <summary>
        /// Copy of the old piece's guid and its zone, taken before removal, for MoveRecord and
        /// Porters.Retarget once the new piece exists.
        /// </summary>
        private static SGuid _convOldId;
        private static WorldZoneData _convOldZone;
        /// <summary>
        /// Reflected SaveFixContext helpers that take data out of world zones and assign it again.
        /// They are looked up once and shared by UpgradeInto, FinishGrave and BringBack.
        /// </summary>
        private static MethodInfo _zonesOut = null;
        private static MethodInfo _zonesIn = null;

        /// <summary>
        /// The save object the repair pass in TickRescue last ran on. The comparison is by
        /// reference, so loading another save runs the pass again.
        /// </summary>
        private static object _rescuedSave = null;
        /// <summary>
        /// Set when the repair pass throws; TickRescue then does nothing for the rest of the
        /// session.
        /// </summary>
        private static bool _rescueDisabled = false;

        /// <summary>
        /// Each row is read by index: [0] the key in a zombie's GameResStr that names the spot it
        /// holds, [1] the wgo id whose game res marks spots as taken, [2] the prefix of the
        /// numbered spot ids, [3] the event fired on the zombie when it is freed, and [4] the
        /// station id the zombie must be attached to still count as working there (empty means any
        /// station).
        /// </summary>
        private static readonly string[][] WorkSpots =
        {
            new[] { "clay_point", "builder_clay_sand", "clay_zombie_", "clay_craft_end", "clay_zombie_crafter" },
            new[] { "sand_point", "builder_clay_sand", "sand_zombie_", "sand_craft_end", "sand_zombie_crafter" },
            new[] { "mine_point", "builder_mine", "mine_zombie_", "mine_craft_end", "" },
            new[] { "sawmill_point", "builder_sawmill", "sawmill_zombie_", "sawmill_craft_end", "" },
        };
        /// <summary>
        /// Private static field of BuildController, read through reflection by Controller() so that
        /// an existing controller is found without going through BuildController.Instance.
        /// </summary>
        private static readonly FieldInfo _cachedController = AccessTools.Field(typeof(BuildController), "cachedInstance");
        /// <summary>
        /// HoldCamera is true until this unscaled time. Each reopening of build mode sets it 1
        /// second ahead.
        /// </summary>
        internal static float HoldCameraUntil = -1f;

        /// <summary>
        /// Moves Idle -&gt; Pending (TryPickUp) -&gt; Placing (StartPlacing) -&gt; Idle (Finish,
        /// ConveyorAfterPlace, Cancel or abort). Most hooks act only in Placing.
        /// </summary>
        internal static MoveState State = MoveState.Idle;
        /// <summary>
        /// Set just before EnableBuildMode and cleared in a finally block, so it is non-null only
        /// for the length of that call; KeepCursorAt is not cleared there.
        /// </summary>
        internal static Vector3? KeepPointerAt;
        internal static Vector3? KeepCursorAt;
        /// <summary>
        /// The rotation index the pointer should be turned to, and the deadline for doing so. A
        /// value of -1 means nothing is wanted.
        /// </summary>
        private static float _rotateUntil;
        private static int _rotateWant = -1;

        internal static BuildData MoveBuildData { get; private set; }

        /// <summary>
        /// Creates the entry that marks build mode as move mode. Its identity, not its content, is
        /// what IsMoveEntry checks.
        /// </summary>
        public static BuildData NewEntry()
        {
            MoveBuildData = BuildData.GetDataForRemove();
            return MoveBuildData;
        }

        public static bool IsMoveEntry(BuildData data)
        {
            // Compares by reference, so only the exact instance made by the last NewEntry counts;
            // any other GetDataForRemove result is treated as an ordinary remove.
            return data != null && MoveBuildData != null && ReferenceEquals(data, MoveBuildData);
        }

        /// <summary>
        /// Only true while a grave pickup is actually being placed, not while it is still pending.
        /// </summary>
        internal static bool PlacingGrave => _grave && State == MoveState.Placing;

        public static bool Active => State != MoveState.Idle;

        /// <summary>
        /// World units. Distances are compared squared, so a 6 unit range becomes a limit of 36.
        /// </summary>
        private const float NeighbourRange = 6f;

        /// <summary>
        /// Hook for the game's remove action. True = the move owns it; false = the game's remove runs.
        /// </summary>
        public static bool TryPickUp(Wgo target)
        {
            // During a move the game's own remove runs unchanged, because false hands the action
            // back.
            if (target == null || Active) return false;
            // Returning true here swallows the remove action, so nothing is removed and nothing is
            // picked up while a plan is on.
            if (BuildToolsLink.PlanOn)
            {
                Ui.SayPlanBusy();
                return true;
            }
            // Desks with these prefixes are refused, but true is still returned so the game's
            // remove does not run on them.
            if (target.Id != null && (target.Id.StartsWith("kl_clerk_desk") || target.Id.StartsWith("kl_reporter_desk")))
            {
                Ui.SayDesk();
                return true;
            }
            RemoveEffects = null;
            // The conveyor test comes before the grave test, so a conveyor element always takes
            // the conveyor path.
            if (IsConveyorElement(target)) return PickUpConveyor(target);
            if (IsGrave(target.Data)) return PickUpGrave(target);

            BuildingDef def = null;
            string replaceTo = null;
            // Lookup failures are swallowed and leave def null, which falls through to the
            // "_place" lookup.
            try { GameBalance.Me.buildableWgos.TryGetValue(target.Id, out def); } catch { }
            if (def == null)
            {
                // Example: a target id "x" with no own entry but an entry "x_place" is placed as
                // "x_place", and replaceTo "x" turns the marker back into "x" afterwards.
                try { GameBalance.Me.buildableWgos.TryGetValue(target.Id + "_place", out def); } catch { }
                if (def != null) replaceTo = target.Id;
            }
            if (def == null)
            {
                // With no definition the move cannot place anything, so the game's normal remove
                // runs instead.
                Plugin.Log.LogWarning("Move: no buildable definition for " + target.Id + ", leaving the remove action alone");
                return false;
            }

            Source = target;
            _def = def;
            _replaceTo = replaceTo;
            _grave = false;
            _conveyor = false;
            _placed = null;
            // Pending, not Placing. StartPlacing must be called to open build mode; until then the
            // pointer hooks do nothing.
            State = MoveState.Pending;
            Plugin.Log.LogInfo("Move: picked up " + target.Id + " (" + def.id + ")");
            return true;
        }

        public static void StartPlacing()
        {
            // The state stays Idle while setup runs. Until it becomes Placing below, Controller()
            // only returns the cached controller and never falls back to BuildController.Instance.
            State = MoveState.Idle;
            try
            {
                BuildManager manager = LazySingleton<BuildManager>.Instance;
                if (manager == null || Source == null)
                {
                    // With no manager or source the move ends before any build mode change is
                    // made.
                    Cancel("no build manager");
                    return;
                }

                ResetCursor();
                DisablePointer();
                // The manager's private desk and extra inventories are read and passed back
                // unchanged, so build mode opens in the same context it is already in.
                Traverse bt = Traverse.Create(manager);
                Wgo desk = bt.Field("currentBuildDesk").GetValue<Wgo>();
                List<Inventory> inventories = bt.Field("additionalInventories").GetValue<List<Inventory>>();
                // The data is built from _def, so the pointer shows the moved building's kind
                // rather than the remove entry.
                BuildData data = BuildData.GetDataForBuild(_def);

                // The grid is cleared before the new pointer appears, so cells from the previous
                // pointer do not carry over.
                ClearGrid();
                State = MoveState.Placing;
                _rotateWant = -1;
                // The pointer has 2 seconds to appear; TickKeepRotation drops the wish after that.
                _rotateUntil = Time.unscaledTime + 2f;
                try
                {
                    // The old building's rotation index is kept so that TickKeepRotation can turn
                    // the new pointer to match it.
                    if (Source != null && Source.Data != null && Source.Data.MainWgoPartData != null)
                        _rotateWant = Source.Data.MainWgoPartData.rotationIndex;
                }
                catch { }

                // Pointer and cursor positions are captured before the pointer is swapped, and the
                // camera is held for 1 second so the view does not jump.
                KeepPointerAt = PointerPos();
                KeepCursorAt = CursorPos();
                HoldCameraUntil = Time.unscaledTime + 1f;
                try
                {
                    // An empty needs list is passed on purpose; MakeFree also waives the pointer's
                    // cost check and its taking of resources.
                    manager.EnableBuildMode(desk, data, new List<NeedItemData>(), inventories);
                }
                finally { KeepPointerAt = null; }
                Plugin.Log.LogInfo("Move: placing " + _def.id + " - the cost is waived");
            }
            catch (Exception e)
            {
                // Any failure while opening build mode cancels the move.
                Cancel("could not start placing: " + e.Message);
            }
        }

        /// <summary>
        /// Empties the 3D build grid of the current layout. A missing controller, layout or grid
        /// means nothing happens.
        /// </summary>
        private static void ClearGrid()
        {
            try
            {
                BuildController build = Controller();
                BuildLayout layout = build != null ? build.BuildLayout : null;
                BuildGrid3D grid = layout != null ? layout.BuildGrid3D : null;
                if (grid != null) grid.Clear();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not reset the build grid: " + e.Message);
            }
        }

        /// <summary>
        /// A wgo counts as a conveyor element if its data is ConveyorWgoData or if its id is in the
        /// balance's conveyor cache. Errors count as false.
        /// </summary>
        private static bool IsConveyorElement(Wgo target)
        {
            try
            {
                if (target.Data is ConveyorWgoData) return true;
                Dictionary<string, WGODef> cache = GameBalance.Me.conveyorWgosCache;
                return cache != null && cache.ContainsKey(target.Id);
            }
            catch { return false; }
        }

        /// <summary>
        /// Refuses a placing pointer of a kind a move cannot finish; a conveyor piece keeps its own conveyor pointer.
        /// The abort itself is finished later by <see cref="TickAbort"/>.
        /// </summary>
        public static bool RefuseSpecialPointer(WgoBuildPointer pointer)
        {
            // _def is read before the fields below are cleared so the log line can still name the
            // building.
            BuildingDef def = _def;
            if (State != MoveState.Placing || pointer == null) return false;
            // Only the exact base pointer type passes; any subclass is refused unless it is a
            // conveyor pointer during a conveyor move.
            if (pointer.GetType() == typeof(WgoBuildPointer)) return false;
            if (_conveyor && pointer is ConveyorBuildPointer) return false;
            Plugin.Log.LogWarning("Move: " + (def != null ? def.id : "?") + " is placed by " + pointer.GetType().Name +
                                  ", which a move cannot finish - the move is called off, nothing was changed");
            // State is reset here, but build mode is left later by TickAbort. Setting
            // _abortPending keeps this method limited to clearing fields, and returning true tells
            // the caller the pointer was refused.
            State = MoveState.Idle;
            Armed = false;
            Source = null;
            _def = null;
            _placed = null;
            _replaceTo = null;
            RemoveEffects = null;
            _grave = false;
            _conveyor = false;
            _abortPending = true;
            return true;
        }

        /// <summary>
        /// Finishes an abort outside the pointer handler: leaves build mode and tells the player.
        /// </summary>
        public static void TickAbort()
        {
            // The flag is cleared first, so each abort is finished exactly once.
            if (!_abortPending) return;
            _abortPending = false;
            EndBuildMode();
            ResetCursor();
            DisablePointer();
            ClearExtensionIcons();
            Ui.SayCannotMove();
        }

        /// <summary>
        /// A moved building is free: the pointer's cost check always passes and taking the cost does nothing.
        /// </summary>
        public static void MakeFree(WgoBuildPointer pointer)
        {
            // Replaces two private delegate fields of the pointer. The check delegate always
            // returns true and the take delegate does nothing, so placing costs nothing.
            if (State != MoveState.Placing || pointer == null) return;
            try
            {
                Traverse t = Traverse.Create(pointer);
                t.Field("canTakeResources").SetValue((Func<bool>)(() => true));
                t.Field("takeResourcesAction").SetValue((Action)(() => { }));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not waive the cost: " + e.Message);
            }
        }

        /// <summary>
        /// Called after the new pointer has checked the ground. The building being moved still stands where it was and
        /// lays its own colliders over its old cells, so those colliders are removed from this check.
        /// </summary>
        public static void FilterOwnColliders(Collider[] hits, ref int count)
        {
            // Filters the hit array in place and moves kept colliders to the front. Example: count
            // 4 with [source, other, null, own belt cell] keeps [other, null], sets slots 2 and 3
            // to null and sets count to 2. A null collider has no owner and is kept.
            if (State != MoveState.Placing || Source == null || hits == null || count <= 0) return;
            // count is capped to the array length so a count larger than the array cannot index
            // past its end.
            int total = Math.Min(count, hits.Length);
            int kept = 0;
            for (int i = 0; i < total; i++)
            {
                Collider c = hits[i];
                Wgo owner = null;
                if (c != null)
                {
                    try { owner = c.GetComponentInParent<Wgo>(); } catch { }
                }
                // A hit is dropped when it belongs to the source view, to a view sharing its data
                // object, or to one of the source's built-in belt cells.
                if (owner != null && (owner == Source || SameData(owner, Source) || IsOwnHardCell(owner)))
                    continue;
                hits[kept++] = c;
                // Diagnostic only. Each blocking hit kept during a conveyor move is logged,
                // throttled to one line every 2 seconds.
                if (_conveyor && owner != null && Time.unscaledTime - _blockLoggedAt > 2f)
                {
                    _blockLoggedAt = Time.unscaledTime;
                    string by = "?", src = "?";
                    try { by = owner.Data != null ? owner.Data.id + " " + owner.Data.UniqueId : owner.name; } catch { }
                    try { src = Source.Data != null ? Source.Data.id + " " + Source.Data.UniqueId : Source.name; } catch { }
                    Plugin.Log.LogInfo("Move: a cell is blocked by " + by + " (" + c.name + ", layer " + c.gameObject.layer + "); moving " + src);
                }
            }
            // The freed tail is nulled so no stale collider stays past the new count.
            for (int i = kept; i < total; i++) hits[i] = null;
            count = kept;
        }

        /// <summary>
        /// True when the owner's guid appears in the source's HardConnectedWGOs. Only
        /// ConveyorWgoData sources have such cells.
        /// </summary>
        private static bool IsOwnHardCell(Wgo owner)
        {
            // A conveyor piece sits on its own built-in belt cells - they are not another building.
            try
            {
                ConveyorWgoData c = Source != null ? Source.Data as ConveyorWgoData : null;
                if (c == null || owner.Data == null) return false;
                List<SGuid> list = c.HardConnectedWGOs;
                for (int i = 0; i < list.Count; i++)
                    if (list[i] != null && list[i].Equals(owner.Data.UniqueId)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The built-in belt cells go with the piece.
        /// </summary>
        internal static void RemoveHardCells(WgoData data)
        {
            // Removes each built-in belt cell from the game scene and then empties the list.
            // Non-conveyor data is ignored.
            ConveyorWgoData cs = data as ConveyorWgoData;
            if (cs == null) return;
            try
            {
                List<SGuid> ids = cs.HardConnectedWGOs;
                if (ids.Count == 0) return;
                WorldData world = MainGame.Instance.GameSave.worldData;
                int n = 0;
                // Works on a copy of the guid list, and the list itself is cleared at the end even
                // if some cells failed.
                foreach (SGuid id in new List<SGuid>(ids))
                {
                    try
                    {
                        WgoData wd = id != null ? world.GetWgoData(id) : null;
                        // A guid that no longer resolves to data is skipped and not counted in n.
                        if (wd == null) continue;
                        try
                        {
                            Wgo v = GameScene.GetWgoViewGlobal(wd.UniqueId);
                            // The cell's view is hidden before its data leaves the scene.
                            if (v != null) v.gameObject.SetActive(false);
                        }
                        catch { }
                        world.RemoveWgoDataFromGameScene(wd, true);
                        n++;
                    }
                    catch (Exception he)
                    {
                        Plugin.Log.LogWarning("Move: a built-in belt cell of " + data.id + " could not be removed: " + he.Message);
                    }
                }
                ids.Clear();
                Plugin.Log.LogInfo("Move: " + n + " built-in belt cell(s) of " + data.id + " go with it");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: the built-in belt cells of " + data.id + ": " + e.Message);
            }
        }

        /// <summary>
        /// Reference equality of the data objects. Any exception counts as not the same.
        /// </summary>
        private static bool SameData(Wgo a, Wgo b)
        {
            try { return a != null && b != null && a.Data != null && a.Data == b.Data; } catch { return false; }
        }

        /// <summary>
        /// True for 3 seconds of unscaled time after a move ends.
        /// </summary>
        public static bool JustFinished => Time.unscaledTime - _finishedAt < 3f;

        /// <summary>
        /// Catches the placed marker. Only a wgo of the moved kind counts - a player or something else appearing in the
        /// same second must not be taken for the new building.
        /// </summary>
        public static void OnWgoAdded(WgoData data)
        {
            // A repeat report of the data already captured is ignored.
            if (State != MoveState.Placing || data == null) return;
            if (ReferenceEquals(_placed, data)) return;
            // Only data of the moved kind is taken; anything else appearing during placing is
            // logged and ignored.
            if (!IsTheMovedKind(data))
            {
                Plugin.Log.LogInfo("Move: ignored " + data.id + " appearing during the move");
                return;
            }
            _placed = data;
            Plugin.Log.LogInfo("Move: the new building is " + data.id);
        }

        /// <summary>
        /// Decides whether new data is the building being placed. The source's own data never
        /// counts. Matches are the source id, _replaceTo + "_place", or _def.id with a trailing
        /// "_p" removed; for example "x_p" matches "x".
        /// </summary>
        private static bool IsTheMovedKind(WgoData data)
        {
            try
            {
                if (Source == null || string.IsNullOrEmpty(data.id)) return false;
                if (Source.Data == data) return false;
                string id = data.id;
                if (id == Source.Id) return true;
                if (!string.IsNullOrEmpty(_replaceTo) && id == _replaceTo + "_place") return true;
                if (_def != null && !string.IsNullOrEmpty(_def.id))
                {
                    string baseId = _def.id.EndsWith("_p") ? _def.id.Substring(0, _def.id.Length - 2) : _def.id;
                    if (id == baseId) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True when the craft component's private queue holds at least one element. Missing
        /// components and errors count as false.
        /// </summary>
        private static bool HasCrafts(WgoData data)
        {
            try
            {
                CraftComponent cc = data != null ? data.CraftComponent : null;
                if (cc == null) return false;
                IList q = Traverse.Create(cc).Field("craftElementsQueue").GetValue<IList>();
                return q != null && q.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Moves the existing wgo of a building, crafts and all, to the place of a freshly placed one, which is removed.
        /// </summary>
        internal static bool UpgradeInto(Wgo old, WgoData fresh)
        {
            // The single-argument form always drops the refund and renames the wgo to the fresh
            // id.
            return UpgradeInto(old, fresh, true);
        }

        /// <summary>
        /// With refund, the old building's refund is dropped and the wgo takes the fresh id; without it, the wgo keeps
        /// its own id and nothing is dropped.
        /// </summary>
        internal static bool UpgradeInto(Wgo old, WgoData fresh, bool refund)
        {
            // Keeps the old wgo and its data, crafts included, and moves it to the fresh
            // building's position and rotation. The fresh building is removed. Returns false
            // without changing anything if the old data's scene or the zone helpers are not found.
            WgoData oldData = old != null ? old.Data : null;
            if (oldData == null || fresh == null) return false;
            WorldData world = MainGame.Instance.GameSave.worldData;

            // With refund the old data takes the fresh building's id; without it, the data keeps
            // its own id.
            string toId = refund ? fresh.id : oldData.id;
            Vector3 at = fresh.Position;
            int rot = -1;
            // -1 means the fresh building had no readable rotation, and then the old rotation is
            // kept.
            try { if (fresh.MainWgoPartData != null) rot = fresh.MainWgoPartData.rotationIndex; } catch { }

            GameSceneData home = null;
            // Finds the game scene whose list holds the old data, needed by the zone helpers
            // below.
            foreach (GameSceneData gs in world.gameSceneDataList)
                if (gs != null && gs.wgoDataList != null && gs.wgoDataList.Contains(oldData)) { home = gs; break; }
            MethodInfo o = _zonesOut ?? (_zonesOut = AccessTools.Method(typeof(SaveFixContext), "RemoveFromWorldZonesLive"));
            MethodInfo i = _zonesIn ?? (_zonesIn = AccessTools.Method(typeof(SaveFixContext), "AssignWorldZoneLive"));
            if (home == null || o == null || i == null)
            {
                Plugin.Log.LogWarning("Upgrade: the old building's place in the world was not found - it stays as it is");
                return false;
            }

            // The old view is reactivated so it shows at its new place.
            try { old.gameObject.SetActive(true); } catch { }

            BuildingDef def = null;
            try { GameBalance.Me.removableWgos.TryGetValue(oldData.id, out def); } catch { }
            // The refund is dropped only when refund is requested and the old id has a removable
            // definition. Its items are the definition's output list for the old data, passed
            // through RefundCompat.Adjust.
            if (def != null && refund)
            {
                try
                {
                    List<ItemCount> eff = def.outputItems != null ? def.outputItems.MakePreOutput(oldData, 0f) : null;
                    eff = RefundCompat.Adjust(eff, old, oldData.id, def);
                    if (eff != null && eff.Count > 0)
                        Traverse.Create(old).Method("DropItemsFromBuild", new object[] { eff }).GetValue();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Upgrade: could not drop the refund of " + oldData.id + ": " + e.Message);
                }
            }

            // Links and the worker are dropped before the move, and the fresh data is removed so
            // the two never stand in the same place.
            Detach(oldData);
            ReleaseWorker(oldData);
            world.RemoveWgoDataFromGameScene(fresh, true);

            Vector3 from = oldData.Position;
            // The data is taken out of its zones, moved, then assigned to zones again, so zone
            // membership follows the new position.
            o.Invoke(null, new object[] { home, oldData });
            oldData.Position = at;
            i.Invoke(null, new object[] { home, oldData });
            // The fresh building's rotation is copied over only when one was read.
            try { if (rot >= 0 && oldData.MainWgoPartData != null) oldData.MainWgoPartData.rotationIndex = rot; } catch { }

            // Swaps the data to toId. In the no-refund case this is the same id it already had.
            world.ChangeWgoData(oldData, toId);
            // Physics is synced before Relink so the buff collider cast sees the new position.
            try { Physics.SyncTransforms(); } catch { }
            Relink(oldData);
            Plugin.Log.LogInfo("Upgrade: moved from " + from + " to " + at + " as " + toId);
            return true;
        }

        /// <summary>
        /// Lets the building's worker go.
        /// </summary>
        internal static void LetWorkerGo(WgoData data)
        {
            // Public wrapper so other code can release a station's worker the same way a move
            // does.
            ReleaseWorker(data);
        }

        #region Workshop pieces

        /// <summary>
        /// Only conveyor elements whose definition uses SimpleMoveNotRemoveMode can be moved. A
        /// piece whose "conveyor_build_is_not_removable" res is above zero is refused as well.
        /// </summary>
        private static bool PickUpConveyor(Wgo target)
        {
            BuildingDef def = null;
            try { GameBalance.Me.buildableWgos.TryGetValue(target.Id, out def); } catch { }
            int mode = -1;
            try { if (def != null) mode = (int)def.buildingMode; } catch { }
            bool fixedStart = false;
            try { fixedStart = target.Data != null && target.Data.GetGameResInt("conveyor_build_is_not_removable") > 0; } catch { }
            if (def == null || mode != (int)BuildingMode.SimpleMoveNotRemoveMode || fixedStart)
            {
                Plugin.Log.LogWarning("Move: " + target.Id + " cannot be moved (" +
                                      (fixedStart ? "a machine's own start belt" : def == null ? "no build definition" : "build mode " + mode) + ")");
                // False hands the action back to the game's own remove.
                return false;
            }
            Source = target;
            _def = def;
            _replaceTo = null;
            _grave = false;
            _conveyor = true;
            _placed = null;
            _convCarried = null;
            // Pending until StartPlacing; the old piece stays until ConveyorBeforePlace runs.
            State = MoveState.Pending;
            Plugin.Log.LogInfo("Move: picked up the workshop piece " + target.Id + " (" + def.id + ")");
            return true;
        }

        /// <summary>
        /// Takes the old conveyor piece out just before the pointer places the new one, so the two never stand together.
        /// Only a pointer shown as active for a conveyor id does this.
        /// </summary>
        public static bool ConveyorBeforePlace(ConveyorBuildPointer pointer)
        {
            // Called just before the conveyor pointer places. Returns false, leaving everything as
            // it is, unless a conveyor move is placing, the pointer is shown as active, and its
            // build data names a conveyor id.
            if (State != MoveState.Placing || !_conveyor || Source == null || pointer == null) return false;
            bool shown = false;
            try { shown = Traverse.Create(pointer).Field("shownAsActive").GetValue<bool>(); } catch { }
            if (!shown) return false;

            Wgo old;
            WgoData data;
            try
            {
                BuildData bd = Traverse.Create(pointer).Field("buildData").GetValue<BuildData>();
                // The pointer's private build data must name an id from the conveyor cache. Any
                // lookup error counts as not a conveyor placement.
                if (bd == null || !GameBalance.Me.conveyorWgosCache.ContainsKey(bd.WgoId)) return false;
            }
            catch { return false; }

            old = Source;
            data = old.Data;
            if (data == null) return false;

            try
            {
                // The CarryContents setting chooses between carrying the whole inventory and
                // carrying only fuel. Carried items are not dropped by DropEverything because they
                // are already out of the inventory.
                _convCarried = Plugin.CarryContents.Value ? TakeInventory(data) : TakeFuel(data);
                _removed = data;
                _convOldId = null;
                _convOldZone = null;
                // The guid is copied before removal for the move record and the porters, and stays
                // null if it cannot be read.
                try { _convOldId = new SGuid(data.UniqueId.Guid); _convOldZone = data.WorldZoneData; } catch { }
                // Same removal order as Finish: links, worker, drops, remove effects, belt cells,
                // then the data itself.
                Detach(data);
                ReleaseWorker(data);
                DropEverything(old, data);
                RunRemoveEffects(data);
                RemoveHardCells(data);
                MainGame.Instance.GameSave.worldData.RemoveWgoDataFromGameScene(data, true);
                // The view is hidden and physics synced so the pointer's placement does not
                // collide with the old piece.
                try { if (old != null) old.gameObject.SetActive(false); } catch { }
                try { Physics.SyncTransforms(); } catch { }
                Plugin.Log.LogInfo("Move: the old workshop piece is out of the conveyor system");
                return true;
            }
            catch (Exception e)
            {
                // true is returned even when the removal threw part way, so the caller proceeds as
                // if the piece is out.
                Plugin.Log.LogError("Move: taking the old workshop piece out failed: " + e);
                return true;
            }
        }

        /// <summary>
        /// Ends a conveyor move after the pointer has placed. State is reset first, so later hooks
        /// in the same frame see Idle.
        /// </summary>
        public static void ConveyorAfterPlace(bool placedOk)
        {
            State = MoveState.Idle;
            Armed = false;
            _conveyor = false;
            _finishedAt = Time.unscaledTime;
            // Build mode is left or kept for the next move before the result is handled.
            EndOrKeep();
            Source = null;
            _def = null;
            List<Item> carried = _convCarried;
            _convCarried = null;
            // When nothing was placed, the carried items are dropped at the removed piece's data
            // rather than lost.
            if (!placedOk || _placed == null)
            {
                Plugin.Log.LogError("Move: the old workshop piece was taken out but the game did not place the new one");
                if (carried != null && carried.Count > 0)
                {
                    try { if (_removed != null) _removed.MakeDrop(carried); } catch (Exception e) { Plugin.Log.LogError("Move: dropping the carried contents failed: " + e); }
                }
                _placed = null;
                return;
            }
            // _placed is read before FinishPlaced clears it, because PutInto, the record and the
            // porters all need it.
            WgoData placed = _placed;
            FinishPlaced();
            if (carried != null) PutInto(placed, carried);
            try { MoveRecord.Add(_convOldId, placed); } catch (Exception e) { Plugin.Log.LogWarning("Move: record: " + e.Message); }
            // Porters are pointed from the old guid and zone to the new piece. A failure here is
            // only logged.
            try { Porters.Retarget(_convOldId, _convOldZone, placed); } catch (Exception e) { Plugin.Log.LogWarning("Move: porters: " + e.Message); }
            Plugin.Log.LogInfo("Move: the workshop piece " + placed.id + " stands at its new place");
        }

        #endregion

        #region Graves

        /// <summary>
        /// A grave is data whose definition's group is "graves"; ids ending in "_test" are
        /// excluded.
        /// </summary>
        public static bool IsGrave(WgoData data)
        {
            try
            {
                if (data == null || string.IsNullOrEmpty(data.id) || data.id.EndsWith("_test")) return false;
                WGODef def = data.Definition;
                return def != null && def.wgoGroup == "graves";
            }
            catch { return false; }
        }

        private static bool PickUpGrave(Wgo target)
        {
            BuildingDef def = null;
            // Every grave is placed with the same "grave_empty_place" definition; FinishGrave then
            // moves the old grave's data onto that marker.
            try { GameBalance.Me.buildableWgos.TryGetValue("grave_empty_place", out def); } catch { }
            if (def == null)
            {
                Plugin.Log.LogWarning("Move: the grave spot has no building definition - graves cannot be moved");
                return false;
            }
            Source = target;
            _def = def;
            _replaceTo = null;
            _grave = true;
            _conveyor = false;
            _placed = null;
            State = MoveState.Pending;
            Plugin.Log.LogInfo("Move: picked up the grave " + target.Id);
            return true;
        }

        /// <summary>
        /// The marker is removed first and the old grave's data is moved to its position. No
        /// rotation, id change, drop or relink happens here, unlike UpgradeInto.
        /// </summary>
        private static void FinishGrave(Wgo old)
        {
            WgoData oldData = old != null ? old.Data : null;
            WgoData fresh = _placed;
            _placed = null;
            if (oldData == null) return;
            // If no marker was caught, the grave stays where it was.
            if (fresh == null)
            {
                Plugin.Log.LogWarning("Move: the new grave spot was not seen - the grave stays where it was");
                return;
            }
            try
            {
                WorldData world = MainGame.Instance.GameSave.worldData;
                Vector3 positionAtPlacingPlace = fresh.Position;
                // The marker is gone from this point on, so if a later check fails the grave stays
                // put with no marker left behind.
                world.RemoveWgoDataFromGameScene(fresh, true);

                GameSceneData gameSceneData = null;
                foreach (GameSceneData gs in world.gameSceneDataList)
                    if (gs != null && gs.wgoDataList != null && gs.wgoDataList.Contains(oldData)) { gameSceneData = gs; break; }
                if (gameSceneData == null)
                {
                    Plugin.Log.LogWarning("Move: the grave's place in the world was not found - it stays where it was");
                    return;
                }
                MethodInfo o = _zonesOut ?? (_zonesOut = AccessTools.Method(typeof(SaveFixContext), "RemoveFromWorldZonesLive"));
                MethodInfo i = _zonesIn ?? (_zonesIn = AccessTools.Method(typeof(SaveFixContext), "AssignWorldZoneLive"));
                if (o == null || i == null)
                {
                    Plugin.Log.LogWarning("Move: the game's move helpers were not found - the grave stays where it was");
                    return;
                }
                Vector3 from = oldData.Position;
                // Out of the zones, new position, back into the zones, so the grave is listed in
                // the zone of its new spot.
                o.Invoke(null, new object[] { gameSceneData, oldData });
                oldData.Position = positionAtPlacingPlace;
                i.Invoke(null, new object[] { gameSceneData, oldData });
                try { Physics.SyncTransforms(); } catch { }

                Plugin.Log.LogInfo("Move: moved the grave " + oldData.id + " from " + from + " to " + positionAtPlacingPlace +
                                   (oldData.WorldZoneData != null ? " (zone " + oldData.WorldZoneData.id + ")" : ""));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Move: moving the grave failed: " + e);
            }
        }

        #endregion

        #region Worker

        /// <summary>
        /// Same wgo seen twice may come out as two different instances; the guid is what identifies a wgo in this game.
        /// </summary>
        private static bool SameId(object a, WgoData b)
        {
            // Compares by reference first, then by guid value. A non-WgoData argument is never
            // equal.
            if (ReferenceEquals(a, b)) return true;
            try
            {
                WgoData da = a as WgoData;
                return da != null && b != null && da.UniqueId.Guid == b.UniqueId.Guid;
            }
            catch { return false; }
        }

        /// <summary>
        /// A zombie can be left in a state the game never makes: attached to a station that no longer has him,
        /// attached with no station at all, or free but marked uninteractable. Such zombies are set free and made
        /// interactable again.
        /// </summary>
        private static void MendZombies(GameSave save)
        {
            // Goes over every zombie in every scene. The list is copied with ToArray, so changes
            // to a scene list during the pass do not disturb the loop.
            int loose = 0, hidden = 0;
            foreach (GameSceneData gs in save.worldData.gameSceneDataList)
            {
                if (gs == null || gs.wgoDataList == null) continue;
                foreach (WgoData wd in gs.wgoDataList.ToArray())
                {
                    ZombieWgoData z = wd as ZombieWgoData;
                    if (z == null) continue;
                    try
                    {
                        ZombieType type = z.ZombieType;
                        WgoData att = z.AttachedWgoData;
                        // An attached zombie is freed when its station is missing, has no worker,
                        // or has a different worker.
                        if (type == ZombieType.AttachedToWork && (att == null || att.Worker == null || !SameId(att.Worker, z)))
                        {
                            ForceFree(z, att);
                            loose++;
                            continue;
                        }
                        // A free or homeward zombie with no station that is uninteractable is made
                        // interactable again and nothing else is changed.
                        if (!z.IsInteractable && att == null && (type == ZombieType.Free || type == ZombieType.GoHome))
                        {
                            z.IsInteractable = true;
                            hidden++;
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Move: could not mend a zombie: " + e.Message);
                    }
                }
            }
            if (loose > 0) Plugin.Log.LogWarning("Move: " + loose + " zombie(s) were attached to a station that no longer had them - made free");
            if (hidden > 0) Plugin.Log.LogWarning("Move: " + hidden + " zombie(s) left without a station could not be interacted with - fixed");
        }

        /// <summary>
        /// Puts a zombie into the free state directly. The game's unattach is called only when the
        /// station exists and has no worker; private fields are then reset by reflection.
        /// </summary>
        private static void ForceFree(ZombieWgoData z, WgoData att)
        {
            FreeWorkSpot(z);
            if (att != null && att.Worker == null)
            {
                try { z.UnAttachFromWgoData(false); }
                catch (Exception e) { Plugin.Log.LogWarning("Move: could not unattach the zombie: " + e.Message); }
            }
            Traverse t = Traverse.Create(z);
            // Attachment, type and dock fields are set by reflection, so the zombie ends up free
            // even if the unattach call above was skipped or threw.
            try { t.Field("attachedWgoDataUniqueId").SetValue(SGuid.Empty); } catch { }
            try { t.Field("attachedWgoData").SetValue(null); } catch { }
            try { t.Field("zombieType").SetValue(ZombieType.Free); } catch { }
            try { t.Field("takenDockPointsParentSGuid").SetValue(null); } catch { }
            try { z.MovementComponent.ForceStop(); } catch { }
            try { z.SetDefaultAnimState(); } catch { }

            try
            {
                // Anything the zombie was carrying is emptied and dropped.
                Item load = z.CaretakerPortableItem;
                if (load != null && !load.IsEmpty)
                {
                    z.CaretakerPortableItem = Item.Empty;
                    try { z.MakeDrop(new List<Item> { load }); } catch { }
                }
            }
            catch { }

            z.IsInteractable = true;
            // Zombies with no station, or from a far-away station, are brought back; others stay
            // where they stand.
            if (att == null || WorksFarAway(att.id))
                BringBack(z, att);
            try
            {
                if (z.WorldZoneData != null) z.WorldZoneData.NotifyWgoDataChanged();
            }
            catch { }
            try
            {
                // A gathering station left with no worker has its "stuff_disabled" res set to 0
                // and its crafts cleared.
                if (att != null && att.Worker == null && IsGathering(att.id))
                {
                    att.SetGameRes("stuff_disabled", 0);
                    att.CraftComponent.Clear();
                }
            }
            catch { }
        }

        /// <summary>
        /// Preference order: into the player's hands when an overhead slot is free; otherwise 1.5
        /// units along the player's facing when in the same scene; otherwise 1.5 units toward -z
        /// from the station when in the same world; otherwise nothing happens.
        /// </summary>
        private static void BringBack(ZombieWgoData z, WgoData station)
        {
            try
            {
                Vector3? to = null;
                PlayerData player = MainGame.PlayerData;
                if (player != null && player.HasFreeOverheadSlot)
                {
                    try
                    {
                        if (z.WorldZoneData != null) z.WorldZoneData.NotifyWgoDataChanged();
                    }
                    catch { }
                    MainGame.ZombieSystemData.PutZombieFromGameSceneToStoreForPlayer(player, z);
                    Plugin.Log.LogInfo("Move: the zombie from " + z.Position + " is now in the player's hands");
                    return;
                }
                if (player != null && player.currentGameSceneId == z.WorldId)
                {
                    Vector2 d = player.Direction;
                    Vector3 back = new Vector3(d.x, 0f, d.y);
                    // Example: a facing of (0.6, 0.8) gives an offset of (0.9, 0, 1.2). A facing
                    // of near zero length uses Vector3.back instead.
                    to = player.position.Value + (back.sqrMagnitude > 0.01f ? back.normalized : Vector3.back) * 1.5f;
                }
                else if (station != null && station.WorldId == z.WorldId)
                    to = station.Position + new Vector3(0f, 0f, -1.5f);

                if (!to.HasValue) return;

                Vector3 from = z.Position;
                // A zombie already within 2 units (a squared distance of 4) is left where it is.
                if ((from - to.Value).sqrMagnitude < 4f) return;

                try { z.MovementComponent.ForceStop(); } catch { }

                GameSceneData home = null;
                foreach (GameSceneData gs in MainGame.Instance.GameSave.worldData.gameSceneDataList)
                    if (gs != null && gs.wgoDataList != null && gs.wgoDataList.Contains(z)) { home = gs; break; }
                MethodInfo o = _zonesOut ?? (_zonesOut = AccessTools.Method(typeof(SaveFixContext), "RemoveFromWorldZonesLive"));
                MethodInfo i = _zonesIn ?? (_zonesIn = AccessTools.Method(typeof(SaveFixContext), "AssignWorldZoneLive"));
                // Zone membership is updated around the position change when the scene and helpers
                // are found; otherwise only the position is set.
                if (home != null && o != null && i != null)
                {
                    o.Invoke(null, new object[] { home, z });
                    z.Position = to.Value;
                    i.Invoke(null, new object[] { home, z });
                }
                else
                {
                    z.Position = to.Value;
                }
                try { Physics.SyncTransforms(); } catch { }
                Plugin.Log.LogInfo("Move: the zombie was brought back from " + from + " to " + to.Value +
                                   (z.WorldZoneData != null ? " (zone " + z.WorldZoneData.id + ")" : ""));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not bring the zombie back: " + e.Message);
            }
        }

        /// <summary>
        /// These two station ids have their zombies brought back when released.
        /// </summary>
        private static bool WorksFarAway(string id)
        {
            return id == "sawmill_wood_crafter" || id == "mine_ore_coal_crafter";
        }

        /// <summary>
        /// Gathering stations: the two exact ids plus the two prefixes. Their res and crafts are
        /// reset when they lose their worker.
        /// </summary>
        private static bool IsGathering(string id)
        {
            return id != null && (id == "sawmill_wood_crafter" || id == "mine_ore_coal_crafter" ||
                   id.StartsWith("clay_zombie_crafter") || id.StartsWith("sand_zombie_crafter"));
        }

        /// <summary>
        /// Runs every frame. Each save object gets one repair pass, 5 seconds after it is first
        /// seen in the Game state. A deferred MendZombies also runs once _mendAt has passed.
        /// </summary>
        public static void TickRescue()
        {
            try
            {
                if (_rescueDisabled) return;
                MainGame g = MainGame.Instance;
                GameSave save = g != null && g.gameState == MainGame.GameState.Game ? g.GameSave : null;
                // Outside a running game both timers reset, so the 5 second wait starts again for
                // the next save.
                if (save == null || save.worldData == null) { _saveSeenAt = -1f; _mendAt = -1f; return; }
                // The deferred mend runs only on the save that already had its repair pass.
                if (_mendAt > 0f && Time.unscaledTime > _mendAt && ReferenceEquals(save, _rescuedSave))
                {
                    _mendAt = -1f;
                    MendZombies(save);
                }
                // Once a save has been repaired it is not scanned again.
                if (ReferenceEquals(save, _rescuedSave)) return;
                if (_saveSeenAt < 0f) { _saveSeenAt = Time.unscaledTime; return; }
                if (Time.unscaledTime - _saveSeenAt < 5f) return;

                // The save is marked before the scan, so a scan that throws is not retried; the
                // catch also disables rescue.
                _rescuedSave = save;
                _saveSeenAt = -1f;
                int rescued = 0;
                foreach (GameSceneData gs in save.worldData.gameSceneDataList)
                {
                    if (gs == null || gs.wgoDataList == null) continue;
                    foreach (WgoData wd in gs.wgoDataList.ToArray())
                    {
                        if (wd == null || wd.id == null) continue;
                        // Only wgos whose id starts with "garden_" are searched. Items whose id
                        // starts with "body" are removed from their inventory and dropped beside
                        // the wgo.
                        if (!wd.id.StartsWith("garden_")) continue;
                        Inventory inv = null;
                        try { inv = wd.Inventory; } catch { }
                        if (inv == null || inv.Data == null || inv.Data.Inventory == null) continue;
                        List<Item> bodies = inv.Data.Inventory.Where(i => i != null && i.id != null && i.id.StartsWith("body")).ToList();
                        if (bodies.Count == 0) continue;
                        foreach (Item b in bodies) inv.Data.Inventory.Remove(b);
                        try { inv.NotifyItemsRemoved(bodies); } catch { }
                        try { wd.MakeDrop(bodies); } catch (Exception e) { Plugin.Log.LogError("Move: could not drop a body out of " + wd.id + ": " + e); }
                        rescued += bodies.Count;
                        Plugin.Log.LogWarning("Move: found " + Describe(bodies) + " inside " + wd.id + " (left there by 0.4.9) - dropped beside it");
                    }
                }
                if (rescued > 0) Plugin.Log.LogWarning("Move: rescued " + rescued + " body/bodies from garden beds");
                // After the bodies, zombies are mended and stale work spots are freed on the same
                // save.
                MendZombies(save);
                FreeStaleWorkSpots(save);
            }
            catch (Exception e)
            {
                _rescueDisabled = true;
                Plugin.Log.LogWarning("Move: body rescue skipped: " + e.Message);
            }
        }

        /// <summary>
        /// Detaches the station's worker. A zombie also loses its work spot and dock point, drops
        /// its load and becomes interactable; far-away workers are brought back. ClearWorker runs
        /// in every case.
        /// </summary>
        private static void ReleaseWorker(WgoData data)
        {
            if (data == null) return;
            ZombieWgoData zombie = null;
            try { zombie = data.Worker as ZombieWgoData; } catch { }
            if (zombie != null)
            {
                FreeWorkSpot(zombie);
                try { zombie.UnAttachFromWgoData(false); }
                catch (Exception e) { Plugin.Log.LogWarning("Move: could not unattach the zombie: " + e.Message); }
                try
                {
                    // The dock parent guid is read from a private field. The parent's dock point
                    // held by this zombie is released and the field is nulled.
                    Traverse dock = Traverse.Create(zombie).Field("takenDockPointsParentSGuid");
                    SGuid dockId = dock.GetValue<SGuid>();
                    if (!SGuid.IsNullOrEmpty(dockId))
                    {
                        WgoData parent = MainGame.Instance.GameSave.WorldData.GetWgoData(dockId);
                        DockPointData point = parent != null && parent.MainWgoPartData != null
                            ? parent.MainWgoPartData.GetOccupiedDockPointBy(zombie.UniqueId) : null;
                        if (point != null) point.UnOccupy();
                        dock.SetValue(null);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Move: could not free the zombie's spot: " + e.Message);
                }
            }
            try { data.ClearWorker(); }
            catch (Exception e) { Plugin.Log.LogWarning("Move: could not free the worker: " + e.Message); }
            // The steps below apply only when the worker was a zombie.
            if (zombie == null) return;

            // MendZombies runs again 4 seconds later through TickRescue, so any state left over
            // from the release is repaired.
            _mendAt = Time.unscaledTime + 4f;
            if (IsGathering(data.id))
            {
                try
                {
                    data.SetGameRes("stuff_disabled", 0);
                    data.CraftComponent.Clear();
                }
                catch (Exception e) { Plugin.Log.LogWarning("Move: could not reset the station: " + e.Message); }
            }
            try
            {
                Item load = zombie.CaretakerPortableItem;
                if (load != null && !load.IsEmpty)
                {
                    zombie.CaretakerPortableItem = Item.Empty;
                    try { zombie.MakeDrop(new List<Item> { load }); } catch { }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Move: the zombie's load: " + e.Message); }
            try { zombie.IsInteractable = true; }
            catch (Exception e) { Plugin.Log.LogWarning("Move: could not make the zombie interactable: " + e.Message); }
            if (WorksFarAway(data.id)) BringBack(zombie, data);
            try
            {
                if (zombie.WorldZoneData != null) zombie.WorldZoneData.NotifyWgoDataChanged();
            }
            catch { }
            Plugin.Log.LogInfo("Move: the zombie was let go and stays where it stood");
        }

        /// <summary>
        /// For each WorkSpots row whose key the zombie holds, the builder's res for the held point
        /// name is set to 0, the key is removed and the row's end event is fired on the zombie.
        /// </summary>
        private static void FreeWorkSpot(ZombieWgoData zombie)
        {
            foreach (string[] spot in WorkSpots)
            {
                try
                {
                    GameResStr res = zombie.GameResStr;
                    if (res == null || !res.Has(spot[0])) continue;
                    string point = res.Get(spot[0], "");
                    WgoData builder = MainGame.WorldData.GetWgoData(spot[1]);
                    if (builder != null && !string.IsNullOrEmpty(point)) builder.SetGameRes(point, 0);
                    res.Remove(spot[0]);
                    try { zombie.FireEvent(spot[3]); } catch { }
                    Plugin.Log.LogInfo("Move: freed the zombie's work spot " + point);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Move: could not free the zombie's work spot (" + spot[0] + "): " + e.Message);
                }
            }
        }

        /// <summary>
        /// Two passes per WorkSpots row. First, zombies that hold the row's key but no longer work
        /// at a matching station lose it. Then every numbered point on the builder is reset when it
        /// is marked taken but no working zombie holds it.
        /// </summary>
        private static void FreeStaleWorkSpots(GameSave save)
        {
            try
            {
                GdPointsData points = save.worldData.gdPointsData;
                List<ZombieWgoData> zombies = new List<ZombieWgoData>();
                foreach (GameSceneData gs in save.worldData.gameSceneDataList)
                {
                    if (gs == null || gs.wgoDataList == null) continue;
                    foreach (WgoData wd in gs.wgoDataList)
                    {
                        ZombieWgoData z = wd as ZombieWgoData;
                        if (z != null) zombies.Add(z);
                    }
                }
                int cleared = 0;
                foreach (string[] spot in WorkSpots)
                {
                    HashSet<string> held = new HashSet<string>();
                    foreach (ZombieWgoData z in zombies)
                    {
                        try
                        {
                            GameResStr res = z.GameResStr;
                            if (res == null || !res.Has(spot[0])) continue;
                            WgoData att = z.AttachedWgoData;
                            // Working means attached, being that station's worker by guid, and,
                            // when row [4] is set, attached to that exact station id.
                            bool works = att != null && SameId(att.Worker, z) && (spot[4].Length == 0 || att.id == spot[4]);
                            if (works)
                            {
                                held.Add(res.Get(spot[0], ""));
                                continue;
                            }
                            res.Remove(spot[0]);
                            cleared++;
                        }
                        catch { }
                    }
                    WgoData builder = save.worldData.GetWgoData(spot[1]);
                    if (builder == null || points == null) continue;
                    // Points are tried as prefix + 1, prefix + 2, and so on up to 99, stopping at
                    // the first number that has no GD point.
                    for (int n = 1; n < 100; n++)
                    {
                        string point = spot[2] + n;
                        if (points.GetGDPointDataById(point) == null) break;
                        if (builder.GetGameResInt(point) != 0 && !held.Contains(point))
                        {
                            builder.SetGameRes(point, 0);
                            Plugin.Log.LogWarning("Move: work spot " + point + " was marked as taken with no zombie at it - freed");
                        }
                    }
                }
                if (cleared > 0) Plugin.Log.LogWarning("Move: " + cleared + " zombie(s) still held a work spot of a station they no longer work at - cleared");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: work spot check skipped: " + e.Message);
            }
        }

        #endregion

        public static void Finish()
        {
            // Only a move in the Placing state is finished; a second call after the state is reset
            // does nothing.
            if (State != MoveState.Placing) return;
            State = MoveState.Idle;
            Armed = false;
            _finishedAt = Time.unscaledTime;
            // Build mode is left, or kept for the next move, before the old building is touched.
            EndOrKeep();

            Wgo old = Source;
            Source = null;
            _def = null;
            if (old == null) return;

            // A grave is not removed; its data is moved onto the marker.
            if (_grave)
            {
                _grave = false;
                FinishGrave(old);
                return;
            }

            // A building with crafts in it is carried as it is, crafts and all, instead of being removed.
            if (_placed != null && HasCrafts(old.Data))
            {
                WgoData fresh = _placed;
                _placed = null;
                RemoveEffects = null;
                try
                {
                    // Without refund the old data keeps its id and moves onto the new spot with
                    // its crafts.
                    if (UpgradeInto(old, fresh, false))
                    {
                        Plugin.Log.LogInfo("Move: " + old.Data.id + " was carried with its crafts");
                        return;
                    }
                    // The carry changed nothing: the fresh building, placed for free, is taken away.
                    MainGame.Instance.GameSave.worldData.RemoveWgoDataFromGameScene(fresh, true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Move: carrying the station failed: " + e);
                }
                return;
            }

            try
            {
                WgoData data = old.Data;
                WgoData placed = _placed;
                // Contents are lifted out only when a new building was caught, so if placing
                // failed they are dropped with the rest.
                List<Item> carried = placed == null ? null :
                    (Plugin.CarryContents.Value ? TakeInventory(data) : TakeFuel(data));
                _removed = data;

                // The old id and zone are read before the removal, for the move record and the porters.
                SGuid oldId = null;
                WorldZoneData oldZone = null;
                try { oldId = new SGuid(data.UniqueId.Guid); oldZone = data.WorldZoneData; } catch { }
                // Links are dropped on both sides first, then the worker is released, leftovers
                // are dropped, remove effects run and belt cells go, and only then is the data
                // removed from the scene.
                Detach(data);
                ReleaseWorker(data);
                DropEverything(old, data);
                RunRemoveEffects(data);
                RemoveHardCells(data);
                MainGame.Instance.GameSave.worldData.RemoveWgoDataFromGameScene(data, true);
                Plugin.Log.LogInfo("Move: the old building is gone");

                // FinishPlaced runs after the removal so that links to the old building already
                // count as gone when the new one relinks.
                FinishPlaced();
                if (carried != null) PutInto(placed, carried);
                // The record and the porter retarget use the guid and zone read before removal.
                if (placed != null) { try { MoveRecord.Add(oldId, placed); } catch (Exception e) { Plugin.Log.LogWarning("Move: record: " + e.Message); } }
                if (placed != null) Porters.Retarget(oldId, oldZone, placed);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Move: removing the old building failed: " + e);
            }
        }

        /// <summary>
        /// Completes the placed building: restores the id when the "_place" marker was used,
        /// relinks now and again on the next tick, clears extension icons and starts the icon
        /// sweep. If nothing was caught, only the icons are cleared.
        /// </summary>
        private static void FinishPlaced()
        {
            WgoData placed = _placed;
            string replaceTo = _replaceTo;
            _placed = null;
            _replaceTo = null;
            if (placed == null)
            {
                Plugin.Log.LogWarning("Move: the placed building was not seen - links and icons are left as the game made them");
                ClearExtensionIcons();
                return;
            }
            try
            {
                WorldData world = MainGame.Instance.GameSave.worldData;
                // Example: a placed marker "x_place" with replaceTo "x" is changed to "x"; data
                // that already has that id is left alone.
                if (!string.IsNullOrEmpty(replaceTo) && placed.id != replaceTo)
                {
                    world.ChangeWgoData(placed, replaceTo);
                    Plugin.Log.LogInfo("Move: the placed marker became " + replaceTo);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not restore the building id: " + e.Message);
            }
            Relink(placed);
            // Relink is repeated by TickRelink on a later frame.
            _relink = placed;
            ClearExtensionIcons();
            StartIconSweep(placed);
        }

        #region Keep moving

        internal static bool BuildModeActive()
        {
            try
            {
                // Returns false when there is no controller or any call throws.
                BuildController build = Controller();
                return build != null && build.IsBuildModeActive;
            }
            catch { return false; }
        }

        internal static BuildController Controller()
        {
            try
            {
                // The cached instance read by reflection is preferred. BuildController.Instance is
                // used only while a move is under way.
                BuildController cached = _cachedController != null ? _cachedController.GetValue(null) as BuildController : null;
                if (cached != null) return cached;
                return State == MoveState.Idle ? null : BuildController.Instance;
            }
            catch { return null; }
        }

        /// <summary>
        /// True while move mode is to be entered again on a later frame.
        /// </summary>
        public static bool RearmPending => _rearm;

        private static void EndOrKeep()
        {
            // Keeping move mode requires the KeepMoving setting and a build mode that is still
            // open.
            bool keep = false;
            try { keep = Plugin.KeepMoving.Value && BuildModeActive(); } catch { }
            if (keep)
            {
                try
                {
                    Traverse t = Traverse.Create(LazyBearTechnology.LazySingleton<BuildManager>.Instance);
                    // Desk and inventories are saved for TickRearm, which reopens move mode with
                    // them.
                    _rearmDesk = t.Field("currentBuildDesk").GetValue<Wgo>();
                    _rearmInventories = t.Field("additionalInventories").GetValue<List<Inventory>>();
                    _rearm = true;
                    // The frame is stamped so TickRearm waits at least until the next frame.
                    _rearmFrame = Time.frameCount;
                    return;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Move: could not stay in move mode (" + e.Message + ")");
                    _rearm = false;
                }
            }
            // Otherwise build mode is closed, the move cursor is removed and the pointer is
            // disabled.
            EndBuildMode();
            ResetCursor();
            DisablePointer();
        }

        /// <summary>
        /// True until the camera hold set when build mode is entered runs out.
        /// </summary>
        public static bool HoldCamera => Time.unscaledTime < HoldCameraUntil;

        /// <summary>
        /// The build cursor's last position. Null outside build mode.
        /// </summary>
        private static Vector3? CursorPos()
        {
            try
            {
                BuildController build = Controller();
                if (build == null || !build.IsBuildModeActive) return null;
                // The private lastCursorPos field is read. Outside build mode the result is null.
                return Traverse.Create(build).Field("lastCursorPos").GetValue<Vector3>();
            }
            catch { return null; }
        }

        /// <summary>
        /// Turns the pointer once to the direction the moved building had, as soon as the game shows its pointer.
        /// </summary>
        public static void TickKeepRotation()
        {
            // Nothing is done once the wish has been used, the move has ended, or the 2 second
            // window has passed.
            if (_rotateWant < 0) return;
            if (State != MoveState.Placing || Time.unscaledTime > _rotateUntil) { _rotateWant = -1; return; }
            try
            {
                BuildController build = Controller();
                if (build == null || !build.IsBuildModeActive) return;
                BuildPointer pointer = Traverse.Create(build).Field("buildPointer").GetValue<BuildPointer>();
                WgoBuildPointer wp = pointer != null ? Traverse.Create(pointer).Field("pointerObject").GetValue<BuildPointerObject>() as WgoBuildPointer : null;
                Wgo view = wp != null ? wp.Target : null;
                // The method waits, returning without clearing the wish, until the pointer object
                // shows a target with part data.
                if (view == null || view.MainWgoPart == null || view.MainWgoPart.WgoPartData == null) return;

                int want = _rotateWant;
                // The wish is cleared before turning, so the pointer is turned on one tick only.
                _rotateWant = -1;
                if (!wp.HasRotation()) return;
                int turned = 0;
                // Each Rotate steps the pointer once, with at most 8 steps. Example: current index
                // 1 and wanted index 3 means two steps if each step adds one.
                while (turned < 8 && view.MainWgoPart.WgoPartData.rotationIndex != want)
                {
                    pointer.Rotate();
                    turned++;
                }
                if (turned > 0)
                {
                    // After turning, the pointer is moved back to the last snapped cursor position
                    // and the layout, availability, soft area and dock point hints are refreshed.
                    Traverse t = Traverse.Create(build);
                    try { t.Method("UpdatePointerObjectPosition", new object[] { t.Field("lastSnappedCursorPos").GetValue<Vector3>() }).GetValue(); }
                    catch (Exception e) { Plugin.Log.LogWarning("Move: putting the turned pointer back: " + e.Message); }
                    try { object layout = t.Field("buildLayout").GetValue(); if (layout != null) Traverse.Create(layout).Method("UpdateBuildingMode").GetValue(); } catch { }
                    try { pointer.UpdateAvailability(); } catch { }
                    try { t.Method("UpdateFullCoverSoftBuildAreaHints").GetValue(); } catch { }
                    try { t.Method("UpdateDockPointsHints", new object[] { true }).GetValue(); } catch { }
                    Plugin.Log.LogInfo("Move: turned the pointer " + turned + " time(s) to direction " + want);
                }
                if (view.MainWgoPart.WgoPartData.rotationIndex != want)
                    Plugin.Log.LogInfo("Move: could not turn the pointer to direction " + want);
            }
            catch (Exception e)
            {
                _rotateWant = -1;
                Plugin.Log.LogWarning("Move: keeping the direction: " + e.Message);
            }
        }

        private static Vector3? PointerPos()
        {
            try
            {
                BuildController build = Controller();
                if (build == null || !build.IsBuildModeActive) return null;
                BuildPointer bp = Traverse.Create(build).Field("buildPointer").GetValue<BuildPointer>();
                if (bp == null) return null;
                // Reads the pointer's private pos field. Null is returned outside build mode or
                // when there is no pointer.
                return Traverse.Create(bp).Field("pos").GetValue<Vector3>();
            }
            catch { return null; }
        }

        public static void TickRearm()
        {
            // Waits for a later frame than the one EndOrKeep ran on.
            if (!_rearm || Time.frameCount <= _rearmFrame) return;
            _rearm = false;
            Wgo desk = _rearmDesk;
            List<Inventory> invs = _rearmInventories;
            _rearmDesk = null;
            _rearmInventories = null;
            try
            {
                // If build mode was closed in the meantime, nothing is reopened.
                if (!BuildModeActive()) return;
                ResetCursor();
                DisablePointer();
                ClearGrid();
                KeepPointerAt = PointerPos();
                KeepCursorAt = CursorPos();
                HoldCameraUntil = Time.unscaledTime + 1f;
                try
                {
                    // A fresh NewEntry makes OnBuildModeEntered arm the move again. Missing
                    // inventories become an empty list.
                    LazySingleton<BuildManager>.Instance.EnableBuildMode(desk, NewEntry(),
                        new List<NeedItemData>(), invs ?? new List<Inventory>());
                }
                finally
                {
                    KeepPointerAt = null;
                }
                Armed = true;
                Plugin.Log.LogInfo("Move: back in move mode for the next one");
            }
            catch (Exception e)
            {
                // When reopening fails, build mode is left completely.
                Plugin.Log.LogWarning("Move: could not go back to move mode (" + e.Message + ") - leaving build mode");
                EndBuildMode();
                ResetCursor();
                DisablePointer();
            }
        }

        /// <summary>
        /// Puts a fresh pointer up with the given build data, keeping the pointer and cursor where they were.
        /// </summary>
        internal static void SwitchPointer(Wgo desk, BuildData data, List<NeedItemData> needs, List<Inventory> inventories)
        {
            // Same sequence as StartPlacing: clear, capture positions, hold the camera, then
            // reopen build mode with the given data. KeepPointerAt is cleared even if the call
            // throws.
            ResetCursor();
            DisablePointer();
            ClearGrid();
            KeepPointerAt = PointerPos();
            KeepCursorAt = CursorPos();
            HoldCameraUntil = Time.unscaledTime + 1f;
            try
            {
                LazySingleton<BuildManager>.Instance.EnableBuildMode(desk, data,
                    needs ?? new List<NeedItemData>(), inventories ?? new List<Inventory>());
            }
            finally
            {
                KeepPointerAt = null;
            }
        }

        internal static void EndBuildMode()
        {
            try
            {
                // The controller's build mode is closed first, then the manager is disabled, each
                // in its own try so one failure does not skip the other.
                BuildController build = Controller();
                if (build != null && build.IsBuildModeActive) build.DisableBuildMode();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not leave build mode: " + e.Message);
            }
            try
            {
                BuildManager manager = LazySingleton<BuildManager>.Instance;
                if (manager != null) manager.Disable();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: BuildManager.Disable failed: " + e.Message);
            }
        }

        /// <summary>
        /// Leaves build mode and gives the player the control back.
        /// </summary>
        internal static void LeaveBuildModeToWorld()
        {
            try
            {
                BuildController build = Controller();
                if (build != null && build.IsBuildModeActive) build.DisableBuildMode();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Upgrade: could not leave build mode: " + e.Message);
            }
            try
            {
                // Hands back the control the build mode had taken from the player.
                MainGame.PlayerController.SetControlTakenType(TakenControlType.BuildMode, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Upgrade: could not give the control back: " + e.Message);
            }
        }

        internal static void DisablePointer()
        {
            try
            {
                BuildController build = Controller();
                if (build == null) return;
                // Disables the controller's current private pointer so it is not left active when
                // the next one is enabled.
                BuildPointer pointer = Traverse.Create(build).Field("buildPointer").GetValue<BuildPointer>();
                if (pointer != null) pointer.Disable();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not clear the old pointer: " + e.Message);
            }
        }

        public static void ResetCursor()
        {
            try
            {
                // Removes every cursor of the MoveBuilding type.
                CursorController.RemoveAllWithType(CursorType.MoveBuilding);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not reset the cursor: " + e.Message);
            }
        }

        #endregion

        private static void DropEverything(Wgo old, WgoData data)
        {
            // Tracks whether the game's own inventory drop ran, so the inventory is not dropped
            // twice.
            bool inventory = false;
            try
            {
                Traverse.Create(old).Method("DropItemsFromInventory").GetValue();
                inventory = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not drop the inventory: " + e.Message);
            }
            try
            {
                List<ItemCount> all = new List<ItemCount>();
                // DescribeHoldings only logs. The collected stacks come from the crafts and the
                // craft inventory, plus the inventory when the game's drop failed.
                DescribeHoldings(data);
                CollectCrafts(data, all);
                Collect(data != null ? data.CraftInventory : null, "craft inventory", all);
                if (!inventory) Collect(data != null ? data.Inventory : null, "inventory", all);
                Plugin.Log.LogInfo("Move: dropping " + all.Count + " stack(s) from the craft slots" + (inventory ? "" : " and the inventory"));
                if (all.Count > 0)
                    Traverse.Create(old).Method("DropItemsFromBuild", new object[] { all }).GetValue();
                if (data != null)
                {
                    // The inventory is always emptied afterwards; the craft inventory only when
                    // something was collected and dropped.
                    Empty(data.Inventory, "inventory");
                    if (all.Count > 0) Empty(data.CraftInventory, "craft inventory");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not drop the craft slots: " + e.Message);
            }
        }

        // The contents are lifted out before the old building goes and put back once the new one is placed.
        private static List<Item> TakeInventory(WgoData data)
        {
            try
            {
                Inventory inv = data != null ? data.Inventory : null;
                if (inv == null || inv.Data == null || inv.Data.Inventory == null || inv.Data.Inventory.Count == 0) return null;
                // RemoveAllItems takes everything, and listeners are told so. An empty or missing
                // inventory returns null, not an empty list.
                List<Item> got = inv.Data.RemoveAllItems();
                if (got == null || got.Count == 0) return null;
                try { inv.NotifyItemsRemoved(got); } catch { }
                Plugin.Log.LogInfo("Move: carrying " + got.Count + " stack(s) to the new spot: " + Describe(got));
                return got;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not lift the contents out (" + e.Message + "), they will be dropped as usual");
                return null;
            }
        }

        private static List<Item> TakeFuel(WgoData data)
        {
            try
            {
                Inventory inv = data != null ? data.Inventory : null;
                if (inv == null || inv.Data == null || inv.Data.Inventory == null) return null;
                List<Item> list = inv.Data.Inventory;
                // Only items whose definition is marked as fuel are taken; everything else stays
                // and is dropped later with the rest.
                List<Item> taken = list.Where(i => i != null && i.Definition != null && i.Definition.isFuel).ToList();
                if (taken.Count == 0) return null;
                foreach (Item i in taken) list.Remove(i);
                try { inv.NotifyItemsRemoved(taken); } catch { }
                Plugin.Log.LogInfo("Move: carrying the fuel to the new spot: " + Describe(taken));
                return taken;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not lift the fuel out: " + e.Message);
                return null;
            }
        }

        private static void PutInto(WgoData placed, List<Item> items)
        {
            // Null or empty lists do nothing.
            if (items == null || items.Count == 0) return;
            try
            {
                Inventory pi = placed != null ? placed.Inventory : null;
                // The items go in only when the whole list fits and is added. Otherwise, or on
                // error, everything is dropped beside the new building.
                if (pi != null && pi.CanAddItemsToInventory(items) && pi.AddItemsToInventory(items))
                {
                    Plugin.Log.LogInfo("Move: the contents are in the new building");
                    return;
                }
                Plugin.Log.LogWarning("Move: the new building would not take the contents - dropping them beside it");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not put the contents back (" + e.Message + ") - dropping them beside it");
            }
            try { placed.MakeDrop(items); }
            catch (Exception e) { Plugin.Log.LogError("Move: dropping the carried contents failed: " + e); }
        }

        private static void Empty(Inventory inv, string what)
        {
            // Inventory.Clear is tried first; if it throws, the item list is cleared directly.
            if (inv == null || inv.Data == null) return;
            List<Item> list = inv.Data.Inventory;
            if (list == null || list.Count == 0) return;
            int was = list.Count;
            try
            {
                inv.Clear();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: Inventory.Clear failed (" + e.Message + "), emptying the " + what + " list directly");
                try { list.Clear(); } catch { }
            }
            Plugin.Log.LogInfo("Move: " + what + " of the old building emptied (" + was + " entries)");
        }

        private static void Collect(Inventory inv, string what, List<ItemCount> into)
        {
            // Adds one ItemCount per non-empty stack, reading the id by reflection. Stacks with no
            // id or a count of 0 or less are skipped.
            if (inv == null || inv.Data == null) { Plugin.Log.LogInfo("Move: " + what + " is empty"); return; }
            List<Item> list = inv.Data.Inventory;
            if (list == null) { Plugin.Log.LogInfo("Move: " + what + " holds nothing"); return; }
            int n = 0;
            foreach (Item item in list)
            {
                if (item == null || item.IsEmpty) continue;
                string id = null;
                try { id = Traverse.Create(item).Field("id").GetValue<string>(); } catch { }
                if (string.IsNullOrEmpty(id) || item.Count <= 0) continue;
                into.Add(new ItemCount(id, item.Count));
                n++;
            }
            Plugin.Log.LogInfo("Move: " + what + " -> " + n + " stack(s)");
        }

        /// <summary>
        /// Turns the craft queue into drops. A finished or completable craft gives its outputs plus
        /// leftover inputs; an unfinished one returns its inputs and custom items.
        /// </summary>
        private static void CollectCrafts(WgoData data, List<ItemCount> into)
        {
            if (data == null) return;
            try
            {
                CraftComponent cc = data.CraftComponent;
                List<CraftElementBase> queue = cc != null ? cc.CraftElementsQueue : null;
                if (queue == null) return;
                foreach (CraftElementBase ce in queue)
                {
                    if (ce == null) continue;
                    int before = into.Count;
                    bool canFinish = ce.IsFinished;
                    // A craft also counts as finishable when it is started and its ticks have
                    // reached the total. Example: 120 of 120 ticks counts, 119 of 120 does not.
                    try { canFinish = canFinish || (ce.IsStarted && ce.TotalProgressTicks > 0 && ce.ProgressTicks >= ce.TotalProgressTicks); } catch { }
                    if (canFinish)
                    {
                        AddCounts(Fld<List<ItemCount>>(ce, "preOutputItems"), into);
                        AddCounts(Fld<List<ItemCount>>(ce, "preToWgoOnFinishItems"), into);
                        AddItems(Fld<List<Item>>(ce, "customCraftOutput"), into);
                        // The recipe output is used only when none of the three stored output
                        // lists added anything.
                        if (into.Count == before) AddCounts(RecipeOutput(ce, data), into);
                        AddLeftovers(ce, data, into);
                    }
                    else
                    {
                        AddItems(Fld<List<Item>>(ce, "craftInput"), into);
                        AddItems(Fld<List<Item>>(ce, "customItems"), into);
                    }
                    Plugin.Log.LogInfo("Move:   " + ce.CraftId + " (finished=" + ce.IsFinished + ", canFinish=" + canFinish +
                        ", started=" + ce.IsStarted + ", ticks=" + ce.ProgressTicks + "/" + ce.TotalProgressTicks +
                        ") -> " + (into.Count - before) + " stack(s)");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not empty the crafts: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the part of the stored input beyond what the requirements consume. Example: a
        /// need of 3 for an id with a stored stack of 5 returns 2.
        /// </summary>
        private static void AddLeftovers(CraftElementBase ce, WgoData data, List<ItemCount> into)
        {
            List<Item> input = Fld<List<Item>>(ce, "craftInput");
            if (input == null) return;
            Dictionary<string, int> wanted = new Dictionary<string, int>();
            try
            {
                List<NeedItemData> needs = ce.Requirements;
                if (needs != null)
                    foreach (NeedItemData n in needs)
                    {
                        if (n == null || string.IsNullOrEmpty(n.id)) continue;
                        int c = 0;
                        try { c = n.GetCount(data); } catch { }
                        int t;
                        wanted[n.id] = (wanted.TryGetValue(n.id, out t) ? t : 0) + Math.Max(0, c);
                    }
            }
            catch { }
            foreach (Item it in input)
            {
                if (it == null || it.IsEmpty || it.Count <= 0) continue;
                string id = Fld<string>(it, "id");
                if (string.IsNullOrEmpty(id)) continue;
                int take = 0;
                wanted.TryGetValue(id, out take);
                int rest = it.Count - take;
                // The first stack of an id takes the whole need, so a second stack of the same id
                // is returned in full.
                if (take > 0) wanted[id] = 0;
                if (rest > 0) into.Add(new ItemCount(id, rest));
            }
        }

        /// <summary>
        /// Builds the craft definition's output for the data. Null is returned when there is no
        /// output or it cannot be worked out.
        /// </summary>
        private static List<ItemCount> RecipeOutput(CraftElementBase ce, WgoData data)
        {
            try
            {
                CraftDefBase def = ce.Def;
                OutputItems oi = def != null ? Traverse.Create(def).Field("outputItems").GetValue<OutputItems>() : null;
                if (oi == null || !oi.HasOutput()) return null;
                return oi.MakePreOutput(data, 0f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not work out the craft result: " + e.Message);
                return null;
            }
        }

        private static string Describe(Inventory inv)
        {
            try { return inv != null && inv.Data != null ? Describe(inv.Data.Inventory) : "none"; }
            catch { return "?"; }
        }

        /// <summary>
        /// Formats non-empty stacks as id + "x" + count, joined by commas. It returns "none" for
        /// null and "empty" when nothing is left.
        /// </summary>
        private static string Describe(List<Item> items)
        {
            if (items == null) return "none";
            string[] s = items.Where(i => i != null && !i.IsEmpty && i.Count > 0).Select(i => Fld<string>(i, "id") + "x" + i.Count).ToArray();
            return s.Length > 0 ? string.Join(", ", s) : "empty";
        }

        private static string Needs(CraftElementBase ce)
        {
            try
            {
                List<NeedItemData> needs = ce.Requirements;
                if (needs == null) return "none";
                return string.Join(", ", needs.Where(n => n != null).Select(n => n.id).ToArray());
            }
            catch { return "?"; }
        }

        private static T Fld<T>(object o, string name)
        {
            // Reads a private field by name, returning the type's default on any error.
            try { return Traverse.Create(o).Field(name).GetValue<T>(); } catch { return default(T); }
        }

        private static void AddItems(List<Item> items, List<ItemCount> into)
        {
            if (items == null) return;
            foreach (Item it in items)
            {
                if (it == null || it.IsEmpty || it.Count <= 0) continue;
                string id = Fld<string>(it, "id");
                if (!string.IsNullOrEmpty(id)) into.Add(new ItemCount(id, it.Count));
            }
        }

        /// <summary>
        /// Adds the same ItemCount instances rather than copies, skipping null and empty ones.
        /// </summary>
        private static void AddCounts(List<ItemCount> items, List<ItemCount> into)
        {
            if (items == null) return;
            foreach (ItemCount c in items)
                if (c != null && !c.IsEmpty) into.Add(c);
        }

        private static void DescribeHoldings(WgoData data)
        {
            // Logging only: the current craft, queue size, inventories and each queued element's
            // inputs, needs and custom outputs.
            if (data == null) return;
            try
            {
                CraftComponent cc = data.CraftComponent;
                if (cc == null) { Plugin.Log.LogInfo("Move: no craft component"); return; }
                CraftElementBase cur = cc.CurrentCraftElement;
                List<CraftElementBase> queue = cc.CraftElementsQueue;
                Plugin.Log.LogInfo("Move: craft current=" + (cur != null ? cur.CraftId : "-") + " queue=" + (queue != null ? queue.Count : 0) +
                    " | inventory: " + Describe(data.Inventory) + " | craft inventory: " + Describe(data.CraftInventory));
                if (queue == null) return;
                foreach (CraftElementBase e in queue)
                {
                    if (e == null) continue;
                    Plugin.Log.LogInfo("Move:   " + e.CraftId + " input=" + Describe(Fld<List<Item>>(e, "craftInput")) + " needs=" + Needs(e));
                    string ot = "?";
                    try
                    {
                        List<Item> outs = Traverse.Create(e).Field("customOutputItems").GetValue<List<Item>>();
                        ot = outs == null ? "none" : string.Join(", ", outs.Where(i => i != null && !i.IsEmpty).Select(i => Traverse.Create(i).Field("id").GetValue<string>() + "x" + i.Count).ToArray());
                    }
                    catch (Exception ex2) { ot = "err " + ex2.Message; }
                    Plugin.Log.LogInfo("Move:   queued " + e.CraftId + " output=" + ot);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not inspect the crafts: " + e.Message);
            }
        }

        /// <summary>
        /// Drops the workbench and extension links of a building before it goes, on both sides of each link.
        /// </summary>
        private static void Detach(WgoData data)
        {
            // Each link is removed on both sides. Lists are copied first because the calls remove
            // entries from them.
            if (data == null) return;
            try
            {
                foreach (SGuid other in new List<SGuid>(data.AttachedWorkbenchExtensions ?? new List<SGuid>()))
                {
                    Wgo o = GameScene.GetWgoViewGlobal(other);
                    if (o != null && o.Data != null) o.Data.RemoveWorkbenchParent(data.UniqueId);
                    data.RemoveWorkbenchExtension(other);
                }
                foreach (SGuid parent in new List<SGuid>(data.WorkbenchParents ?? new List<SGuid>()))
                {
                    Wgo p = GameScene.GetWgoViewGlobal(parent);
                    if (p != null && p.Data != null) p.Data.RemoveWorkbenchExtension(data.UniqueId);
                    data.RemoveWorkbenchParent(parent);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not detach workbench links: " + e.Message);
            }
        }

        public static void OnBuildModeEntered(BuildData data)
        {
            // Armed is true only when build mode was opened with the current move entry.
            Armed = IsMoveEntry(data);
        }

        private static void RunRemoveEffects(WgoData data)
        {
            // The list is taken and cleared first, so effects run at most once. A failing effect
            // is logged and the others still run.
            List<LazyExpression> effects = RemoveEffects;
            RemoveEffects = null;
            if (effects == null || data == null) return;
            foreach (LazyExpression exp in effects)
            {
                if (exp == null) continue;
                try
                {
                    exp.EvaluateBool(data);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Move: a remove effect failed: " + e.Message);
                }
            }
        }

        public static void Cancel(string why)
        {
            // Clears the move without leaving build mode. Only the cursor and extension icons are
            // reset, and the log line appears only if a move was active.
            RemoveEffects = null;
            _grave = false;
            _conveyor = false;
            ClearExtensionIcons();
            if (Active) Plugin.Log.LogInfo("Move cancelled: " + why);
            State = MoveState.Idle;
            Armed = false;
            Source = null;
            _def = null;
            ResetCursor();
        }

        /// <summary>
        /// When build mode closes with no move under way, links to buildings that are gone are dropped.
        /// </summary>
        private static bool _wasBuilding = false;

        public static void TickBuildClosed()
        {
            // Detects the frame build mode closes by comparing with the previous tick.
            bool building = false;
            try
            {
                BuildController build = Controller();
                building = build != null && build.IsBuildModeActive;
            }
            catch { }
            bool closed = _wasBuilding && !building;
            _wasBuilding = building;
            // Runs only on the closing edge and only with no move under way.
            if (!closed || State != MoveState.Idle) return;
            Armed = false;
            try
            {
                WorldData world = MainGame.Instance.GameSave.worldData;
                int strays = 0;
                foreach (GameSceneData gs in world.gameSceneDataList)
                {
                    if (gs == null || gs.wgoDataList == null) continue;
                    foreach (WgoData wd in gs.wgoDataList)
                    {
                        if (wd == null) continue;
                        // Only wgos with links are checked.
                        if ((wd.AttachedWorkbenchExtensions != null && wd.AttachedWorkbenchExtensions.Count > 0)
                            || (wd.WorkbenchParents != null && wd.WorkbenchParents.Count > 0))
                            strays += PruneDeadLinks(wd);
                    }
                }
                if (strays > 0) Plugin.Log.LogInfo("Move: dropped " + strays + " link(s) to buildings that are gone");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: link check skipped: " + e.Message);
            }
        }

        /// <summary>
        /// Drops links to buildings that no longer exist or were just removed by a move.
        /// Returns the number of links taken off this wgo.
        /// </summary>
        private static int PruneDeadLinks(WgoData data)
        {
            // Returns how many links were dropped from this wgo. Links whose guid is gone or
            // belongs to the just-removed building are removed.
            int n = 0;
            try
            {
                if (data == null) return 0;
                WorldData world = MainGame.Instance.GameSave.worldData;
                IReadOnlyList<SGuid> ext = data.AttachedWorkbenchExtensions;
                if (ext != null && ext.Count > 0)
                    foreach (SGuid g in new List<SGuid>(ext)) { if (IsGone(world, g)) { data.RemoveWorkbenchExtension(g); n++; } }
                IReadOnlyList<SGuid> par = data.WorkbenchParents;
                if (par != null && par.Count > 0)
                    foreach (SGuid g in new List<SGuid>(par)) { if (IsGone(world, g)) { data.RemoveWorkbenchParent(g); n++; } }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not check old links: " + e.Message);
            }
            return n;
        }

        private static bool IsRemoved(WgoData d)
        {
            // Matches the removed building by reference or by guid.
            try { return _removed != null && d != null && (ReferenceEquals(d, _removed) || d.UniqueId == _removed.UniqueId); }
            catch { return false; }
        }

        private static bool IsGone(WorldData world, SGuid id)
        {
            // A null guid is never treated as gone.
            if (id == null) return false;
            WgoData d = world.GetWgoData(id);
            return d == null || IsRemoved(d); // a building just removed by the move still counts as gone
        }

        /// <summary>
        /// Saved by EndOrKeep and used once by TickRearm on a later frame. _rearmFrame is the frame
        /// on which the rearm was set.
        /// </summary>
        private static bool _rearm = false;
        private static int _rearmFrame = -1;
        private static Wgo _rearmDesk = null;
        private static List<Inventory> _rearmInventories = null;

        private static void StartIconSweep(WgoData placed)
        {
            try
            {
                Wgo v = placed != null ? GameScene.GetWgoViewGlobal(placed.UniqueId) : null;
                if (v == null) return;
                // Remembers the new building's spot and opens a 1.5 second sweep window.
                _sweepAt = v.transform.position;
                _sweepUntil = Time.unscaledTime + 1.5f;
            }
            catch { }
        }

        private static void TickIconSweep()
        {
            if (_sweepUntil < 0f) return;
            // Any new move cancels the sweep.
            if (State != MoveState.Idle)
            {
                _sweepUntil = -1f;
                return;
            }
            bool building = false;
            try { BuildController b = Controller(); building = b != null && b.IsBuildModeActive; } catch { }
            // While the window is open and build mode is closed, extension icons are cleared every
            // tick.
            if (!building) ClearExtensionIcons();
            if (Time.unscaledTime < _sweepUntil) return;
            _sweepUntil = -1f;
            if (building) return;
            try
            {
                int redrawn = 0;
                // When the window closes, the widgets of every wgo within 6 units of the spot are
                // redrawn, unless build mode is open again.
                foreach (Wgo w in UnityEngine.Object.FindObjectsByType<Wgo>(FindObjectsSortMode.None))
                {
                    if (w == null || w.Data == null) continue;
                    // Only wgos within NeighbourRange (6 units) of the new spot are redrawn.
                    if ((w.transform.position - _sweepAt).sqrMagnitude > NeighbourRange * NeighbourRange) continue;
                    try { w.DrawWidgets(); redrawn++; }
                    catch { }
                }
                Plugin.Log.LogInfo("Move: redrew the icons of " + redrawn + " building(s) around the new spot");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not redraw the icons: " + e.Message);
            }
        }

        private static void ClearExtensionIcons()
        {
            try { WorkbenchAdditionWorldIconPresenter.Clear(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not clear the extension icons: " + e.Message);
            }
        }

        public static void TickRelink()
        {
            // The second relink of the placed building. _removed is cleared here, so IsGone stops
            // treating the old guid as gone.
            if (_relink != null)
            {
                WgoData data = _relink;
                _relink = null;
                Relink(data);
                ClearExtensionIcons();
                _removed = null;
            }
            // The icon sweep is advanced on every tick, whether or not there was a relink.
            TickIconSweep();
        }

        /// <summary>
        /// Once the placed building is live again, looks for its workbench or extension partners and links them.
        /// </summary>
        private static void Relink(WgoData data)
        {
            // Relinks only workbenches and extensions; other buildings return early. An extension
            // links to workbenches around it and also lets nearby workbenches search from their
            // side.
            if (data == null) return;
            Wgo view = null;
            try { view = GameScene.GetWgoViewGlobal(data.UniqueId); }
            catch (Exception e) { Plugin.Log.LogWarning("Move: could not find the moved object: " + e.Message); }
            if (view == null) return;

            bool extension = false;
            bool workbench = false;
            try { extension = GameBalance.Me.IsWorkbenchExtensionId(data.id); }
            catch (Exception e) { Plugin.Log.LogWarning("Move: extension check failed: " + e.Message); }
            try
            {
                WGODef logic = GameBalance.Me.GetWorkbenchExtensionLogicDef(data.id);
                workbench = logic != null && logic.attachedWorkbenchExtensionIds != null && logic.attachedWorkbenchExtensionIds.Count > 0;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Move: workbench check failed: " + e.Message); }
            if (!extension && !workbench) return;
            // Physics is synced so the buff collider cast sees the current positions.
            try { Physics.SyncTransforms(); } catch { }

            if (extension) Attach(view, false);
            if (workbench) Attach(view, true);

            // Workbenches standing nearby search from their side as well.
            if (extension) RelinkNeighbours(view);
        }

        private static void RelinkNeighbours(Wgo view)
        {
            try
            {
                Vector3 at = view.transform.position;
                // Every workbench within 6 units, other than the view itself, runs its own search
                // for extensions.
                foreach (Wgo w in UnityEngine.Object.FindObjectsOfType<Wgo>())
                {
                    if (w == null || ReferenceEquals(w, view) || w.Data == null) continue;
                    if ((w.transform.position - at).sqrMagnitude > NeighbourRange * NeighbourRange) continue;
                    WGODef logic = null;
                    try { logic = GameBalance.Me.GetWorkbenchExtensionLogicDef(w.Data.id); }
                    catch { }
                    if (logic == null || logic.attachedWorkbenchExtensionIds == null || logic.attachedWorkbenchExtensionIds.Count == 0) continue;
                    Attach(w, true);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not re-link the neighbours: " + e.Message);
            }
        }

        /// <param name="asWorkbench">true: this wgo is the workbench and the found ones are its extensions.</param>
        private static void Attach(Wgo view, bool asWorkbench)
        {
            // A buff collider cast finds the partners. Each found one that is not the same data
            // and not the removed building is linked on both sides, and the view's drawers are
            // subscribed to its craft status.
            string kind = asWorkbench ? "workbench" : "extension";
            try
            {
                HashSet<Wgo> found;
                if (!SpecialPhysicsCastUtils.TryGetWgosIntersectedByBuffCollider(view, asWorkbench, out found) || found == null)
                {
                    Plugin.Log.LogInfo("Move: nothing to link as " + kind + " near " + view.Data.id);
                    return;
                }
                foreach (Wgo other in found)
                {
                    if (other == null || other.Data == null || ReferenceEquals(other.Data, view.Data)) continue;
                    if (IsRemoved(other.Data)) continue;
                    if (asWorkbench)
                    {
                        // As workbench, the found wgo gets this one as parent and this one gets it
                        // as extension; the else branch reverses both roles.
                        other.Data.AddWorkbenchParent(view.Data.UniqueId);
                        view.Data.AddWorkbenchExtension(other.Data.UniqueId);
                    }
                    else
                    {
                        other.Data.AddWorkbenchExtension(view.Data.UniqueId);
                        view.Data.AddWorkbenchParent(other.Data.UniqueId);
                    }
                    Plugin.Log.LogInfo("Move: linked " + view.Data.id + " (" + kind + ") with " + other.Data.id);
                }
                // Conditional drawers under the view are subscribed to its data's craft status
                // after linking.
                ConditionalDrawer[] drawers = view.GetComponentsInChildren<ConditionalDrawer>();
                foreach (ConditionalDrawer cd in drawers)
                    if (cd != null) cd.SubscribeToParentCraftStatusChanged(view.Data);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move: could not link as " + kind + ": " + e.Message);
            }
        }
    }
}
