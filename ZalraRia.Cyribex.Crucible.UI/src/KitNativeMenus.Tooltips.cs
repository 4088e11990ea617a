/*
 * Drives the kit's restyling of several native menu surfaces and undoes its notice layout. Notice
 * entries are shifted by a recorded offset and later shifted back out of movedNotices, with popups
 * and column rows restored separately. The shared tooltip and the inventory tooltip each read the
 * game's current tooltip through reflection and reset when the owner, instance or template changes
 * by reference. Each checks that its panel matches the template before wrapping it in an
 * ImageLook, then paints or restores it every tick and stops touching it after any outside change
 * until the next rebinding. The split dialog and the store each keep one surface object, rebuilt
 * when their native host changes and applied with On on every tick.
 */
using System;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Jotunn.Managers;
using Jotunn.Utils;
using static ZalraRia.Cyribex.Crucible.UI.KitSkin;

namespace ZalraRia.Cyribex.Crucible.UI;
public static partial class KitNativeMenus
{
    /// <summary>
    /// Applies or reverts a notice's recorded offset. Sign 1 moves the rect, and any nonzero popup
    /// start, by Offset and records the notice in movedNotices. Sign -1 moves it back and also
    /// restores the title's saved alignment, anchored position and size. Reverting never re-adds
    /// the entry, so the restore loops can remove it while iterating.
    /// </summary>
    static void Shift(Moved moved, float sign)
    {
        Vector3 delta = moved.Offset * sign;
        if (delta != Vector3.zero) moved.Rect.position += delta;
        // A popup start still at zero is not shifted. With Offset (0,40,0), reverting with sign -1
        // subtracts 40 from both the rect position and a recorded start.
        if (moved.Popup != null && popupStart(moved.Popup) != Vector3.zero) popupStart(moved.Popup) += delta;
        if (sign > 0f) { movedNotices.Add(moved); return; }
        if (moved.Title == null) return;
        var label = moved.Title.rectTransform; moved.Title.alignment = moved.TitleAlignment;
        label.anchoredPosition = moved.TitlePosition; label.sizeDelta = moved.TitleSize;
    }
    /// <summary>
    /// Reverts only entries that carry a popup and forgets every remembered popup place; entries
    /// without a popup are left for RestoreColumn.
    /// </summary>
    static void RestorePopups()
    {
        popupPlaces.Clear();
        // Walks backwards so RemoveAt(i) never skips the next entry. An entry whose rect was
        // destroyed is dropped without being shifted.
        for (int i = movedNotices.Count - 1; i >= 0; i--)
        {
            if (movedNotices[i].Popup is null) continue;
            if (movedNotices[i].Rect != null) Shift(movedNotices[i], -1f);
            movedNotices.RemoveAt(i);
        }
    }
    /// <summary>
    /// Mirrors RestorePopups for entries without a popup. It then puts the row icon and text back
    /// at their native anchored positions and forgets the cached row references.
    /// </summary>
    static void RestoreColumn()
    {
        for (int i = movedNotices.Count - 1; i >= 0; i--)
        {
            if (!(movedNotices[i].Popup is null)) continue;
            if (movedNotices[i].Rect != null) Shift(movedNotices[i], -1f);
            movedNotices.RemoveAt(i);
        }
        if (rowText != null) rowText.anchoredPosition = rowTextNative;
        if (rowIcon != null) rowIcon.anchoredPosition = rowIconNative;
        rowIcon = null; rowText = null; rowSeen = null; rowBare = false;
    }
    /// <summary>
    /// Tears down all notice layout state.
    /// </summary>
    static void ShutdownNoticeLayout()
    {
        // Destroyed popups compare equal to null in Unity, so pruning first means ReleaseAll only
        // hands live popups to ShowHeldPopup.
        heldPopups.Prune(popup => popup == null); heldPopups.ReleaseAll(ShowHeldPopup);
        heldSince.Clear(); RestorePopups(); RestoreColumn(); RestoreUnlockFade(); livePopups.Clear();
    }
    // ---- Shared tooltip -----------------------------------------------------------
    // One registration for the native UITooltip template. Only the cached native UITooltip
    // instance and a wholly verified canonical shared template or scroll-lane panel are
    // candidates.
    internal static object SharedTooltipStatus { get { return new { Root = sharedTooltipRoot != null ? sharedTooltipRoot.name : "",
        Owner = sharedTooltipOwner != null ? sharedTooltipOwner.name : "",
        Registered = sharedTooltipRegistered, Captured = sharedTooltipLook != null, Styled = sharedTooltipStyled, Yielded = sharedTooltipYielded,
        Reason = sharedTooltipReason, Coverage = sharedTooltipRegistered ? "KitTooltip.Mark registered template reference" : "", Panel = sharedTooltipPanel != null ? sharedTooltipPanel.name : "", Enabled = On,
        RejectedStage = sharedTooltipRejectedStage, RejectedAssembly = sharedTooltipRejectedAssembly, RejectedType = sharedTooltipRejectedType, RejectedRoot = sharedTooltipRejectedRoot, RejectedPath = sharedTooltipRejectedPath, RejectedRule = sharedTooltipRejectedRule }; }
    }
    /// <summary>
    /// Per-tick driver for the shared tooltip. When the owner, instance or template changes, all
    /// state is reset, the template's registration is re-evaluated, and a three-second window opens
    /// in which an unmeasurable panel still counts as not yet visible.
    /// </summary>
    static void TickSharedTooltip()
    {
        // Without UI or without the reflected fields nothing can be bound, so any previous styling
        // is released.
        if (!CyribexHeadless.AllowsUi || tooltipCurrent == null || tooltipInstance == null) { ShutdownSharedTooltip(); return; }
        var owner = tooltipCurrent.GetValue(null) as UITooltip;
        var root = tooltipInstance.GetValue(null) as GameObject;
        var prefab = owner != null ? owner.m_tooltipPrefab : null;
        if (!ReferenceEquals(owner, sharedTooltipOwner) || !ReferenceEquals(root, sharedTooltipRoot) || !ReferenceEquals(prefab, sharedTooltipPrefab))
        { ShutdownSharedTooltip(); sharedTooltipOwner = owner; sharedTooltipRoot = root; sharedTooltipPrefab = prefab;
            sharedTooltipRegistered = KitTooltip.OwnsTemplate(prefab);
            // For example, rebinding at unscaled time 10 allows capture retries until 13 while the
            // panel has no usable size.
            sharedTooltipCaptureUntil = Time.unscaledTime + 3f; sharedTooltipReason = sharedTooltipRegistered ? "waiting-native-visible" : "unregistered-template"; }
        // A yielded binding stays untouched until one of the three references changes, which runs
        // ShutdownSharedTooltip and clears the yield.
        if (sharedTooltipYielded || root == null || owner == null || !sharedTooltipRegistered) return;
        if (sharedTooltipLook == null)
        {
            // Capture is tried only while the reason still reads waiting-native-visible, so any
            // other capture failure is final for this binding; an inactive root is simply waited
            // on.
            if (sharedTooltipReason != "waiting-native-visible" || !root.activeInHierarchy) return;
            CaptureSharedTooltip(); if (sharedTooltipLook == null) return;
        }
        // Property-by-property ownership: a property touched after admission is foreign immediately.
        if (!KitTooltip.OwnsTemplate(prefab) || SharedTooltipPanel(root, true) != sharedTooltipPanel)
        { YieldSharedTooltip("registered-panel-binding-changed"); return; }
        // The full component scan is throttled to once every 0.2 seconds of unscaled time. On
        // failure, the reason left by RejectSharedTooltipComponent becomes the yield reason.
        if (Time.unscaledTime >= sharedTooltipNextComponents)
        {
            sharedTooltipNextComponents = Time.unscaledTime + .2f;
            if (!SharedTooltipSafe(root, true, true, "instance") || !SharedTooltipSafe(prefab, true, false, "template"))
            { YieldSharedTooltip(sharedTooltipReason); return; }
        }
        // The color is compared with the value recorded after the last paint, and raycast with the
        // captured value, so a write by any other code shows up here.
        if (sharedTooltipPanel.color != sharedTooltipColor || sharedTooltipPanel.raycastTarget != sharedTooltipRaycast) { YieldSharedTooltip("foreign-panel-property"); return; }
        // Before the first successful paint, the panel must still carry its captured sprite,
        // material, type and pixels-per-unit.
        if (!sharedTooltipStyled && !SharedTooltipOriginalMatches()) { YieldSharedTooltip("foreign-panel-property"); return; }
        bool painted = sharedTooltipLook.Apply(On);
        // With On set, a false result means the kit look could not be applied, and the binding
        // yields. With On unset, false is the normal state and is recorded as the original
        // restored.
        if (On && !painted) { YieldSharedTooltip("appearance-unavailable-or-changed"); return; }
        // The color is re-read after painting so the next tick's comparison accepts the color this
        // code itself just produced.
        sharedTooltipStyled = painted; sharedTooltipColor = sharedTooltipPanel.color;
        sharedTooltipReason = painted ? "styled-shared-background-only" : "shared-original-restored";
    }
    static bool SharedTooltipOriginalMatches()
    {
        return sharedTooltipPanel != null && sharedTooltipPanel.sprite == sharedTooltipOriginal && sharedTooltipPanel.material == sharedTooltipMaterial &&
            sharedTooltipPanel.type == sharedTooltipType && Mathf.Approximately(sharedTooltipPanel.pixelsPerUnitMultiplier, sharedTooltipPpu);
    }
    /// <summary>
    /// Disposes the look and marks the binding yielded while keeping the owner, root and template
    /// references, so later identity changes are still detected.
    /// </summary>
    static void YieldSharedTooltip(string reason) { sharedTooltipLook?.Dispose(); sharedTooltipLook = null; sharedTooltipStyled = false; sharedTooltipYielded = true; sharedTooltipReason = reason; }
    /// <summary>
    /// Full reset used on rebinding and when UI is unavailable. Clearing the yield flag and the
    /// diagnostic fields lets a new binding start fresh, and the next component scan becomes due at
    /// once.
    /// </summary>
    static void ShutdownSharedTooltip() { sharedTooltipLook?.Dispose(); sharedTooltipLook = null; sharedTooltipOwner = null; sharedTooltipPrefab = null; sharedTooltipRoot = null; sharedTooltipPanel = null; sharedTooltipYielded = false; sharedTooltipStyled = false; sharedTooltipRegistered = false; sharedTooltipReason = "no-shared-instance"; sharedTooltipNextComponents = 0f;
        sharedTooltipRejectedRule = sharedTooltipRejectedPath = sharedTooltipRejectedRoot = sharedTooltipRejectedType = sharedTooltipRejectedAssembly = sharedTooltipRejectedStage = ""; sharedTooltipComponents.Clear(); }
    static void CaptureSharedTooltip()
    {
        // The preconstructed template is the canonical shape; the scene instance must be
        // wholly equivalent and belong to this template graph.
        if (!SharedTooltipSafe(sharedTooltipPrefab, true, false, "template") || !SharedTooltipSafe(sharedTooltipRoot, true, true, "instance")) return;
        // The template is resolved without the scroll lane and the instance with it, and the two
        // backing images must share a name.
        var canonical = SharedTooltipPanel(sharedTooltipPrefab, false); var shared = SharedTooltipPanel(sharedTooltipRoot, true);
        if (canonical == null || shared == null || shared.name != canonical.name) { sharedTooltipReason = "unverified-shared-panel"; return; }
        // Geometry is the proof: the panel must be non-empty and narrower than its canvas.
        var canvas = sharedTooltipRoot.GetComponentInParent<Canvas>(); var parent = canvas != null ? canvas.transform as RectTransform : null;
        // A panel with no size, or as wide as or wider than the canvas, counts as not yet laid out
        // while the window lasts. After the window it counts as unbounded, which ends capture
        // attempts for this binding.
        if (parent == null || shared.rectTransform.rect.width <= 0f || shared.rectTransform.rect.height <= 0f || shared.rectTransform.rect.width >= parent.rect.width)
        { sharedTooltipReason = Time.unscaledTime < sharedTooltipCaptureUntil ? "waiting-native-visible" : "unbounded-shared-panel"; return; }
        // An image already claimed by this class's owned set, by KitSkin or by KitNativeDialogs is
        // not taken a second time.
        if (owned.Contains(shared) || KitSkin.Owns(shared) || KitNativeDialogs.Owns(shared)) { sharedTooltipReason = "shared-image-already-owned"; return; }
        // Every visual property compared later must equal the template's, so the saved snapshots
        // describe the native look.
        if (shared.sprite != canonical.sprite || shared.material != canonical.material || shared.type != canonical.type || shared.color != canonical.color || !Mathf.Approximately(shared.pixelsPerUnitMultiplier, canonical.pixelsPerUnitMultiplier))
        { sharedTooltipReason = "shared-image-differs-from-template"; return; }
        // These snapshots are what SharedTooltipOriginalMatches and the per-tick color and raycast
        // checks compare against.
        sharedTooltipPanel = shared; sharedTooltipOriginal = shared.sprite; sharedTooltipMaterial = shared.material;
        sharedTooltipType = shared.type; sharedTooltipPpu = shared.pixelsPerUnitMultiplier; sharedTooltipColor = shared.color;
        // Zeroing the next-scan time makes the first tick after capture run the full component
        // scan.
        sharedTooltipRaycast = shared.raycastTarget; sharedTooltipLook = new ImageLook(shared, KitSurfaceRole.Card, true); sharedTooltipNextComponents = 0f; sharedTooltipReason = "verified-registered-shared-panel";
    }
    /// <summary>
    /// Resolves the tooltip's backing image by shape, returning null on any mismatch. The root must
    /// have one or two children, and the first must carry an enabled, center-filled Image with a
    /// sprite plus TMP_Text children named Topic and Text.
    /// </summary>
    static Image SharedTooltipPanel(GameObject root, bool allowScroll)
    {
        if (root == null || root.transform.childCount < 1 || root.transform.childCount > 2) return null;
        if (root.transform.childCount == 2)
        {
            // An inactive, childless "Scroll View" lane carrying a single component is the proof.
            var lane = root.transform.GetChild(1); sharedTooltipMarkerComponents.Clear(); lane.GetComponents<Component>(sharedTooltipMarkerComponents);
            // GetComponents<Component> always includes the Transform, so a count of one means the
            // lane carries nothing else.
            if (lane.name != "Scroll View" || lane.gameObject.activeSelf || lane.childCount != 0 || sharedTooltipMarkerComponents.Count != 1) return null;
        }
        var first = root.transform.GetChild(0);
        var backing = first.GetComponent<Image>(); var topic = first.Find("Topic"); var text = first.Find("Text");
        // The scroll lane payload can only be discovered after the marker has been
        // decisively admitted.
        if (text == null && allowScroll && TooltipScrollOwner(root)) text = first.Find("inscribe_tooltip_scroll/Text");
        // The template is resolved with allowScroll false, so its Text must be a direct child of
        // the panel.
        if (backing == null || !backing.enabled || !backing.fillCenter || backing.sprite == null || topic == null || topic.GetComponent<TMP_Text>() == null || text == null || text.GetComponent<TMP_Text>() == null) return null;
        return backing;
    }
    /// <summary>
    /// Builds the hierarchy path from the scene root down. For example, Text under bkg under Tip
    /// gives Tip/bkg/Text.
    /// </summary>
    static string SharedTooltipPath(Transform target) { var path = ""; for (var t = target; t != null; t = t.parent) path = t.name + (path.Length == 0 ? "" : "/" + path); return path; }
    /// <summary>
    /// Records which component broke which rule at which stage for the status snapshot. It always
    /// returns false, so callers can return its result directly.
    /// </summary>
    static bool RejectSharedTooltipComponent(GameObject root, MonoBehaviour component, string stage, string rule)
    {
        sharedTooltipRejectedStage = stage; sharedTooltipRejectedRule = rule;
        sharedTooltipRejectedRoot = SharedTooltipPath(root.transform);
        sharedTooltipRejectedPath = component != null ? SharedTooltipPath(component.transform) : sharedTooltipRejectedRoot;
        // A null component stands for a missing script, so no type or assembly can be reported.
        sharedTooltipRejectedType = component != null ? component.GetType().FullName : "<missing-script>";
        sharedTooltipRejectedAssembly = component != null ? component.GetType().Assembly.FullName : "";
        // For example, stage template gives foreign-template-component, which TickSharedTooltip
        // then uses as its yield reason.
        sharedTooltipReason = "foreign-" + stage + "-component";
        return false;
    }
    /// <summary>
    /// Checks every MonoBehaviour on root against the admitted assemblies, and also on all
    /// descendants, inactive ones included, when asked. The first failure is recorded and false
    /// returned. The list it fills is a shared buffer reused by every call.
    /// </summary>
    static bool SharedTooltipSafe(GameObject root, bool descendants, bool allowScroll, string stage)
    {
        sharedTooltipComponents.Clear(); if (descendants) root.GetComponentsInChildren<MonoBehaviour>(true, sharedTooltipComponents); else root.GetComponents<MonoBehaviour>(sharedTooltipComponents);
        foreach (var component in sharedTooltipComponents)
        {
            if (component == null) return RejectSharedTooltipComponent(root, null, stage, "missing-script");
            var assembly = component.GetType().Assembly; var name = assembly.GetName().Name;
            // Both the preconstructed template and the scene instance must consist of Unity or
            // admitted native game behaviours. The only instance exception is a tooltip scroll
            // component on the root itself.
            if (allowScroll && component.gameObject == root && IsTooltipScroll(component)) continue;
            // Admitted are the assemblies of Menu and UITooltip, any assembly whose simple name
            // begins with Unity, and gui_framework and assembly_utils; names are compared
            // ordinally.
            if (assembly != typeof(Menu).Assembly && assembly != typeof(UITooltip).Assembly && !name.StartsWith("Unity", StringComparison.Ordinal) && name != "gui_framework" && name != "assembly_utils")
                return RejectSharedTooltipComponent(root, component, stage, "assembly-not-admitted");
        }
        return true;
    }
    static void MarkSplitChanged() => splitGeneration++;
    /// <summary>
    /// Reads a named field of the split dialog by reflection; a null field info or a value of
    /// another type yields null.
    /// </summary>
    static T SplitField<T>(SplitDialog host, string name) where T : class { return splitFields[name]?.GetValue(host) as T; }
    internal static object SplitStatus => splitSurface?.Status;
    /// <summary>
    /// An image is reserved when Native places it inside the current inventory's split dialog.
    /// </summary>
    static bool ReservesSplit(Image image) { var inventory = InventoryGui.instance; var split = inventory != null ? inventory.m_splitDialog : null; return split != null && image != null && Native(image.transform, split.gameObject); }
    /// <summary>
    /// Keeps one SplitSurface per split dialog. A surface whose dialog no longer matches is
    /// disposed, and a new one is created only while the dialog is active. The current surface is
    /// applied with On on every tick, even after the dialog closes.
    /// </summary>
    static void TickSplit()
    {
        if (!CyribexHeadless.AllowsUi) { ShutdownSplit(); return; }
        var inventory = InventoryGui.instance; var split = inventory != null ? inventory.m_splitDialog : null;
        if (splitSurface != null && !splitSurface.Matches(split)) { splitSurface.Dispose(); splitSurface = null; }
        if (splitSurface == null && split != null && split.IsActive) splitSurface = new SplitSurface(split);
        splitSurface?.Apply(On);
    }
    static void ShutdownSplit() { splitSurface?.Dispose(); splitSurface = null; }
    // Exactly one child named "border (1)" directly beneath the panel is the proof;
    // all other children are ignored.
    static Image VisibleSplitBacking(RectTransform panel)
    {
        if (panel == null) return null; Image only = null; bool found = false;
        // A second child named border (1) makes the result null, as does a single one without an
        // Image. For example, children frame, border (1), border (1) yield null.
        for (int i = 0; i < panel.childCount; i++) { var child = panel.GetChild(i); if (child.name != "border (1)") continue; if (found) return null; found = true; only = child.GetComponent<Image>(); }
        return only;
    }
    static void MarkStoreChanged() => storeGeneration++;
    internal static object StoreStatus => storeSurface?.Status;
    static bool ReservesStore(Image image) { var store = StoreGui.instance; return image != null && store != null && store.m_rootPanel != null && StoreNative(image.transform, store.m_rootPanel); }
    /// <summary>
    /// Follows the same lifecycle as TickSplit, keyed to the store's root panel being active in the
    /// hierarchy.
    /// </summary>
    static void TickStore()
    {
        if (!CyribexHeadless.AllowsUi) { ShutdownStore(); return; }
        var store = StoreGui.instance; if (storeSurface != null && !storeSurface.Matches(store)) { storeSurface.Dispose(); storeSurface = null; }
        if (storeSurface == null && store != null && store.m_rootPanel != null && store.m_rootPanel.activeInHierarchy) storeSurface = new StoreSurface(store);
        // Whenever the surface's revision differs from storeRevision, the rows are reconciled
        // against that revision. The rows are read by reflection and passed as null when
        // unavailable.
        if (storeSurface == null) return; if (storeSurface.Revision != storeRevision) storeSurface.Reconcile(storeRows != null ? storeRows.GetValue(store) as System.Collections.Generic.List<GameObject> : null, storeRevision);
        storeSurface.Apply(On);
    }
    static void ShutdownStore() { storeSurface?.Dispose(); storeSurface = null; }
    // A Barter_ ancestor below the root rejects the image.
    static bool StoreNative(Transform at, GameObject root) { for (var t = at; t != null; t = t.parent) { if (t.name.StartsWith("Barter_", StringComparison.Ordinal)) return false; if (t == root.transform) return Native(at, root); } return false; }
    /// <summary>
    /// True when the transform has an enabled ContentSizeFitter that drives at least one axis.
    /// </summary>
    static bool SizedFromContent(Transform t)
    {
        var fit = t.GetComponent<ContentSizeFitter>();
        return fit != null && fit.enabled && (fit.horizontalFit != ContentSizeFitter.FitMode.Unconstrained || fit.verticalFit != ContentSizeFitter.FitMode.Unconstrained);
    }
    // Content-sized labels, wrapped credits and the EULA's scroll content keep the native font.
    public static bool KeepsReadingFont(TMP_Text label)
    {
        var startup = FejdStartup.instance;
        // Without a FejdStartup instance or a label, the result is false.
        if (startup == null || label == null) return false;
        // A label counts as content-sized when it or its direct parent has such a fitter.
        if (SizedFromContent(label.transform) || label.transform.parent != null && SizedFromContent(label.transform.parent)) return true;
        // Only word-wrapped labels under the credits list keep the font.
        if (startup.m_creditsList != null && label.enableWordWrapping && label.transform.IsChildOf(startup.m_creditsList)) return true;
        // For the EULA, the label must sit inside the window and also inside the content of its
        // nearest ScrollRect.
        if (startup.m_eulaWindow == null || startup.m_eulaWindow.m_window == null || !label.transform.IsChildOf(startup.m_eulaWindow.m_window.transform)) return false;
        var scroll = label.GetComponentInParent<ScrollRect>(); return scroll != null && scroll.content != null && label.transform.IsChildOf(scroll.content);
    }
    static void Fit(Image image, float pixelsPerUnit) => KitAppearance.Fit(image, pixelsPerUnit);
    // ---- Native inventory tooltip ------------------------------------------------
    // One bounded image on the native tooltip instance is restyled; sizing, text,
    // position, activation and destruction remain native.
    internal static object TooltipStatus { get { return new { Root = tooltipRoot != null ? tooltipRoot.name : "", Owner = tooltipOwner != null ? tooltipOwner.name : "", Binding = tooltipBinding, Reason = tooltipReason, Captured = tooltipLook != null, Styled = tooltipStyled, Yielded = tooltipYielded, Panel = tooltipPanel != null ? tooltipPanel.name : "", Enabled = On, PanelWidth = tooltipPanelWidth, PanelHeight = tooltipPanelHeight, CanvasWidth = tooltipCanvasWidth, OriginalColor = tooltipOriginalColor.ToString("R"), AssignedColor = tooltipPanel != null ? tooltipPanel.color.ToString("R") : "", CanvasAlpha = tooltipPanel != null ? tooltipPanel.canvasRenderer.GetAlpha() : 0f, Tinted = tooltipTinted }; }
    }

