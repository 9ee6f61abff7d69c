/*
 * Harmony hooks that put the game's workbench, scene, save and decoration actions under a shared
 * coop workbench. When no workbench profile is active, or Work.Bypass is set, most prefixes let
 * the original run. Otherwise a prefix either lets it run only if the local player owns an id such
 * as "panel/N", "seam/N", "accessory/N", "decor", "table" or "fit", or it calls Work.Begin with a
 * request name, the ids it needs and a callback that re-invokes the game method, then skips the
 * original. Postfixes end the matching request once the game action finishes. Ids are indexes into
 * the active dress's PanelPieces, panelJoins and AccessoryItems lists, so both players must see
 * those lists in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Framework;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace DressmakerCoop.Plugin;

internal static class WorkbenchHooks
{
    /// <summary>
    /// Test input for Wheel: when RuntimeCheck is enabled and this is non-zero, it replaces the
    /// real mouse wheel delta.
    /// </summary>
    internal static float TestWheel;

    /// <summary>
    /// Null when the plugin instance is missing; every hook checks Active or Work before touching
    /// it.
    /// </summary>
    static Workbench Work => CoopPlugin.Instance == null ? null : CoopPlugin.Instance.Work;
    static bool Active => Work != null && Work.Profile.Active;

    /// <summary>
    /// Prefix and postfix names are looked up as methods of this class, so renaming a hook method
    /// means changing its string here too.
    /// </summary>
    public static void Install(Harmony harmony)
    {
        Patch(harmony, typeof(SewingController), "InitializeWith", "Sew");
        Patch(harmony, typeof(SewingController), "Finish", null, "Sewn");
        Patch(harmony, typeof(SharedPanelInteractor), "StartDrag", "Drag");
        Patch(harmony, typeof(SharedPanelInteractor), "StopDrag", null, "Dropped");
        Patch(harmony, typeof(SharedPanelInteractor), "RunDrag", "DragInput");
        Patch(harmony, typeof(PatternRotationKnob), "OnPointerDown", "Rotate");
        Patch(harmony, typeof(PatternRotationKnob), "OnPointerUp", null, "Rotated");
        Patch(harmony, typeof(PatternRotationKnob), "Update", "KnobWheel");
        Patch(harmony, typeof(CuttingRoom), "HandleSelectionAndDrag", "TableInput");
        Patch(harmony, typeof(CuttingRoom), "ReturnToInventoryAnimation", "ReturnToTray");
        harmony.Patch(AccessTools.Method(typeof(MannequinScene), "UpdateSewButtons"),
            postfix: new HarmonyMethod(typeof(WorkbenchHooks), nameof(HidePartnerSeams)));
        // The finalizer runs even when RecreateAllCutouts throws, so panels moved by the prefix
        // are always put back.
        harmony.Patch(AccessTools.Method(typeof(CuttingRoom), "RecreateAllCutouts"),
            prefix: new HarmonyMethod(typeof(WorkbenchHooks), nameof(PlaceCutPieces)),
            finalizer: new HarmonyMethod(typeof(WorkbenchHooks), nameof(ReturnCutPieces)));
        Patch(harmony, typeof(InventoryItem), "OnPointerDown", "Inventory");
        Patch(harmony, typeof(InventoryItem), "OnPointerClick", "Inventory");
        Patch(harmony, typeof(EventSystem), "Update", "UiInput");
        Patch(harmony, typeof(CuttingRoom), "CutOutFabric", "Cut");
        Patch(harmony, typeof(CuttingRoom), "OnFabricSelected", "SelectFabric");
        Patch(harmony, typeof(CuttingRoom), "DiscardFabricSlice", "Discard");
        Patch(harmony, typeof(Dress), "UnsewPanel", "Unsew");
        Patch(harmony, typeof(PatternPanel), "UndoCut", "UndoCut");
        Patch(harmony, typeof(AccessoryPlacementController), "Tick", "Decorate");
        Patch(harmony, typeof(AccessoryPlacementController), "SelectItem", "SelectAccessory");
        Patch(harmony, typeof(AccessoryPlacementController), "DeselectItem", null, "DeselectAccessory");
        Patch(harmony, typeof(AccessoryPlacementController), "PickUpSelectedSimple", "MoveAccessory");
        Patch(harmony, typeof(AccessoryPlacementController), "MoveAlongSurface", "MoveAccessory");
        // These actions add, copy, delete or reshape accessories, so each needs the whole "decor"
        // grant rather than a single accessory.
        foreach (var name in new[] { "OnInventoryAccessoryPressed", "TryCopyItem", "CopySelectedItem", "DeleteSimpleItem",
            "DeletePathItem", "ReturnSelectedItem", "PickUpPathNode", "BeginExtend", "DeletePathEndNode" })
            Patch(harmony, typeof(AccessoryPlacementController), name, "DecorationsOnly");
        Patch(harmony, typeof(PlayerProgress), "Save", "NoSharedAction");
        Patch(harmony, typeof(PlayerProgress), "AutoSave", "NoSharedAction");
        Patch(harmony, typeof(PlayerProgress), "SwitchActiveCommission", "NoSharedAction");
        Patch(harmony, typeof(PlayerProgress), "DeleteSlot", "NoSharedAction");
        Patch(harmony, typeof(PlayerProgress), "Reset", "NoSharedAction");
        Patch(harmony, typeof(PlayerProgress), "Load", "KeepProfile");
        Patch(harmony, typeof(SteamAchievements), "EvaluateAll", "NoSharedAction");
        Patch(harmony, typeof(GameManager), "SubmitCommission", "NoSharedAction");
        Patch(harmony, typeof(MannequinScene), "FinishDress", "NoSharedAction");
        Patch(harmony, typeof(GameManager), "SetScene", "Scene");
        Patch(harmony, typeof(GameManager), "ClearDress", "ClearDressUi");
        Patch(harmony, typeof(Dress), nameof(Dress.SetMannequinDisplayColor), "MannequinColor");

        foreach (var t in new[] { typeof(CuttingRoom), typeof(SewingController), typeof(MannequinScene) })
        {
            Patch(harmony, t, "Update", "Input");
        }
    }

    /// <summary>
    /// A null prefix or postfix name leaves that side unpatched; the target method is found by name
    /// through AccessTools.
    /// </summary>
    static void Patch(Harmony h, Type type, string method, string prefix, string postfix = null)
    {
        h.Patch(AccessTools.Method(type, method),
            prefix: prefix == null ? null : new HarmonyMethod(typeof(WorkbenchHooks), prefix),
            postfix: postfix == null ? null : new HarmonyMethod(typeof(WorkbenchHooks), postfix));
    }

    /// <summary>
    /// In a coop game PlayerProgress Save and AutoSave are skipped even before the workbench is
    /// active. With the workbench active and no active campaign, every hooked action is skipped.
    /// With a campaign, only the three named actions run: SwitchActiveCommission returns true,
    /// DeleteSlot returns false.
    /// </summary>
    static bool NoSharedAction(MethodBase __originalMethod)
    {
        if (CoopLaunch.InCoopGame && __originalMethod.Name is "Save" or "AutoSave" &&
            __originalMethod.DeclaringType == typeof(PlayerProgress)) return false;
        if (!Active) return true;
        var campaign = CoopPlugin.Instance.Campaign;
        if (campaign == null || !campaign.Active) return false;
        // Campaign games still switch and submit commissions.
        return __originalMethod.Name is "SwitchActiveCommission" or "SubmitCommission" or "FinishDress";
    }

    static bool Input()
    {
        // Because && binds tighter than ||, the scene Update runs when there is no workbench, or
        // when input is not frozen and the pointer is not over the overlay.
        return Work == null || !Work.InputFrozen && !CoopPlugin.Instance.PointerOverOverlay;
    }

    static bool UiInput()
    {
        // While CoopPopups.Blocking is set, the event system keeps updating even if input is
        // frozen or the pointer is over the panel.
        return Work == null || CoopPopups.Blocking || !Work.InputFrozen && !CoopPlugin.Instance.PointerOverPanel;
    }

    static void ClearDressUi()
    {
        if (Active) SharedWorkspace.PrepareDressRemoval();
    }

    /// <summary>
    /// Load is skipped and the current profile is returned in its place, so loading cannot replace
    /// the profile the shared session uses.
    /// </summary>
    static bool KeepProfile(ref PlayerProgress __result)
    {
        if (!Active) return true;
        __result = PlayerProgress.Current;
        return false;
    }

    static bool Decorate()
    {
        // Accessory placement ticks only after the local player has joined and while the workbench
        // is not frozen.
        return !Active || (Work.Joined && !Work.Frozen);
    }

    static int AccessoryIndex(AccessoryItem item)
    {
        // Returns -1 when there is no game manager or active dress, or when the item is not in the
        // dress's accessory list.
        return GameManager.HasInstance && GameManager.Instance.activeDress != null
            ? GameManager.Instance.activeDress.AccessoryItems.IndexOf(item) : -1;
    }

    static bool HoldsAccessory(AccessoryItem item)
    {
        var index = AccessoryIndex(item);
        // The "decor" grant covers every accessory; without it the item's own "accessory/N" id is
        // needed.
        return Work.Own("decor") || index >= 0 && Work.Own("accessory/" + index);
    }

    // Selection is deferred until the grant lands.
    static bool SelectAccessory(AccessoryPlacementController __instance, AccessoryItem __0)
    {
        if (!Active || Work.Bypass || __0 == null || HoldsAccessory(__0)) return true;
        // Path accessories (trims) are never requested one at a time; they need the "decor" grant.
        if (__0 is AccessoryItemPath) { Work.Error = "Choose Edit decorations to change trims"; return false; }
        var index = AccessoryIndex(__0);
        if (index < 0) return false;
        // Earlier accessory requests are ended first, so the local player asks for only one
        // accessory at a time.
        Work.EndAll("accessory/");
        // The callback calls SelectItem through reflection, which passes through this prefix
        // again; by then HoldsAccessory can succeed and the selection runs.
        Work.Begin("accessory/" + index, new[] { "accessory/" + index }, null,
            () => AccessTools.Method(typeof(AccessoryPlacementController), "SelectItem")
                .Invoke(__instance, new object[] { __0 }));
        return false;
    }

    static void DeselectAccessory()
    {
        if (Active && !Work.Bypass) Work.EndAll("accessory/");
    }

    static bool MoveAccessory(AccessoryItem __0)
    {
        // A null item is blocked while the workbench is active, unless Bypass is set.
        return !Active || Work.Bypass || __0 != null && HoldsAccessory(__0);
    }

    static bool DecorationsOnly()
    {
        if (!Active || Work.Bypass || Work.Own("decor")) return true;
        Work.Error = "Choose Edit decorations to add, copy, delete or reshape accessories";
        return false;
    }

    static bool Inventory(InventoryItem __instance)
    {
        // Fabric and pattern items need only an unfrozen workbench; accessory items also need the
        // "decor" grant.
        return !Active || !Work.Frozen && (__instance.Accessory == null || Work.Own("decor"));
    }


    // A panel is movable only under a completed grant.
    static bool DragInput(SharedPanelInteractor __instance)
    {
        if (!Active || Work.Bypass) return true;
        var panel = __instance.SelectedPanel;
        // Dragging continues only while the selected panel's "panel/N" id is owned locally.
        return !Work.Frozen && panel != null &&
            Work.Own("panel/" + GameManager.Instance.activeDress.PanelPieces.IndexOf(panel));
    }

    static bool Rotate(PatternRotationKnob __instance, PointerEventData __0)
    {
        if (!Active || Work.Bypass) return true;
        var panel = (PatternPanel)AccessTools.Property(typeof(PatternRotationKnob), "SelectedPiece").GetValue(__instance, null);
        if (panel == null) return false;
        // The callback runs once the panel is granted and re-checks that the button is still down,
        // the knob is enabled and the same panel is still selected; if not, it drops the request
        // instead of starting a stale rotation.
        Work.Begin("rotating", new[] { "panel/" + GameManager.Instance.activeDress.PanelPieces.IndexOf(panel) }, panel, () =>
        {
            if (!MouseHeld() || !__instance.isActiveAndEnabled ||
                KnobPiece(__instance) != panel) { Work.End("rotating"); return; }
            try
            {
                AccessTools.Method(typeof(PatternRotationKnob), "OnPointerDown").Invoke(__instance, new object[] { __0 });
            }
            catch (Exception) { AccessTools.Field(typeof(PatternRotationKnob), "_isDragging").SetValue(__instance, false); throw; }
        });
        return false;
    }

    static float Wheel()
    {
        return RuntimeCheck.Enabled && TestWheel != 0 ? TestWheel : InputReader.MouseWheelDelta.y;
    }


    /// <summary>
    /// A wheel turn on an owned panel runs and keeps TurningUntil 0.75 s ahead of now (at t = 10.0
    /// it becomes 10.75). A panel the partner holds blocks the turn. Otherwise a single "turning"
    /// request is made and the wheel is ignored until it is granted.
    /// </summary>
    static bool KnobWheel(PatternRotationKnob __instance)
    {
        if (!Active || Work.Bypass) return true;
        var panel = KnobPiece(__instance);
        // With no selected panel, no wheel movement or the pointer over UI, the knob's Update runs
        // as usual.
        if (panel == null || Wheel() == 0f || InputReader.PointerOverUI) return true;
        var id = "panel/" + GameManager.Instance.activeDress.PanelPieces.IndexOf(panel);
        if (Work.Own(id)) { Work.TurningUntil = Time.realtimeSinceStartup + 0.75f; return true; }
        if (Work.PartnerHolds(id)) return false;
        if (!Work.Requested("turning")) Work.Begin("turning", new[] { id }, panel, () => Work.TurningUntil = Time.realtimeSinceStartup + 0.75f);
        return false;
    }

    static PatternPanel KnobPiece(PatternRotationKnob knob)
    {
        return (PatternPanel)AccessTools.Property(typeof(PatternRotationKnob), "SelectedPiece").GetValue(knob, null);
    }

    /// <summary>
    /// Table selection and drag pause while a rotation request is pending, and on a left press over
    /// the knob, so that press goes to the knob and not the table.
    /// </summary>
    static bool TableInput()
    {
        if (!Active || Work.Bypass) return true;
        if (Work.Requested("rotating")) return false;
        var knob = Framework.SingletonBehaviour<PatternRotationKnob>.HasInstance ? Framework.SingletonBehaviour<PatternRotationKnob>.Instance : null;
        return knob == null || !knob.isActiveAndEnabled || !InputReader.LeftMouseDown ||
               !(bool)AccessTools.Field(typeof(PatternRotationKnob), "_isMouseOver").GetValue(knob);
    }

    static bool MouseHeld()
    {
        // Precedence makes this true whenever RuntimeCheck is enabled, whatever the mouse state.
        return Mouse.current != null && Mouse.current.leftButton.isPressed || RuntimeCheck.Enabled;
    }

    static void Rotated()
    {
        if (Active) Work.End("rotating");
    }

    static bool MannequinColor(Dress __instance, MannequinDisplayColor __0)
    {
        // Only the joined player's colour change on the active dress is routed through the "fit"
        // request; anything else runs directly.
        if (!Active || Work.Bypass || !Work.Joined || !GameManager.HasInstance || __instance != GameManager.Instance.activeDress) return true;
        Work.Begin("fit", new[] { "fit" }, null, () =>
        {
            __instance.SetMannequinDisplayColor(__0);
            Work.End("fit");
        });
        return false;
    }

    static bool Scene(GameManager.Scene __0)
    {
        // While the profile is navigating or Bypass is set, scene changes always pass; while input
        // is frozen they are always refused.
        if (!Active || Work.Profile.Navigating || Work.Bypass) return true;
        if (Work.InputFrozen) return false;
        if (CoopPlugin.Instance.Campaign.Active) return true;
        // Outside a campaign the commission flow scenes (Commission, SewAgain, Thanks,
        // LevelSelect) cannot be entered.
        return __0 != GameManager.Scene.Commission && __0 != GameManager.Scene.SewAgain && __0 != GameManager.Scene.Thanks && __0 != GameManager.Scene.LevelSelect;
    }

    static bool Sew(SewingController __instance, PanelJoin __0)
    {
        if (!Active || Work.Bypass) return true;
        // Sewing is handed to Work.StartSew; the "sewing" request ends in Sewn only when Finish is
        // called with true.
        Work.StartSew(__instance, __0);
        return false;
    }

    static void Sewn(bool __0)
    {
        if (Active && __0) Work.End("sewing");
    }

    // The seam whose machine the partner works is not a local choice.
    static void HidePartnerSeams(MannequinScene __instance)
    {
        if (!Active || !GameManager.HasInstance || GameManager.Instance.activeDress == null) return;
        var dress = GameManager.Instance.activeDress;
        var joinUi = (System.Collections.IDictionary)AccessTools.Field(typeof(MannequinScene), "_joinUI").GetValue(__instance);
        // Keys are copied to a list first, because DestroyJoinUI can change the dictionary while
        // the loop runs.
        foreach (PanelJoin join in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<PanelJoin>(joinUi.Keys)))
            if (Work.PartnerHolds("seam/" + dress.panelJoins.IndexOf(join)))
                AccessTools.Method(typeof(MannequinScene), "DestroyJoinUI").Invoke(__instance, new object[] { join });
    }

    // A panel drag is one object's motion, so only one player may own it.
    static bool Drag(SharedPanelInteractor __instance, PatternPanel __0)
    {
        if (!Active || Work.Bypass) return true;
        var id = "panel/" + GameManager.Instance.activeDress.PanelPieces.IndexOf(__0);
        var index = GameManager.Instance.activeDress.PanelPieces.IndexOf(__0);
        // A panel not in the active dress is never dragged; its "panel/-1" id above is not
        // requested.
        if (index < 0) return false;
        // The panel keeps its grab offset: it follows the press, not the pointer's centre.
        var piece = PieceTransform(__0);
        // The grab offset is panel minus pointer: panel at (2, 1) and pointer at (1.5, 0.5) give
        // (0.5, 0.5). With the pointer later at (3, 2) the panel is placed at (3.5, 2.5), keeping
        // its z. If either position is missing, no offset is applied.
        var grip = piece == null || MouseOnTable(__instance) is not Vector3 origin ? (Vector3?)null : piece.position - origin;
        Work.Begin("arranging", new[] { id }, __0, () =>
        {
            // If the button was released before the grant arrived, the request ends and no drag
            // starts.
            if (!MouseHeld()) { Work.End("arranging"); return; }
            if (grip is Vector3 held && MouseOnTable(__instance) is Vector3 now && piece != null)
                piece.position = new Vector3(now.x + held.x, now.y + held.y, piece.position.z);
            __instance.StartDrag(__0);
        });
        return false;
    }

    static Transform PieceTransform(PatternPanel panel)
    {
        // Null when PatternRenderer is not a live Component.
        return AccessTools.Property(typeof(PatternPanel), "PatternRenderer").GetValue(panel, null) is Component renderer && renderer != null ? renderer.transform : null;
    }

    // GetMouseWorldPosition2D is private.
    static Vector3? MouseOnTable(SharedPanelInteractor interactor)
    {
        // Any failure of the reflected call, including an exception inside it, gives null instead
        // of a position.
        try { return (Vector3)AccessTools.Method(typeof(SharedPanelInteractor), "GetMouseWorldPosition2D").Invoke(interactor, null); }
        catch (Exception) { return null; }
    }

    static void Dropped()
    {
        if (Active) Work.End("arranging");
    }

    // Cut panels are placed at their recorded cut pose while the cutouts are
    // recreated, and returned to their previous pose afterwards.
    static void PlaceCutPieces(out List<KeyValuePair<Transform, Pose>> __state)
    {
        // __state stays null when inactive, and the finalizer then restores nothing.
        __state = null;
        if (!Active || !GameManager.HasInstance || GameManager.Instance.activeDress == null) return;
        __state = new List<KeyValuePair<Transform, Pose>>();
        foreach (var panel in GameManager.Instance.activeDress.PanelPieces)
            if (panel != null && panel.state.hasBeenCut && panel.state.cutoutActive)
            {
                var tr = panel.WorldObj.transform;
                // The current pose is saved before the panel moves to its cut pose, so the
                // finalizer can restore it.
                __state.Add(new KeyValuePair<Transform, Pose>(tr, new Pose(tr.position, tr.rotation)));
                tr.SetPositionAndRotation(panel.state.cutPos, panel.state.cutRotation);
            }
    }

    static Exception ReturnCutPieces(List<KeyValuePair<Transform, Pose>> __state, Exception __exception)
    {
        if (__state != null) foreach (var item in __state)
            if (item.Key != null) item.Key.SetPositionAndRotation(item.Value.position, item.Value.rotation);
        // Returning the original exception (null if there was none) keeps any failure visible to
        // the caller.
        return __exception;
    }

    static bool ReturnToTray(CuttingRoom __instance, PatternPanel __0, ref System.Collections.IEnumerator __result)
    {
        if (!Active || Work.Bypass) return true;
        var index = GameManager.Instance.activeDress.PanelPieces.IndexOf(__0);
        if (index >= 0 && Work.Own("panel/" + index)) return true;
        // When the prefix skips the original, the caller gets an empty enumerator, so a coroutine
        // started from it ends at once.
        __result = System.Linq.Enumerable.Empty<object>().GetEnumerator();
        if (index < 0) return false;
        // After the grant, the real animation is fetched through reflection and started as a
        // coroutine on the cutting room.
        Work.Begin("returning/" + index, new[] { "panel/" + index }, __0, () =>
            __instance.StartCoroutine((System.Collections.IEnumerator)AccessTools.Method(typeof(CuttingRoom), "ReturnToInventoryAnimation").Invoke(__instance, new object[] { __0 })));
        return false;
    }

    static bool Cut(CuttingRoom __instance, PatternPanel __0)
    {
        if (!Active || Work.Bypass) return true;
        // Cutting needs both the panel and the shared table.
        Work.Begin("cutting", new[] { "panel/" + GameManager.Instance.activeDress.PanelPieces.IndexOf(__0), "table" }, __0, () =>
        {
            // Transforms may have moved while the request waited; syncing 2D physics and running
            // the panel's Update first lets the cut use current positions.
            UnityEngine.Physics2D.SyncTransforms();
            AccessTools.Method(typeof(PatternPanel), "Update").Invoke(__0, null);
            __instance.CutOutFabric(__0);
        });
        return false;
    }

    static bool Discard(CuttingRoom __instance, float __0, bool __1)
    {
        if (!Active || Work.Bypass) return true;
        var piece = (FabricPiece)AccessTools.Field(typeof(CuttingRoom), "_displayedFabricPiece").GetValue(__instance);
        if (piece == null || piece.fabric == null) return false;
        var dress = GameManager.Instance.activeDress;
        // Discarding the displayed slice needs the table and every panel of the dress, e.g.
        // "table", "panel/0", "panel/1" for two panels.
        var ids = new[] { "table" }.Concat(dress.PanelPieces.Select((p, i) => "panel/" + i)).ToArray();
        Work.Begin("discard", ids, null, () =>
        {
            // The workbench is told which piece is being discarded before the game discards it.
            Work.BeginDiscard(piece);
            __instance.DiscardFabricSlice(__0, __1);
        });
        return false;
    }

    static bool SelectFabric(CuttingRoom __instance, InventoryItem __0)
    {
        if (!Active || Work.Bypass) return true;
        // Selecting fabric takes the table and ends the "fabric" request straight after the
        // selection runs.
        Work.Begin("fabric", new[] { "table" }, null, () =>
        {
            __instance.OnFabricSelected(__0);
            Work.End("fabric");
        });
        return false;
    }

    /// <summary>
    /// Returns every seam touching the panel plus the panel itself: with joins [A–B, B–C] and B at
    /// index 1, panel B yields "seam/0", "seam/1", "panel/1".
    /// </summary>
    static string[] Related(PatternPanel panel)
    {
        var dress = GameManager.Instance.activeDress;
        return dress.panelJoins.Select((j, i) => new { Join = j, Index = i })
            .Where(j => j.Join.panel == panel || j.Join.connectedPanel == panel)
            .Select(j => "seam/" + j.Index)
            .Concat(new[] { "panel/" + dress.PanelPieces.IndexOf(panel) }).ToArray();
    }

    static bool Unsew(Dress __instance, PatternPanel __0)
    {
        if (!Active || Work.Bypass) return true;
        // Unsewing changes the panel and all its seams, so all of them are requested together.
        Work.Begin("unsewing", Related(__0), __0, () =>
        {
            __instance.UnsewPanel(__0);
            Work.End("unsewing");
        });
        return false;
    }

    static bool UndoCut(PatternPanel __instance)
    {
        if (!Active || Work.Bypass) return true;
        // Undoing a cut takes the same panel-and-seam set as unsewing and ends its request once
        // UndoCut returns.
        Work.Begin("undo-cut", Related(__instance), __instance, () =>
        {
            __instance.UndoCut();
            Work.End("undo-cut");
        });
        return false;
    }
}
