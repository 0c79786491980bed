/*
 * The plugin's entry point: Awake binds every config entry while saving is batched, then installs
 * Harmony hooks on the game's build pointers, remove pointer, build window and data-add methods,
 * and each hook forwards to static helpers such as Move, Upgrade, BpCopy, BpPaste, Decor and Why.
 * Update drives the per-frame Tick of those helpers and cancels an active move once build mode has
 * stayed closed for more than a second. The static Log, Instance and config entries are shared
 * with the helpers and are only valid after Awake. _quitting decides whether OnDestroy tears the
 * hooks down. The config is saved once, by the first EndCfgBatch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GK2MoveBuilding
{
    /// <summary>
    /// The soft dependency lets the plugin load with or without the named plugin installed, but
    /// orders it after that plugin when present.
    /// </summary>
    [BepInPlugin(Guid, "GK2 Move Buildings", Version)]
    [BepInDependency("ru.superman4eg.gk2.framework", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is both the plugin id and the id of the main Harmony instance, and OnDestroy
        /// unpatches Guid, Guid + ".upgrade" and Guid + ".rusty", so the ids passed to new Harmony
        /// below must stay in step with that list.
        /// </summary>
        public const string Guid = "gk2.movebuilding";
        public const string Version = "0.7.5";

        /// <summary>
        /// Assigned at the start of Awake; the static hooks and helpers log through it, so it is
        /// null before Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance.
        /// </summary>
        internal static Plugin Instance;

        // Last time the build mode was seen active while a move was going on.
        private float _buildModeSeenAt;

        /// <summary>
        /// Static so the static Harmony hooks can read them; each stays null until Awake binds it.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> MoveModifier;
        internal static ConfigEntry<bool> CarryContents;
        internal static ConfigEntry<bool> Blueprints;
        internal static ConfigEntry<bool> KeepMoving;
        internal static ConfigEntry<bool> UnlockLayouts;
        internal static ConfigEntry<bool> DestroyRusty, UpgradeInPlace, UpgradeIconShown;
        internal static ConfigEntry<string> PadUpgradeKey;
        internal static ConfigEntry<string> MoveIconId;

        // Set while the game is shutting down: the patches then stay in place.
        private static bool _quitting;

        // Saving the config is held back while the entries are bound and done once at the end.
        private bool _cfgBatch;

        /// <summary>
        /// Subscribed to Application.quitting in Awake; the flag makes OnDestroy skip its teardown
        /// during shutdown.
        /// </summary>
        private static void OnQuitting()
        {
            _quitting = true;
        }

        /// <summary>
        /// With SaveOnConfigSet off, each Bind and each value change stays in memory until
        /// EndCfgBatch writes the file once.
        /// </summary>
        private void BeginCfgBatch()
        {
            _cfgBatch = true;
            Config.SaveOnConfigSet = false;
        }

        /// <summary>
        /// Called at the end of Awake and again every frame from Update.
        /// </summary>
        private void EndCfgBatch()
        {
            // The flag makes repeat calls return at once, so only the first call after
            // BeginCfgBatch saves.
            if (!_cfgBatch) return;
            _cfgBatch = false;
            Config.SaveOnConfigSet = true;
            // Saving on set is switched back on before the save is tried, so a failed save is only
            // logged and later changes still save themselves.
            try { Config.Save(); } catch (Exception e) { Log.LogWarning("Config save: " + e.Message); }
        }

        private void Awake()
        {
            Log = Logger;
            // Removing the handler first keeps exactly one subscription if Awake runs more than
            // once; removing a handler that was never added does nothing.
            Application.quitting -= OnQuitting;
            Application.quitting += OnQuitting;
            Instance = this;
            BeginCfgBatch();
            CfgMigrate.Run(Config);   // before the first Bind: renamed options keep their saved value
            MoveIconId = Config.Bind("General", "MoveIcon", "",
                Cm.D("Sprite name for the Move button. Empty picks one automatically; the log lists the candidates.",
                    "Move button icon (sprite name)", 0, true, null, false));

            // Only MainKey of this shortcut is checked (in RemoveActionPre and RemovePre), so any
            // modifier keys added to it are ignored.
            MoveModifier = Config.Bind("1 Moving", "MoveModifier", new KeyboardShortcut(KeyCode.LeftControl),
                Cm.D("Hold this key in the game's remove mode and click a building to move it instead of demolishing it.", "Move key", 0, false, null,
                    true));
            CarryContents = Config.Bind("1 Moving", "CarryContents", true,
                Cm.D("Chests, racks and shelves keep their contents when moved, instead of dropping them on the ground. Things loaded into a station's crafts still come out on the ground.", "Carry the contents", 1));
            KeepMoving               = Config.Bind("1 Moving", "KeepMoving", true,
                Cm.D("After a building is moved, stay in move mode to pick up the next one. Esc or a right click leaves it as usual.", "Keep moving", 2));
            // Read by IsRemovablePost each time the game asks whether a building is removable, so
            // a change applies at once.
            UnlockLayouts            = Config.Bind("1 Moving", "UnlockLayouts", false,
                Cm.D("Some graveyard layouts are protected by the game and can't be removed. With this on, a protected layout can be removed or moved once it's empty. Off by default: why the game protects them is unknown, so make a save first.", "Unlock protected layouts", 3));
            UpgradeInPlace           = Config.Bind("2 Upgrades", "UpgradeInPlace", true,
                Cm.D("Place a better building of the same kind (chest II, furnace II, a bench, a church shrine...) right on the old one. The old one hides under the construction site; when the site is finished it becomes the new one, keeping what it held and its crafts, and its usual demolition refund drops. Tear the site down and the old one is back.", "Upgrade in place", 0));
            UpgradeIconShown         = Config.Bind("2 Upgrades", "UpgradeIcon", true,
                Cm.D("Show the Upgrade arrow in a station's window (next to its close button) when the station has a better tier. Off hides the arrow; the gamepad key still upgrades, and building the better tier on the old one by hand still works.", "Upgrade arrow", 1));
            Blueprints               = Config.Bind("3 Blueprints", "Blueprints", true,
                Cm.D("Show \"Copy area\" and \"Paste blueprint\" in the underground factory's build window. Off hides the two buttons; Esc or a right click always leaves copy and paste.", "Blueprint buttons", 0));
            DestroyRusty             = Config.Bind("4 Extras", "DestroyRustyTools", false,
                Cm.D("The game won't let you destroy the rusty starting tools. With this on, the inventory's Destroy works on a rusty axe, pickaxe, hammer, shovel, sword or armor once you carry a better one of the same kind.", "Destroy rusty tools", 0));
            // A local entry, not a field: the SettingChanged handler below captures it and is its
            // only user.
            var giveBack = Config.Bind("4 Extras", "GiveRustyTools", false,
                Cm.D("Turn on to get back the rusty starting tools you destroyed (to research them at the research table, say). Every rusty tool that is nowhere in the save (not in the bag, on the belt, in a chest or with a zombie) goes into your bag, one of each, if there's room. It turns itself off again.", "Give back the rusty tools (one-shot)", 1));
            // Setting Value to false inside the handler raises SettingChanged again; that nested
            // call returns at the guard.
            giveBack.SettingChanged += delegate
            {
                // one-shot: acts once the value is on, then turns itself off
                if (!giveBack.Value) return;               // the act below turns the value back off - don't loop
                // The switch-off after the try also runs when GiveBack throws, so a failure
                // doesn't leave the option on.
                try { Rusty.GiveBack(); }
                catch (Exception e) { Log.LogWarning("Rusty tools: " + e.Message); }
                giveBack.Value = false;
            };
            // The handler is already attached, so this switch-off fires it, but with the value
            // false it returns at once and nothing is given back at load.
            if (giveBack.Value) giveBack.Value = false;     // a value left on in the config file is only switched off
            var backScare = Config.Bind("4 Extras", "BringScarecrowsBack", false,
                Cm.D("Turn on to put every garden scarecrow you removed or moved back where the game had it. It turns itself off again.", "Bring the scarecrows back (one-shot)", 2));
            // Same one-shot pattern as GiveRustyTools, calling Decor.RestoreAll instead.
            backScare.SettingChanged += delegate
            {
                if (!backScare.Value) return;               // the act below turns the value back off - don't loop
                try { Decor.RestoreAll(); }
                catch (Exception e) { Log.LogWarning("Decor: " + e.Message); }
                backScare.Value = false;
            };
            if (backScare.Value) backScare.Value = false;   // a value left on in the config file is only switched off

            // Kept as a plain string so any gamepad action name can be entered; it is stored here
            // for other code to read.
            PadUpgradeKey            = Config.Bind("Gamepad", "UpgradeKey", "CharacterWindow",
                Cm.D("Gamepad action that presses the Upgrade arrow in a station's window. CharacterWindow is the game's Create / View button, which it doesn't use in these windows; None leaves upgrading to the mouse. Other action names: see Settings.txt.", "Upgrade a station", 0));

            // All main hooks share one try: an exception from any Patch call skips every later
            // patch in this block, while the separate try blocks after it still run.
            try
            {
                var harmony = new HarmonyLib.Harmony(Guid);
                MethodInfo m;
                // The prefix RemovePre decides per clicked building whether the game's demolition
                // runs or a move pick-up replaces it.
                var del = AccessTools.Method(typeof(Wgo), "DoBuildRemove");
                if (del != null) harmony.Patch(del, prefix: new HarmonyMethod(typeof(Plugin), nameof(RemovePre)));
                else Log.LogError("Wgo.DoBuildRemove not found - remove actions cannot be intercepted");

                // The building window data of a remove target gets a Move entry appended.
                var windowData = AccessTools.Constructor(typeof(UIBuildingWindowData),
                    new[] { typeof(Wgo), typeof(PlayerData), typeof(List<BuildData>), typeof(Action<BuildData, List<NeedItemData>>),
                        typeof(Func<BuildData, List<NeedItemData>, bool>), typeof(List<Inventory>) });
                // The constructor is looked up by its exact parameter list; a mismatch returns
                // null and only a warning is logged.
                if (windowData != null) harmony.Patch(windowData, postfix: new HarmonyMethod(typeof(Plugin), nameof(WindowDataPost)));
                else Log.LogWarning("Build window data constructor not found - there will be no Move button");

                m = AccessTools.Method(typeof(UIBuildingWidget), "Redraw");
                if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(Plugin), nameof(WidgetRedrawPost)));

                // WidgetDataPost asks for a parameter named buildData, so the patched constructor
                // must name its parameter the same.
                var wd = AccessTools.Constructor(typeof(UIBuildingWidgetData),
                    new[] { typeof(BuildData), typeof(MultiInventory), typeof(Action<BuildData, List<NeedItemData>>),
                        typeof(Func<BuildData, List<NeedItemData>, bool>), typeof(Action), typeof(Action), typeof(WorldZoneData) });
                if (wd != null) harmony.Patch(wd, postfix: new HarmonyMethod(typeof(Plugin), nameof(WidgetDataPost)));

                // EnableBuildModePre receives selectedBuildData by name from the original's
                // parameter.
                m = AccessTools.Method(typeof(BuildManager), "EnableBuildMode");
                if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), nameof(EnableBuildModePre)));

                m = AccessTools.Method(typeof(RemovePointer), "TryDoBuildAction");
                if (m != null)
                {
                    // Prefix, postfix and finalizer share the __state slot: the prefix stores the
                    // selected definition it cleared, and the finalizer restores it even when the
                    // original throws.
                    harmony.Patch(m, prefix:  new HarmonyMethod(typeof(Plugin), nameof(RemoveActionPre)),
                                     postfix: new HarmonyMethod(typeof(Plugin), nameof(RemoveActionPost)),
                                     finalizer: new HarmonyMethod(typeof(Plugin), nameof(RemoveActionFin)));
                }
                else Log.LogWarning("RemovePointer.TryDoBuildAction not found - picking up a graveyard area frees its area before the move is done");

                // A carried scarecrow is put down by the remove click.
                if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), nameof(DecorActionPre)){ priority = Priority.First });

                // The copy-area click of the blueprint tool.
                if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), nameof(CopyActionPre)){ priority = Priority.First });

                m = AccessTools.Method(typeof(Wgo), "IsBuildRemovable");
                if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(Plugin), nameof(IsRemovablePost)));

                m = AccessTools.Method(typeof(RemovePointer), "UpdateSelectionRect");
                if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), nameof(SelectionRectPre)));

                m = AccessTools.Method(typeof(RemovePointer), "UpdateHoverFromOverlapCenter");
                if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), nameof(HoverPre)));

                m = AccessTools.Method(typeof(RemovePointer), "OnPointerDisable");
                if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(Plugin), nameof(RemovePointerOff)));
                else Log.LogWarning("RemovePointer.UpdateHoverFromOverlapCenter not found - no hint when something can't be removed");

                m = AccessTools.Method(typeof(WgoBuildPointer), "SetTarget");
                // Priority.Last makes SetTargetPost run after other postfixes on SetTarget, so its
                // helpers see the pointer as those left it.
                if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(Plugin), nameof(SetTargetPost)){ priority = Priority.Last });

                m = AccessTools.Method(typeof(WgoBuildPointer), "TryDoBuildAction");
                // The blocking prefix runs first so no other prefix acts on a click it refuses;
                // the postfix runs even when the original was skipped, and then sees false.
                if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), nameof(BuildActionBlock)){ priority = Priority.First },
                                            postfix: new HarmonyMethod(typeof(Plugin), nameof(BuildActionPost)));

                // Camera / mouse pointer across a keep-moving re-pointing
                m = AccessTools.Method(typeof(CameraController), "SetTargetInstant");
                // CameraSnapPre can skip the instant snap, and PointerAtPosPre can move the
                // pointer position, while Move.HoldCamera is set.
                if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), nameof(CameraSnapPre)));
                m = AccessTools.Method(typeof(BuildController), "UpdatePointerAtPos");
                if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), nameof(PointerAtPosPre)));

                m = AccessTools.Method(typeof(BuildPointer), "Enable");
                // PointerEnablePre may overwrite Enable's third argument with the kept pointer
                // position.
                if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(Plugin), nameof(PointerEnablePre)));

                var conveyorAction = AccessTools.Method(typeof(ConveyorBuildPointer), "TryDoBuildAction");
                if (conveyorAction != null)
                    harmony.Patch(conveyorAction, prefix: new HarmonyMethod(typeof(Plugin), nameof(ConveyorBuildPre)),
                                                postfix: new HarmonyMethod(typeof(Plugin), nameof(ConveyorBuildPost)));
                else Log.LogWarning("ConveyorBuildPointer.TryDoBuildAction not found - workshop pieces cannot be moved");

                // The overlap test sees every collider, including the moved building's own.
                m = AccessTools.Method(typeof(BuildSelectionCell), "OverlapBoxNonAlloc");
                // OverlapPost shrinks the collider count the game gets back, first through Move
                // then through Upgrade.
                if (m != null) harmony.Patch(m,
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(OverlapPost)));
                else Log.LogWarning("BuildSelectionCell.OverlapBoxNonAlloc not found - a moved building will block its own old spot");
                // Every overload named AddWgoData in GameScene and WorldData whose first parameter
                // is a WgoData gets the same postfix, which reads that first argument from __args;
                // overloads with other first parameters are skipped.
                int added = 0;
                foreach (var holder in new[] { typeof(GameScene), typeof(WorldData) })
                {
                    foreach (var mm in AccessTools.GetDeclaredMethods(holder))
                    {
                        if (mm.Name != "AddWgoData") continue;
                        var args = mm.GetParameters();
                        if (args.Length == 0 || args[0].ParameterType != typeof(WgoData)) continue;
                        harmony.Patch(mm, postfix: new HarmonyMethod(typeof(Plugin), nameof(AddWgoPost)));
                        ++added;
                    }
                }
                // Counting the patched overloads means a warning is logged only when none at all
                // matched.
                if (added == 0) Log.LogWarning("AddWgoData not found - two-step buildings and extensions will not be fixed up");

                // The game's hint refreshes can throw a NullReferenceException right after a move finished;
                // that one is swallowed.
                var fullCoverHints = AccessTools.Method(typeof(BuildController), "UpdateFullCoverSoftBuildAreaHints");
                // The same HintsFinalizer is put on up to four hint methods; each is skipped
                // quietly when not found.
                if (fullCoverHints != null) harmony.Patch(fullCoverHints, finalizer: new HarmonyMethod(typeof(Plugin), nameof(HintsFinalizer)));
                foreach (var methodName in new[] { "UpdateAvailability", "UpdateModulesLimitsWidget" })
                {
                    m = AccessTools.Method(typeof(BuildPointer), methodName);
                    if (m != null) harmony.Patch(m, finalizer: new HarmonyMethod(typeof(Plugin), nameof(HintsFinalizer)));
                }
                var updateDockPoints = AccessTools.Method(typeof(BuildController), "UpdateDockPointsHints");
                if (updateDockPoints != null) harmony.Patch(updateDockPoints, finalizer: new HarmonyMethod(typeof(Plugin), nameof(HintsFinalizer)));
            }
            catch (Exception e) { Log.LogError("Patch failed: " + e); }

            // The upgrade patches are a separate Harmony instance so a failure in them
            // never takes the move hooks down with it.
            try { Upgrade.Patch(new HarmonyLib.Harmony("gk2.movebuilding.upgrade")); }
            catch (Exception e) { Log.LogWarning("Upgrade patch failed: " + e.Message); }

            // Any exception here is swallowed without logging.
            try { UpgradeIcon.HookScenes(); }
            catch { }

            try { Rusty.Patch(new HarmonyLib.Harmony("gk2.movebuilding.rusty")); }
            catch (Exception e) { Log.LogWarning("Rusty tools patch failed: " + e.Message); }

            // Bound while the batch is still open, so its default is written by the single save at
            // the end of Awake.
            var langEntry = Config.Bind("Language", "Language", "",
                Cm.D("Language of this mod's texts: a code such as en, ru, pt-br, zh_cn, or your own with a file in the mod's Localization folder. Empty follows the game.", "Language", 0));
            // Override is set from the saved value at start and again on every change.
            ExtLoc.Override = langEntry.Value;
            langEntry.SettingChanged += delegate { ExtLoc.Override = langEntry.Value; };
            Diag.Bind(Config);
            // The grave diagnostics are joined only when Diagnostics is on at start.
            try { if (Diag.On) GraveDiag.Patch(new HarmonyLib.Harmony(Guid)); }
            catch (Exception e) { Log.LogWarning("GraveDiag patch failed: " + e.Message); }

            Diag.Own(new[] { MoveRecord.Key, SaSettings.Key }, null, null);
            Framework.TryRegister(this);
            SaLink.Join(this, null);
            // Ending the batch after the calls above means any entries they bind go into the same
            // single save.
            EndCfgBatch();
            MoveRecord.Register();

            // Names only the main key, matching the check in RemovePre.
            Log.LogInfo("GK2 Move Buildings " + Version + " loaded (hold " + MoveModifier.Value.MainKey + " in remove mode to move a building)");
        }

        private void Start()
        {
            Diag.Start();
        }

        /// <summary>
        /// Runs every frame: config batch, diagnostics, then each helper's Tick, then the move's
        /// build-mode watchdog.
        /// </summary>
        private void Update()
        {
            // Awake already saved and cleared the batch, so this returns at once unless a batch is
            // still open.
            EndCfgBatch();
            Diag.Tick();
            try
            {
                // Every helper is ticked each frame, also when no move is active, so each Tick
                // must handle its idle state itself.
                Move.TickRelink();
                Move.TickAbort();
                Move.TickRearm();
                Move.TickKeepRotation();
                Move.TickRescue();
                Upgrade.Tick();
                UpgradeIcon.Tick();
                UpgradeFlow.Tick();
                Decor.Tick();
                Porters.Tick();
                BpCopy.Tick();
                BpPaste.Tick();

                // A pending move starts placing and stamps the time, so the one-second grace below
                // starts from this frame.
                if (Move.State == MoveState.Pending)
                {
                    _buildModeSeenAt = Time.unscaledTime;
                    Move.StartPlacing();
                    return;
                }
                Move.TickBuildClosed();
                if (!Move.Active) return;
                // Example: build mode last seen at 10.0 s; at 10.8 s the gap is 0.8 and the move
                // goes on, at 11.05 s it is 1.05 and the move is cancelled. Unscaled time keeps
                // the timer running when timeScale is 0.
                if (InBuildMode()) _buildModeSeenAt = Time.unscaledTime;
                if (Time.unscaledTime - _buildModeSeenAt > 1f)
                    Move.Cancel("build mode has been closed for a second");
            }
            catch { /* best-effort - the move mode must not break the Update runner */ }
        }

        /// <summary>
        /// Unity draws later OnGUI calls over earlier ones, so the call order sets the stacking.
        /// </summary>
        private void OnGUI()
        {
            BpCopy.Draw();
            HintPanel.Draw();
            BpLibrary.Draw();        // drawn last, on top
        }

        /// <summary>
        /// Returns false when there is no controller or reading it throws, which the watchdog in
        /// Update counts as build mode closed.
        /// </summary>
        private static bool InBuildMode()
        {
            try
            {
                var bc = Move.Controller();
                return bc != null && bc.IsBuildModeActive;
            }
            catch { return false; }
        }

        /// <summary>
        /// Harmony passes the constructed window data as __instance.
        /// </summary>
        private static void WindowDataPost(object __instance) { Ui.AddMoveEntry(__instance); }

        private static void WidgetDataPost(object __instance, BuildData buildData) { Ui.RenameMoveWidget(__instance, buildData); }

        private static void WidgetRedrawPost(object __instance) { Ui.ApplyIcon(__instance); }

        /// <summary>
        /// Runs before the game's EnableBuildMode, so Move, BpCopy and BpPaste see the selected
        /// data before build mode takes it, in that order.
        /// </summary>
        private static void EnableBuildModePre(BuildData selectedBuildData)
        {
            Move.OnBuildModeEntered(selectedBuildData);
            BpCopy.OnBuildModeEntered(selectedBuildData);
            BpPaste.OnBuildModeEntered(selectedBuildData);
        }

        /// <summary>
        /// BpPaste and Upgrade see every SetTarget; a true from RefuseSpecialPointer stops MakeFree
        /// and the storage release.
        /// </summary>
        private static void SetTargetPost(WgoBuildPointer __instance)
        {
            BpPaste.OnSetTarget(__instance);
            Upgrade.OnSetTarget(__instance);
            if (Move.RefuseSpecialPointer(__instance)) return;
            Move.MakeFree(__instance);
            if (Move.State == MoveState.Placing) LinkedStorageCompat.Release(__instance);
        }

        /// <summary>
        /// The filters are chained through the same ref count, so Upgrade.Filter works on what
        /// Move.FilterOwnColliders left; only the first __result entries are meant to be read.
        /// </summary>
        private static void OverlapPost(Collider[] overlapColliders, ref int __result)
        { Move.FilterOwnColliders(overlapColliders, ref __result); Upgrade.Filter(overlapColliders, ref __result); }

        // Every AddWgoData overload of the data layer funnels through one fix-up.
        private static void AddWgoPost(object[] __args)
        {
            // The as-cast yields null for a null argument, and each helper is called with that
            // null as well.
            var wgo = __args != null && __args.Length > 0 ? __args[0] as WgoData : null;
            Move.OnWgoAdded(wgo);
            Upgrade.OnAdded(wgo);
            BpPaste.OnWgoAdded(wgo);
        }

        /// <summary>
        /// Returning null from a finalizer swallows the exception; only a NullReferenceException
        /// while Move.JustFinished is set is dropped, and every other exception is rethrown
        /// unchanged.
        /// </summary>
        private static Exception HintsFinalizer(Exception __exception)
        {
            if (__exception is NullReferenceException && Move.JustFinished) return null;
            return __exception;
        }

        /// <summary>
        /// Stays skipped if an earlier prefix already skipped the call. While the camera is held, a
        /// snap to the transform it already targets is skipped; any exception lets the original
        /// run.
        /// </summary>
        private static bool CameraSnapPre(CameraController __instance, Transform __0, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            try { return !(Move.HoldCamera && __0 != null && __instance.Target == __0); }
            catch { return true; }
        }

        // UpdatePointerAtPos puts the build pointer onto the screen centre; after a keep-moving
        // restoration the kept cursor position is used instead.
        private static void PointerAtPosPre(ref Vector3 __0)
        {
            if (!Move.HoldCamera || Move.KeepCursorAt == null) return;
            // Example: on a 1920x1080 screen the centre is (960, 540); (960.4, 539.8) is within
            // one pixel on both axes and is replaced, while (700, 400) is left as passed.
            if (Mathf.Abs(__0.x - Screen.width / 2f) > 1f || Mathf.Abs(__0.y - Screen.height / 2f) > 1f) return;
            __0 = Move.KeepCursorAt.Value;
        }

        private static void PointerEnablePre(ref Vector3 __2)
        {
            // __2 is Enable's third argument; it is replaced whenever a kept pointer position
            // exists.
            if (Move.KeepPointerAt != null) __2 = Move.KeepPointerAt.Value;
        }

        /// <summary>
        /// Returning false skips the game's placement and the forced false result keeps
        /// BuildActionPost from finishing a move; BpPaste gets the click first, then a pending
        /// re-arm refuses it.
        /// </summary>
        private static bool BuildActionBlock(WgoBuildPointer __instance, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return true;
            if (BpPaste.Intercept(__instance)) { __result = false; return false; }
            if (!Move.RearmPending) return true;
            __result = false;
            return false;
        }
        /// <summary>
        /// Only a placement the game reports as done finishes the move.
        /// </summary>
        private static void BuildActionPost(bool __result) { if (__result) Move.Finish(); }

        /// <summary>
        /// __state is set before any early return because out parameters must be assigned; it is
        /// true only when ConveyorBeforePlace took this placement, and it stays false if that call
        /// throws.
        /// </summary>
        private static bool ConveyorBuildPre(ConveyorBuildPointer __instance, out bool __state, ref bool __result, bool __runOriginal)
        {
            __state = false;
            if (!__runOriginal) return true;
            if (BpPaste.Intercept(__instance)) { __result = false; return false; }
            if (Move.RearmPending) { __result = false; return false; }
            try { __state = Move.ConveyorBeforePlace(__instance); } catch (Exception e) { Log.LogError("Move: " + e); }
            return true;
        }
        /// <summary>
        /// Without a placement taken in the prefix there is nothing to finish.
        /// </summary>
        private static void ConveyorBuildPost(bool __result, bool __state)
        {
            if (!__state) return;
            try { Move.ConveyorAfterPlace(__result); } catch (Exception e) { Log.LogError("Move: " + e); }
        }

        // The remove pointer's selected definition is put aside for a move click, so the removal
        // effects do not play; the finalizer puts it back.
        private static void RemoveActionPre(RemovePointer __instance, out BuildingDef __state)
        {
            // A null __state tells RemoveActionFin that nothing was cleared, so it leaves the
            // pointer alone.
            __state = null;
            if (BuildToolsLink.Busy || BuildToolsLink.PlanOn) return;
            // A placing move is cancelled before the remove click is handled, so one click can't
            // act on both.
            if (Move.State == MoveState.Placing) Move.Cancel("the placing was left for the remove pointer");
            try
            {
                // Neither armed nor key held: an ordinary removal, and its effects play.
                if (!Move.Armed && !Input.GetKey(MoveModifier.Value.MainKey)) return;
                // Traverse reads the private instance field by name; it is cleared before the
                // original runs and put back by the finalizer.
                var cur = HarmonyLib.Traverse.Create(__instance).Field("currentSelectedBuildingDef");
                __state = cur.GetValue<BuildingDef>();
                if (__state != null) cur.SetValue(null);
            }
            catch (Exception e)
            {
                // On failure __state is reset so the finalizer doesn't write back a half-read
                // value.
                __state = null;
                Log.LogWarning("Move: could not hold back the remove effects: " + e.Message);
            }
        }

        /// <summary>
        /// Skipped when another prefix cancelled the click or the other tool link is busy, matching
        /// the checks in RemoveActionPre.
        /// </summary>
        private static void RemoveActionPost(bool __result, bool __runOriginal)
        {
            if (!__runOriginal || BuildToolsLink.Busy || BuildToolsLink.PlanOn) return;
            Why.AfterClick(__result);
        }

        /// <summary>
        /// When BpCopy is armed the click belongs to the copy tool: the game's remove action is
        /// skipped and reports false.
        /// </summary>
        private static bool CopyActionPre(ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal || !BpCopy.Armed || BuildToolsLink.Busy || BuildToolsLink.PlanOn) return true;
            try { BpCopy.OnClick(); } catch (Exception e) { Log.LogWarning("Blueprint: " + e); }
            __result = false;
            return false;
        }

        private static bool DecorActionPre(ref bool __result, bool __runOriginal)
        {
            // A carried decoration consumes the click even when Why has no centre, in which case
            // nothing is placed.
            if (!__runOriginal || !Decor.Carrying || BuildToolsLink.Busy || BuildToolsLink.PlanOn) return true;
            try { if (Why.HaveCenter) Decor.Click(Why.Center, false); }
            catch (Exception e) { Log.LogWarning("Decor: " + e.Message); }
            __result = false;
            return false;
        }

        // Destroyed objects left in the remove pointer's selection bookkeeping are cleared out.
        private static void SelectionRectPre()
        {
            try
            {
                // Traverse on the type reads static fields of RemovePointer.
                var t = HarmonyLib.Traverse.Create(typeof(RemovePointer));
                var current = t.Field("currentRemovingSelection").GetValue() as UnityEngine.Object;
                if (current != null && current == null) t.Field("currentRemovingSelection").SetValue(null);
                // Read through the non-generic IDictionary since only its keys are needed; a
                // missing or empty dictionary ends the pass.
                var dict = t.Field("markedForRemovingObjectRects").GetValue() as System.Collections.IDictionary;
                if (dict == null || dict.Count == 0) return;
                List<object> dead = null;
                foreach (var key in dict.Keys)
                {
                    var o = key as UnityEngine.Object;
                    if (o != null && o == null) (dead ?? (dead = new List<object>())).Add(key);
                }
                // Keys are collected first and removed after the loop, because removing entries
                // while enumerating Keys would throw.
                if (dead != null) for (int i = 0; i < dead.Count; ++i) dict.Remove(dead[i]);
            }
            catch (Exception e) { Log.LogWarning("Remove: could not clear a removed selection: " + e.Message); }
        }

        /// <summary>
        /// Only turns a false into a true, and only with UnlockLayouts on; a building the game
        /// already allows stays removable.
        /// </summary>
        private static void IsRemovablePost(Wgo __instance, ref bool __result)
        {
            if (!__result && UnlockLayouts.Value) __result = Why.RemovableIfUnlocked(__instance);
        }

        private static void HoverPre(Vector3 overlapCenter) { Why.Hover(overlapCenter); }

        private static void RemovePointerOff() { Decor.PointerOff(); }

        /// <summary>
        /// Runs even when the original threw; it puts the cleared definition back and hands the
        /// exception on unchanged.
        /// </summary>
        private static Exception RemoveActionFin(RemovePointer __instance, BuildingDef __state, Exception __exception)
        {
            if (__state == null) return __exception;
            try
            {
                HarmonyLib.Traverse.Create(__instance).Field("currentSelectedBuildingDef").SetValue(__state);
                // While a move has a source, the removal expression is kept on Move so it can be
                // played later.
                if (Move.State != MoveState.Idle && Move.Source != null) Move.RemoveEffects = __state.expressionAfterBuilding;
            }
            catch (Exception e) { Log.LogWarning("Move: could not restore the remove pointer: " + e.Message); }
            return __exception;
        }

        /// <summary>
        /// Teardown order matters: moves, library and paste are cancelled and hidden buildings
        /// shown before the hooks that hide them are removed.
        /// </summary>
        private void OnDestroy()
        {
            if (_quitting) return;          // at quit everything stays in place
            try { Move.Cancel("the mod is unloading"); } catch { }
            try { BpLibrary.Close(); } catch { }
            try { BpPaste.Cancel("the mod is unloading", true); } catch { }
            try { Upgrade.ShowAll(); } catch { }      // put hidden buildings back: the hides are gone with the hooks
            try { UpgradeIcon.Destroy(); } catch { }
            // UnpatchAll with an id removes only the patches owned by that id, so other plugins'
            // patches on the same methods stay.
            foreach (var id in new[] { Guid, Guid + ".upgrade", Guid + ".rusty" })
                try { new HarmonyLib.Harmony(id).UnpatchAll(id); }
                catch (Exception e) { Log.LogWarning("Unpatch " + id + ": " + e.Message); }
            try { MoveRecord.Unregister(); } catch { }
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Returning false skips the game's demolition; __result false tells the caller nothing was
        /// removed.
        /// </summary>
        private static bool RemovePre(Wgo __instance, ref bool __result, bool __runOriginal)
        {
            // Returning false keeps a skip set by an earlier prefix.
            if (!__runOriginal) return false;              // another prefix cancelled this action
            if (Why.Bypass) return true;                   // our own instant demolition
            if (BuildToolsLink.Busy) return true;
            // Armed or key held: the click is always consumed, picked up or refused, so a failed
            // pick-up never falls through to demolition.
            if (Move.Armed || Input.GetKey(MoveModifier.Value.MainKey))
            {
                if (Move.TryPickUp(__instance)) { __result = false; return false; }
                // a refused pick-up removes nothing; the cause goes to the log and the player is told
                Log.LogWarning("Move: " + __instance.Id + " cannot be moved - the click is ignored, nothing is removed");
                Ui.SayCannotMove();
                __result = false;
                return false;
            }
            return true;
        }
    }
}