    /// <summary>
    /// Drives the inventory tooltip from the same reflected fields as the shared tooltip. Rebinding
    /// runs ShutdownTooltip and captures at once, and only an unbounded-panel failure is retried
    /// within the three-second window. After capture, the panel must stay the root's first child
    /// and keep the expected color, or the look is released and the binding yields.
    /// </summary>
    static void TickTooltip()
    {
        if (!CyribexHeadless.AllowsUi) { ShutdownTooltip(); return; }
        // Unlike the shared tooltip, missing reflection fields only set the reason; existing state
        // is kept.
        if (tooltipCurrent == null || tooltipInstance == null) { tooltipReason = "native-fields-unavailable"; return; }
        var owner = tooltipCurrent.GetValue(null) as UITooltip;
        var root = tooltipInstance.GetValue(null) as GameObject;
        var prefab = owner != null ? owner.m_tooltipPrefab : null;
        if (!ReferenceEquals(root, tooltipRoot) || !ReferenceEquals(owner, tooltipOwner) || !ReferenceEquals(prefab, tooltipPrefab))
        {
            ShutdownTooltip(); tooltipRoot = root; tooltipOwner = owner; tooltipPrefab = prefab;
            if (root != null && owner != null) { tooltipCaptureUntil = Time.unscaledTime + 3f; CaptureTooltip(); }
        }
        if (tooltipLook == null && tooltipReason == "unbounded-panel" && Time.unscaledTime < tooltipCaptureUntil) CaptureTooltip();
        if (tooltipLook == null || tooltipYielded) return;
        if (tooltipPanel == null || tooltipRoot == null || tooltipRoot.transform.childCount == 0 || tooltipRoot.transform.GetChild(0) != tooltipPanel.transform)
        { RestoreTooltipTint(); tooltipLook.Dispose(); tooltipLook = null; tooltipYielded = true; tooltipStyled = false; tooltipReason = "panel-binding-changed"; return; }
        // The expected color is the white tint while tinted and the captured original otherwise.
        // Any other value means another writer, so the tint flag is dropped without restoring and
        // that writer's color stays.
        if (tooltipPanel.color != (tooltipTinted ? tooltipAssignedColor : tooltipOriginalColor))
        { tooltipLook.Dispose(); tooltipLook = null; tooltipTinted = false; tooltipYielded = true; tooltipStyled = false; tooltipReason = "background-color-changed"; return; }
        tooltipStyled = tooltipLook.Apply(On);
        // The native UITooltip background is white and carries Image.color's alpha. Keep that
        // host-written alpha; a later change to the same field is foreign behavior and wins.
        if (tooltipStyled) { tooltipAssignedColor = new Color(1f, 1f, 1f, tooltipOriginalColor.a); tooltipPanel.color = tooltipAssignedColor; tooltipTinted = true; }
        else RestoreTooltipTint();
        // With On set, a failed paint is final for this binding; the else branch above has already
        // put the original color back.
        if (On && !tooltipStyled) { tooltipYielded = true; tooltipReason = "appearance-unavailable-or-changed"; return; }
        tooltipReason = On ? "styled-background-only" : "native-appearance-restored";
    }

