/*
 * Decides which native inventory-window visuals this kit may restyle and drives the surfaces that
 * restyle them. Tooltip checks confirm that a tooltip belongs to a grid's own element, has the
 * expected panel layout, and carries only components from the game, Unity or the listed framework
 * assemblies. TickTrophies and TickVariant run once per tick. Each disposes its surface when the
 * game root changes or disappears, builds a new one once the root is active and native, then
 * applies On. Harmony postfixes bump the revision counters that surfaces compare against,
 * LateTickNotices reshapes unlock-message fading, and AchievementBacking holds one restyled image.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

public static partial class KitNativeMenus
{
    /// <summary>
    /// True only when the tooltip's InventoryElement is in the grid's private element list, is
    /// parented directly to the grid root, and both of its tooltip references point at current. Any
    /// null input, or a missing reflected field, gives false.
    /// </summary>
    static bool NativeTooltipGridOwner(InventoryGrid grid, UITooltip current)
    {
        if (grid == null || current == null || grid.m_gridRoot == null ||
            tooltipGridElements == null) return false;
        var own = current.GetComponent<InventoryElement>();
        // A null value or any type other than List<InventoryElement> fails the pattern, so a
        // changed game field rejects every tooltip instead of throwing.
        if (!(tooltipGridElements.GetValue(grid) is List<InventoryElement> elements))
            return false;
        return own != null && elements.Contains(own) &&
               own.transform.parent == grid.m_gridRoot &&
               own.m_tooltip == current && own.GetComponent<UITooltip>() == current;
    }
    /// <summary>
    /// Root must have exactly one child, the panel. The panel's Image is returned only when it is
    /// enabled, fills its centre and has a sprite, and both Topic and Text children carry TMP_Text.
    /// Otherwise the result is null.
    /// </summary>
    static Image TooltipPanel(GameObject root, bool allowScroll)
    {
        if (root.transform.childCount != 1) return null;
        var panel = root.transform.GetChild(0);
        var background = panel.GetComponent<Image>();
        var topic = panel.Find("Topic");
        var text = panel.Find("Text");
        // A nested scroll layout is accepted only when the caller allows it and root itself
        // carries the Inscribe scroll component. Without both, a missing direct Text child rejects
        // the panel.
        if (text == null && allowScroll && TooltipScrollOwner(root))
            text = panel.Find("inscribe_tooltip_scroll/Text");
        return background != null && background.enabled && background.fillCenter &&
               background.sprite != null && topic != null && topic.GetComponent<TMP_Text>() != null &&
               text != null && text.GetComponent<TMP_Text>() != null ? background : null;
    }
    /// <summary>
    /// Checks only components on root itself, not on children. A null entry is skipped, not treated
    /// as a rejection.
    /// </summary>
    static bool TooltipScrollOwner(GameObject root)
    {
        foreach (var component in root.GetComponents<MonoBehaviour>())
            if (component != null && IsTooltipScroll(component)) return true;
        return false;
    }
    /// <summary>
    /// Both the assembly name and the full type name must match, so a same-named type from another
    /// assembly does not count.
    /// </summary>
    static bool IsTooltipScroll(MonoBehaviour component)
    {
        return component.GetType().Assembly.GetName().Name == "Inscribe" &&
               component.GetType().FullName ==
                 "ZalraRia.Inscribe.Adopted.Display.Tooltips.TooltipScroll";
    }
    /// <summary>
    /// Rejects root if any inspected MonoBehaviour is null or comes from an assembly outside the
    /// allowed set. When descendants is true, inactive children are inspected as well. It also
    /// rejects root if root or any ancestor has a reserved name prefix.
    /// </summary>
    static bool TooltipComponents(GameObject root, bool descendants, bool allowScroll)
    {
        foreach (var component in descendants
            ? root.GetComponentsInChildren<MonoBehaviour>(true)
            : root.GetComponents<MonoBehaviour>()) {
            // A single null component entry rejects the whole root, unlike TooltipScrollOwner,
            // which skips nulls.
            if (component == null) return false;
            var assembly = component.GetType().Assembly;
            var name = assembly.GetName().Name;
            // The scroll component is exempt only on root itself and only when allowScroll is set.
            // The same type on a child still fails the assembly test below.
            if (allowScroll && component.gameObject == root && IsTooltipScroll(component)) continue;
            // The allowed set is the two game assemblies and any assembly whose name starts with
            // Unity, which covers names such as UnityEngine.UI. The only other exceptions are
            // gui_framework and assembly_utils.
            if (assembly != typeof(Menu).Assembly &&
                assembly != typeof(UITooltip).Assembly &&
                !name.StartsWith("Unity", StringComparison.Ordinal) &&
                name != "gui_framework" && name != "assembly_utils") return false;
        }
        // The walk includes root and continues up to the scene top. One matching prefix anywhere
        // in the chain rejects the root.
        for (var transform = root.transform; transform != null; transform = transform.parent)
            if (transform.name.StartsWith("Crucible_", StringComparison.Ordinal) ||
                transform.name.StartsWith("Cyribex_", StringComparison.Ordinal) ||
                transform.name.StartsWith("PlateColumn_", StringComparison.Ordinal)) return false;
        return true;
    }
    static void TickTrophies()
    {
        // When UI is not allowed, gui and root become null, so the next line disposes any existing
        // surface.
        var gui = CyribexHeadless.AllowsUi ? InventoryGui.instance : null;
        var root = gui != null ? gui.m_trophiesPanel : null;
        // A surface is tied to one panel object. If the game replaces or loses the panel, the old
        // surface is disposed before a new one is considered.
        if (trophies != null && (root == null || trophies.Root != root)) { trophies.Dispose(); trophies = null; }
        // The backing image must be visibly drawn: enabled, active, sprited, with its centre
        // filled and non-zero colour and renderer alpha. It must also be unclaimed by the owned
        // set, KitSkin and KitNativeDialogs. GamePanelTheme.TryRelease comes last, so it runs only
        // after every other check has passed.
        if (trophies == null && root != null && root.activeInHierarchy &&
            Native(root.transform, root)) {
            var image = TrophyBacking(root);
            if (image != null && image.enabled && image.gameObject.activeInHierarchy &&
                image.sprite != null && image.fillCenter &&
                image.color.a > 0f && image.canvasRenderer.GetAlpha() > 0f &&
                Native(image.transform, root) && !owned.Contains(image) &&
                !KitSkin.Owns(image) && !KitNativeDialogs.Owns(image) &&
                GamePanelTheme.TryRelease(image))
                trophies = new TrophySurface(gui, image);
        }
        if (trophies != null) {
            // Rows are re-read only when the global trophyRevision has moved. The list argument is
            // null if the field is missing or holds another type.
            if (trophies.Revision != trophyRevision)
                trophies.Rows(trophyRows?.GetValue(gui) as List<GameObject>, trophyRevision);
            if (root.activeInHierarchy) trophies.Apply(On);
        }
    }
    static void ShutdownTrophies()
    {
        trophies?.Dispose();
        trophies = null;
    }
    /// <summary>
    /// Claims every image under the trophies panel that Native accepts, whether or not a trophy
    /// surface exists. It does not consult AllowsUi.
    /// </summary>
    static bool ReservesTrophies(Image image)
    {
        var gui = InventoryGui.instance;
        return gui != null && gui.m_trophiesPanel != null && image != null &&
               Native(image.transform, gui.m_trophiesPanel);
    }
    internal static object TrophiesStatus => trophies?.Status;
    /// <summary>
    /// Requires exactly one TrophiesFrame child and exactly one "border (1)" child under it. A
    /// duplicate at either level returns null rather than picking one.
    /// </summary>
    static Image TrophyBacking(GameObject root)
    {
        if (root == null) return null;
        Transform frame = null, border = null;
        foreach (Transform child in root.transform)
            if (child.name == "TrophiesFrame") {
                if (frame != null) return null;
                frame = child;
            }
        if (frame == null) return null;
        foreach (Transform child in frame)
            if (child.name == "border (1)") {
                if (border != null) return null;
                border = child;
            }
        return border != null ? border.GetComponent<Image>() : null;
    }
    public static void LateTickNotices()
    {
        // Drops records whose bar has been destroyed. Iterating backwards keeps the indices valid
        // while removing.
        for (var index = faded.Count - 1; index >= 0; index--)
            if (faded[index].Box == null) faded.RemoveAt(index);
        var hud = MessageHud.instance;
        // When the kit is off, not initialised, or there is no HUD, every touched CanvasGroup is
        // restored and nothing is reshaped.
        if (!On || !initialized || hud == null) { RestoreUnlockFade(); return; }
        var roots = unlockRoots(hud);
        for (var index = 0; index < roots.Count; index++) {
            var bar = roots[index] != null ? roots[index].transform.Find("UnlockMessage") as RectTransform : null;
            var animator = bar != null ? bar.GetComponent<Animator>() : null;
            // Bars without an active, enabled animator are left alone and get no fade record.
            if (animator == null || !animator.isActiveAndEnabled) continue;
            var state = Fade(bar); var info = animator.GetCurrentAnimatorStateInfo(0);
            // A state tagged "done" counts as fully faded out. Otherwise the normalised time is
            // capped at 1 and scaled to seconds. For example, 0.5 of a 4-second clip gives 2.
            var time = info.IsTag("done") ? FadeOutEnd : Mathf.Min(info.normalizedTime, 1f) * info.length;
            // Alpha ramps from 0 to 1 up to FadeInEnd, holds at 1 until FadeOutStart, then falls
            // to 0 at FadeOutEnd. For example, halfway to FadeInEnd gives 0.5, and halfway between
            // FadeOutStart and FadeOutEnd also gives 0.5.
            state.Group.alpha = time < FadeInEnd ? time / FadeInEnd : time < FadeOutStart
                ? 1f : Mathf.Clamp01(1f - (time - FadeOutStart) / (FadeOutEnd - FadeOutStart));
            // Rewritten on every call, so the bar stays at the hold position whatever the
            // animation sets.
            bar.anchoredPosition = new Vector2(UnlockHoldX, UnlockHoldY);
        }
    }
    /// <summary>
    /// Returns the existing record for box, found by a linear search. Otherwise it reuses the box's
    /// own CanvasGroup, saving its alpha for restoring, or adds a new one and marks it Added.
    /// </summary>
    static Faded Fade(RectTransform box)
    {
        for (var i = 0; i < faded.Count; i++) if (faded[i].Box == box) return faded[i];
        var existing = box.GetComponent<CanvasGroup>();
        var state = new Faded { Box = box, Group = existing != null ? existing : box.gameObject.AddComponent<CanvasGroup>(),
            Added = existing == null, Alpha = existing != null ? existing.alpha : 1f };
        faded.Add(state);
        return state;
    }
    /// <summary>
    /// Groups this code added are destroyed, and pre-existing ones get back the alpha they had. A
    /// null group means the object is already gone and is skipped.
    /// </summary>
    static void RestoreUnlockFade()
    {
        for (var i = 0; i < faded.Count; i++) {
            var state = faded[i];
            if (state.Group == null) continue;
            if (state.Added) UnityEngine.Object.Destroy(state.Group);
            else state.Group.alpha = state.Alpha;
        }
        // Clearing the records means the next active pass re-captures each group's original alpha
        // from scratch.
        faded.Clear();
    }
    /// <summary>
    /// If a named private field is missing, these handles are null. The shown readers
    /// tooltipGridElements and trophyRows check for that.
    /// </summary>
    static readonly FieldInfo achievementDetailsRoot = AccessTools.Field(typeof(AchievementsGui), "m_achievementDetailsListRoot");
    static readonly FieldInfo achievementDetailsPrefab = AccessTools.Field(typeof(AchievementsGui), "m_achievementDetailsElementPrefab");
    static readonly FieldInfo achievementScroll = AccessTools.Field(typeof(AchievementsGui), "m_scrollbar");
    static readonly FieldInfo achievementDetailsScroll = AccessTools.Field(typeof(AchievementsGui), "m_detailsScrollbar");
    static readonly FieldInfo skillRows = typeof(SkillsDialog).GetField("m_elements", BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly FieldInfo textRows = typeof(TextsDialog).GetField("m_texts", BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly Dictionary<string, Surface> surfaces = new Dictionary<string, Surface>();
    /// <summary>
    /// Images already claimed elsewhere in the kit; TickTrophies refuses to build a surface over
    /// any image in this set.
    /// </summary>
    static readonly HashSet<Image> owned = new HashSet<Image>();
    static readonly Dictionary<string, FieldInfo> startupFields = Fields(typeof(FejdStartup), "m_menuList",
        "m_characterSelectScreen", "m_startGamePanel", "m_createWorldPanel", "m_serverListPanel",
        "m_creditsPanel", "m_changeLog", "m_connectionFailedPanel", "m_settingsPopup", "m_cinematicsMenuList",
        "m_cloudStorageWarningNextSave", "m_newCharacterPanel");
    static readonly Dictionary<string, string> startupHostIds = HostIds();
    static readonly FieldInfo pauseSettings = typeof(Menu).GetField("m_settingsInstance",
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    static readonly Dictionary<string, GameObject> hosts = new Dictionary<string, GameObject>();

    static int discovered = -1;
    static readonly List<MonoBehaviour> nativeComponents = new List<MonoBehaviour>();
    static readonly Dictionary<Assembly, bool> nativeAssemblies = new Dictionary<Assembly, bool>();
    static readonly Dictionary<TMP_Dropdown, SettingsDropdown> settingsDropdowns = new Dictionary<TMP_Dropdown, SettingsDropdown>();
    static readonly List<TMP_Dropdown> obsoleteDropdowns = new List<TMP_Dropdown>();
    static readonly FieldInfo dropdownPopup = typeof(TMP_Dropdown).GetField("m_Dropdown", BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly FieldInfo feedbackInstance = typeof(Feedback).GetField("m_instance", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// Pairs each action key with the accessor that reads the matching InventoryGui button.
    /// </summary>
    static readonly InventoryAction[] inventoryActions = {
        new InventoryAction("takeAll", gui => gui.m_takeAllButton),
        new InventoryAction("stackAll", gui => gui.m_stackAllButton),
        new InventoryAction("drop", gui => gui.m_dropButton),
        new InventoryAction("craft", gui => gui.m_craftButton),
        new InventoryAction("cancel", gui => gui.m_craftCancelButton),
        new InventoryAction("repair", gui => gui.m_repairButton),
        new InventoryAction("variant", gui => gui.m_variantButton)
    };
    static readonly AccessTools.FieldRef<AchievementUnlockPopup, Vector3> popupStart =
        AccessTools.FieldRefAccess<AchievementUnlockPopup, Vector3>("m_startPos");
    /// <summary>
    /// A by-reference accessor to the HUD's private unlock-message list. Entries may be null, which
    /// LateTickNotices checks per index.
    /// </summary>
    static readonly AccessTools.FieldRef<MessageHud, List<GameObject>> unlockRoots =
        AccessTools.FieldRefAccess<MessageHud, List<GameObject>>("m_unlockMessages");
    static readonly List<AchievementUnlockPopup> livePopups = new List<AchievementUnlockPopup>();
    static readonly List<Moved> movedNotices = new List<Moved>();
    static readonly AccessTools.FieldRef<AchievementUnlockPopup, bool> popupHiding =
        AccessTools.FieldRefAccess<AchievementUnlockPopup, bool>("m_shouldHideMe");
    static readonly MethodInfo popupStartMethod = AccessTools.Method(typeof(AchievementUnlockPopup), "Start");
    static readonly KitPopupQueue<AchievementUnlockPopup> heldPopups =
        new KitPopupQueue<AchievementUnlockPopup>();
    static readonly Dictionary<AchievementUnlockPopup, int> heldSince =
        new Dictionary<AchievementUnlockPopup, int>();
    static readonly Dictionary<AchievementUnlockPopup, Rect> popupPlaces =
        new Dictionary<AchievementUnlockPopup, Rect>();
    static readonly List<Rect> popupBlocks = new List<Rect>();
    static readonly List<AchievementUnlockPopup> deadPopups = new List<AchievementUnlockPopup>();
    static readonly List<Rect> rowBlocks = new List<Rect>();

    static string sharedTooltipReason = "not-observed", sharedTooltipRejectedStage = "",
        sharedTooltipRejectedAssembly = "", sharedTooltipRejectedType = "", sharedTooltipRejectedRoot = "",
        sharedTooltipRejectedPath = "", sharedTooltipRejectedRule = "";
    static readonly List<MonoBehaviour> sharedTooltipComponents = new List<MonoBehaviour>();
    static readonly List<Component> sharedTooltipMarkerComponents = new List<Component>();
    static readonly Dictionary<string, FieldInfo> splitFields = Fields(typeof(SplitDialog), "m_panel",
        "m_splitOkButton", "m_splitCancelButton", "m_splitAmount", "m_splitIconName", "m_splitIcon");
    static readonly FieldInfo storeRows = typeof(StoreGui).GetField("m_itemList", BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly FieldInfo tooltipCurrent = typeof(UITooltip).GetField("m_current",
        BindingFlags.NonPublic | BindingFlags.Static);
    static readonly FieldInfo tooltipGridElements = typeof(InventoryGrid).GetField("m_elements",
        BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly FieldInfo tooltipInstance = typeof(UITooltip).GetField("m_tooltip",
        BindingFlags.NonPublic | BindingFlags.Static);
    static string tooltipReason = "not-observed";
    static string tooltipBinding = "";
    static readonly FieldInfo trophyRows = typeof(InventoryGui).GetField("m_trophyList", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// One record per unlock bar: its CanvasGroup, whether that group was added here, and the alpha
    /// to restore.
    /// </summary>
    static readonly List<Faded> faded = new List<Faded>();
    static readonly FieldInfo variantRows = typeof(VariantDialog).GetField("m_elements", BindingFlags.NonPublic | BindingFlags.Instance);
    internal static object VariantStatus => variantSurface?.Status;
    /// <summary>
    /// Follows the same lifecycle as TickTrophies, but the match test is delegated to
    /// VariantSurface.Matches. A new surface also waits for VariantSurface.LaidOut.
    /// </summary>
    static void TickVariant()
    {
        var gui = CyribexHeadless.AllowsUi ? InventoryGui.instance : null;
        var root = gui != null ? gui.m_variantDialog : null;
        if (variantSurface != null && !variantSurface.Matches(root)) { variantSurface.Dispose(); variantSurface = null; }
        if (variantSurface == null && root != null && root.gameObject.activeInHierarchy &&
            Native(root.transform, root.gameObject) && VariantSurface.LaidOut(root))
            variantSurface = new VariantSurface(root);
        // Unlike the trophy surface, Apply runs whenever a surface exists, even while the dialog
        // is inactive.
        variantSurface?.Apply(On);
    }
    static void ShutdownVariant()
    {
        variantSurface?.Dispose();
        variantSurface = null;
    }
    /// <summary>
    /// Claims any image that Native places under the variant dialog, independent of whether a
    /// variant surface exists.
    /// </summary>
    static bool ReservesVariant(Image image)
    {
        var gui = InventoryGui.instance;
        var root = gui != null ? gui.m_variantDialog : null;
        return root != null && image != null && Native(image.transform, root.gameObject);
    }
    [HarmonyPatch(typeof(InventoryGui), "UpdateAchievementsList")]
    static class AchievementListChanged
    {
        static void Postfix(InventoryGui __instance)
        {
            // Only the singleton instance counts. A change on any other InventoryGui leaves
            // achievementRevision untouched.
            if (__instance == InventoryGui.instance) achievementRevision++;
        }
    }
    /// <summary>
    /// This patch and the two after it share one counter. A created stat row, an opened details
    /// view and a closed details view all mark the detail state as changed, but only for a host
    /// that NativeAchievementHost accepts.
    /// </summary>
    [HarmonyPatch(typeof(AchievementsGui), "CreateStatRow")]
    static class AchievementDetailCreated
    {
        static void Postfix(AchievementsGui __instance)
        {
            if (NativeAchievementHost(__instance)) achievementDetailRevision++;
        }
    }
    [HarmonyPatch(typeof(AchievementsGui), "OnOpenAchievementDetails")]
    static class AchievementDetailOpened
    {
        static void Postfix(AchievementsGui __instance)
        {
            if (NativeAchievementHost(__instance)) achievementDetailRevision++;
        }
    }
    [HarmonyPatch(typeof(AchievementsGui), "CloseDetails")]
    static class AchievementDetailClosed
    {
        static void Postfix(AchievementsGui __instance)
        {
            if (NativeAchievementHost(__instance)) achievementDetailRevision++;
        }
    }
    sealed partial class AchievementSurface : IDisposable
    {
        internal readonly AchievementsGui Host;
        readonly InventoryGui gui;
        readonly RectTransform detailRoot;
        readonly AchievementDetailUnlockCondition detailPrefab;
        readonly List<FontLook> labels = new();
        readonly List<BookButton> buttons = new();
        readonly List<ImageLook> controls = new();
        readonly Dictionary<GameObject, List<FontLook>> rows = new();
        readonly Dictionary<GameObject, List<FontLook>> details = new();
        /// <summary>
        /// Counter values last synced by this surface, for comparison with achievementRevision and
        /// achievementDetailRevision.
        /// </summary>
        internal int Revision, DetailRevision;
        int rejectedRows, rejectedDetails;
        AchievementBacking listBacking, detailsBacking;
        string listBackingReason, detailsBackingReason;
        /// <summary>
        /// A fresh snapshot on each read. BookBackings is true only when both the list and details
        /// backings are currently applied.
        /// </summary>
        internal object Status => new { Available = Host != null, Controller = Host != null && Host.gameObject.activeInHierarchy,
            Labels = labels.Count, Buttons = buttons.Count, Controls = controls.Count, RowCensuses = rows.Count,
            DetailCensuses = details.Count, RejectedRows = rejectedRows, RejectedDetails = rejectedDetails,
            Revision, DetailRevision, ListBackingApplied = listBacking != null && listBacking.Applied,
            DetailsBackingApplied = detailsBacking != null && detailsBacking.Applied,
            ListBackingYielded = listBacking != null && listBacking.Yielded,
            DetailsBackingYielded = detailsBacking != null && detailsBacking.Yielded,
            ListBackingReason = listBackingReason, DetailsBackingReason = detailsBackingReason,
            BookBackings = listBacking != null && listBacking.Applied && detailsBacking != null &&
                detailsBacking.Applied,
            Ownership = "Exact native54 census paths only: AchFrame/border (1) and AchDetails/border; untouched fullscreen cover/content." };
    }
    /// <summary>
    /// Snapshots the image's colour, sprite, material, type and pixels-per-unit when it is built.
    /// Apply then tells its own changes apart from outside ones and gives up once anything else
    /// alters the image.
    /// </summary>
    sealed class AchievementBacking : IDisposable
    {
        internal readonly Image Image;
        internal readonly KitNativeMenus.ImageLook Look;
        readonly GameObject root;
        readonly string panel, backing;
        readonly Color tint;
        readonly Sprite original;
        readonly Material originalMaterial;
        readonly Image.Type originalType;
        readonly float originalPpu;
        Sprite assigned;
        Material assignedMaterial;
        float assignedPpu;
        internal bool Applied, Yielded;
        internal AchievementBacking(GameObject root, string panel, string backing, Image image)
        {
            this.root = root;
            this.panel = panel;
            this.backing = backing;
            Image = image;
            tint = image.color;
            original = image.sprite;
            originalMaterial = image.material;
            originalType = image.type;
            originalPpu = image.pixelsPerUnitMultiplier;
            Look = new KitNativeMenus.ImageLook(image, KitSurfaceRole.Window, false);
        }
        internal void Apply(bool on)
        {
            // Yielding is permanent for this instance; no later Apply restyles the image again.
            if (Yielded) return;
            // The image must still be the panel's body, still native, and still carry the original
            // tint. Before the first apply it must hold the captured originals; after applying it
            // must hold the assigned sprite, material and multiplier with Sliced type. Any
            // difference disposes the look and yields.
            if (Image == null || KitNativeMenus.AchievementBody(root, panel, backing) != Image ||
                !KitNativeMenus.Native(Image.transform, root) || Image.color != tint ||
                (Applied && (Image.sprite != assigned || Image.material != assignedMaterial ||
                    Image.type != Image.Type.Sliced || !Mathf.Approximately(Image.pixelsPerUnitMultiplier, assignedPpu))) ||
                (!Applied && (Image.sprite != original || Image.material != originalMaterial ||
                    Image.type != originalType || !Mathf.Approximately(Image.pixelsPerUnitMultiplier, originalPpu)))) {
                Look.Dispose();
                Applied = false;
                Yielded = true;
                return;
            }
            // Records what the look actually assigned, so the next call can tell a change it made
            // itself from an outside one.
            Applied = Look.Apply(on);
            if (Applied) {
                assigned = Image.sprite;
                assignedMaterial = Image.material;
                assignedPpu = Image.pixelsPerUnitMultiplier;
            }
        }
        /// <summary>
        /// Clears Applied but leaves Yielded unchanged, so a disposed backing that never yielded is
        /// checked against the originals on any later Apply.
        /// </summary>
        public void Dispose()
        {
            Look.Dispose();
            Applied = false;
        }
    }
}