    /// <summary>
    /// Puts the original color back only if the panel still shows the color this code assigned, so
    /// a foreign write is never overwritten. The tinted flag is cleared either way.
    /// </summary>
    static void RestoreTooltipTint()
    {
        if (tooltipPanel != null && tooltipTinted && tooltipPanel.color == tooltipAssignedColor) tooltipPanel.color = tooltipOriginalColor;
        tooltipTinted = false;
    }

    static void ShutdownTooltip()
    {
        // The tint is restored before the panel reference is cleared, because RestoreTooltipTint
        // needs that reference.
        RestoreTooltipTint(); tooltipLook?.Dispose(); tooltipLook = null;
        tooltipPanel = null; tooltipOwner = null; tooltipRoot = null; tooltipPrefab = null;
        tooltipPanelWidth = tooltipPanelHeight = tooltipCanvasWidth = tooltipCaptureUntil = 0f;
        tooltipStyled = tooltipYielded = false; tooltipReason = "no-native-instance"; tooltipBinding = "";
    }

    /// <summary>
    /// Admits only tooltips bound to the inventory. Either the player grid's element prefab uses
    /// this template and the owner belongs to that grid, or the owner is the craft button's own
    /// tooltip. Components, panel shape, geometry, ownership and template equality are then checked
    /// in order, each failure leaving its own reason.
    /// </summary>
    static void CaptureTooltip()
    {
        var inventory = InventoryGui.instance;
        if (inventory == null || tooltipPrefab == null) { tooltipReason = "no-known-native-prefab"; return; }
        var player = inventory.m_playerGrid != null ? inventory.m_playerGrid.m_elementPrefab : null;
        var itemTip = player != null ? player.GetComponent<UITooltip>() : null;
        var craftTip = inventory.m_craftButton != null ? inventory.m_craftButton.GetComponent<UITooltip>() : null;
        if (itemTip != null && itemTip.m_tooltipPrefab == tooltipPrefab && NativeTooltipGridOwner(inventory.m_playerGrid, tooltipOwner))
            tooltipBinding = "inventory.elementPrefab";
        else if (craftTip != null && craftTip.m_tooltipPrefab == tooltipPrefab && ReferenceEquals(tooltipOwner, craftTip))
            tooltipBinding = "inventory.craftButton";
        else { tooltipReason = "unknown-prefab-binding"; return; }
        if ((tooltipBinding == "inventory.elementPrefab" && !NativeTooltipGridOwner(inventory.m_playerGrid, tooltipOwner)) || (tooltipBinding != "inventory.elementPrefab" && !ReferenceEquals(tooltipOwner, craftTip)))
        { tooltipReason = "owner-outside-native-inventory"; return; }
        // Both the template and the live instance must pass TooltipComponents before any panel is
        // resolved.
        if (!TooltipComponents(tooltipPrefab, true, false) || !TooltipComponents(tooltipRoot, true, true)) { tooltipReason = "foreign-or-shared-owner"; return; }
        // Validate the prefab/instance graph, then resolve the actual bounded image.
        var canonicalPanel = TooltipPanel(tooltipPrefab, false); var panel = TooltipPanel(tooltipRoot, true);
        if (canonicalPanel == null || panel == null || panel.name != canonicalPanel.name) { tooltipReason = "unverified-panel-hierarchy"; return; }
        var canvas = tooltipRoot.GetComponentInParent<Canvas>(); var parent = canvas != null ? canvas.transform as RectTransform : null;
        // Sizes are stored before the bounds test so the status snapshot shows the measured values
        // even when capture fails.
        var r = panel.rectTransform.rect; tooltipPanelWidth = r.width; tooltipPanelHeight = r.height; tooltipCanvasWidth = parent != null ? parent.rect.width : 0f;
        // Unbounded-panel is the only failure reason that TickTooltip retries within the window.
        if (parent == null || r.width <= 0f || r.height <= 0f || r.width >= parent.rect.width)
        { tooltipReason = "unbounded-panel"; return; }
        if (owned.Contains(panel) || KitSkin.Owns(panel) || KitNativeDialogs.Owns(panel)) { tooltipReason = "image-already-owned"; return; }
        if (panel.sprite != canonicalPanel.sprite || panel.material != canonicalPanel.material || panel.type != canonicalPanel.type || panel.color != canonicalPanel.color || !Mathf.Approximately(panel.pixelsPerUnitMultiplier, canonicalPanel.pixelsPerUnitMultiplier))
        { tooltipReason = "image-differs-from-prefab"; return; }
        // Only the color is snapshotted, because it is the one panel property this code writes
        // directly.
        tooltipPanel = panel; tooltipOriginalColor = panel.color;
        tooltipLook = new ImageLook(panel, KitSurfaceRole.Card, true); tooltipReason = "verified-native-panel";
    }
}
