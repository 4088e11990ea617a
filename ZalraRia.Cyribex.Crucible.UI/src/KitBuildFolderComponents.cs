using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// Takes the name typed for a folder and hands it to the callback at most once. The callback is
/// cleared before it runs, so a second SetText does nothing.
/// </summary>
internal sealed class KitFolderName : TextReceiver
{
    private readonly string initial;
    private readonly int limit;
    private Action<string> done;

    internal KitFolderName(string initial, int limit, Action<string> done)
    {
        // A null starting name shows as an empty field instead of failing.
        this.initial = initial ?? "";
        this.limit = limit;
        this.done = done;
    }

    public string GetText() => initial;

    public void SetText(string text)
    {
        // A null result from the rules means the text was refused, and then the callback is
        // dropped without being called.
        string name = KitFolderRules.Name(text, limit);
        Action<string> submit = done;
        // Cleared before the call, so a reentrant or repeated submit cannot rename twice.
        done = null;
        if (name != null && submit != null)
        {
            submit(name);
        }
    }
}

// A folder tab of the build menu. Activating it opens the folder; dropping boards on it moves
// them into the folder; a right click renames it.
public sealed class KitFolderTarget : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    // The folder tab currently under the pointer, if any.
    internal static KitFolderTarget Hovered;
    internal KitBuildFolders Panel;
    internal KitFolderLine Line;
    private Image mark;
    private Image icon;

    // The tab's icon image on its left edge, made on first use.
    internal Image Icon()
    {
        if (icon != null)
        {
            return icon;
        }
        // The icon is anchored to the middle of the left edge and sized 20 by 20. It takes no
        // raycasts, so clicks still reach the tab.
        GameObject made = new("Crucible_folder_icon", typeof(RectTransform), typeof(Image));
        RectTransform rect = made.transform as RectTransform;
        rect.SetParent(transform, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
        rect.sizeDelta = new Vector2(20f, 20f);
        icon = made.GetComponent<Image>();
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        return icon;
    }

    internal void Set(KitBuildFolders panel, KitFolderLine line)
    {
        Panel = panel;
        Line = line;
        Light(false);
    }

    // Opens the folder this tab stands for.
    internal void Activate()
    {
        if (Panel != null && Line != null)
        {
            Panel.Open(Line);
        }
    }

    public void OnPointerClick(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Right && Panel != null && Line != null)
        {
            Panel.Rename(Line);
        }
    }

    internal void Light(bool show)
    {
        // The highlight is made only the first time it is shown. Hiding a tab that never lit
        // creates nothing.
        if (show && mark == null)
        {
            GameObject made = new("Crucible_drop_target", typeof(RectTransform), typeof(Image));
            RectTransform rect = made.transform as RectTransform;
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            mark = made.GetComponent<Image>();
            mark.raycastTarget = false;
            // It stretches over the whole tab as a faint orange wash and takes no raycasts, so the
            // tab stays the drop hit.
            mark.color = new Color(1f, 0.65f, 0.2f, 0.2f);
        }

        if (mark != null)
        {
            mark.gameObject.SetActive(show);
        }
    }

    public void OnPointerEnter(PointerEventData data)
    {
        Hovered = this;
    }

    public void OnPointerExit(PointerEventData data)
    {
        // Only the tab that set itself as hovered may clear it. An exit that arrives late, after
        // the pointer has entered another tab, then cannot wipe that tab's entry.
        if (Hovered == this)
        {
            Hovered = null;
        }
    }

    /// <summary>
    /// A tab switched off while hovered or lit would otherwise stay the hover target or keep its
    /// highlight.
    /// </summary>
    private void OnDisable()
    {
        if (Hovered == this)
        {
            Hovered = null;
        }
        Light(false);
    }
}

// Dragging one or more picked boards onto a folder tab. The drag only begins once the pointer
// has moved past the drag threshold, so a plain press behaves as before.
public sealed class KitBuildFolderDrag : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    internal KitBuildFolders Panel;
    private IReadOnlyList<string> entries;
    private int generation;
    private KitFolderTarget target;
    private RectTransform ghost;
    private int releasedFrame = -1;

    // The piece whose board was dragged last and the frame it was last seen dragging, so that
    // piece's actions in the frame right after a drag can be ignored.
    private static Piece suppressed;
    private static int suppressedFrame = -1;

    /// <summary>
    /// True during the frame of the last drag activity and the frame after it. For example, with a
    /// drag last seen on frame 100, the piece is held back on frames 100 and 101 only.
    /// </summary>
    internal static bool Suppresses(Piece piece) =>
        piece != null && piece == suppressed && Time.frameCount <= suppressedFrame + 1;

    public void OnInitializePotentialDrag(PointerEventData data)
    {
        // Without the threshold a plain press would start a drag at once and the board could no
        // longer be clicked.
        data.useDragThreshold = true;
    }

    public void OnBeginDrag(PointerEventData data)
    {
        // Clears any drag left over from before, so a ghost or highlight is never orphaned.
        Cancel();

        // Only a left-button drag from a board the panel accepts starts this.
        BuildUiPieceButton button = GetComponent<BuildUiPieceButton>();
        if (data.button != PointerEventData.InputButton.Left || Panel == null || !Panel.DragEntry(button, out string id))
        {
            return;
        }

        // The picks are copied and stamped with the panel's generation. Any change to the picks
        // afterwards makes the drag invalid instead of moving a stale set.
        entries = Panel.DragSnapshot(id);
        generation = Panel.PickGeneration;
        releasedFrame = -1;
        // The release must not also count as a click on the board it started from.
        data.eligibleForClick = false;
        suppressed = button.Piece;
        suppressedFrame = Time.frameCount;

        GameObject made = new("Crucible_buildtab_drag", typeof(RectTransform), typeof(Image));
        ghost = made.transform as RectTransform;
        // The ghost is parented to the stock root so it is drawn over the tabs in their screen
        // space.
        ghost.SetParent(MenuRoot(), false);
        ghost.sizeDelta = new Vector2(40f, 40f);
        Image face = made.GetComponent<Image>();
        face.sprite = button.Piece.m_icon;
        face.preserveAspect = true;
        face.raycastTarget = false;
        // A count label is shown only for more than one entry. For example, three picked boards
        // show "3" in the corner.
        if (entries.Count > 1)
        {
            TMP_Text count = KitCanvas.Text(ghost, "count", entries.Count.ToString(), 18f, Color.white, TextAlignmentOptions.BottomRight, false);
            count.raycastTarget = false;
        }

        // Runs a drag step at once so the ghost appears under the pointer on the first frame.
        OnDrag(data);
    }

    // The stock root, so the ghost belongs to the same screen space as the tabs.
    private Transform MenuRoot() => GetComponentInParent<BuildUi>().transform;

    public void OnDrag(PointerEventData data)
    {
        if (entries == null)
        {
            return;
        }

        // The picks may change under the drag; if they have, the drag ends instead of moving
        // entries that are no longer current.
        if (Panel == null || !Panel.DragValid(generation))
        {
            Cancel();
            return;
        }

        // Keeps the suppression window moving forward for as long as the drag goes on.
        suppressedFrame = Time.frameCount;
        if (ghost != null)
        {
            RectTransform parent = ghost.parent as RectTransform;
            // The point is converted with the press camera. If the conversion fails, the ghost
            // stays where it was.
            if (parent != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, data.position, data.pressEventCamera, out Vector2 local))
            {
                ghost.anchoredPosition = local;
            }
        }

        GameObject hit = data.pointerCurrentRaycast.gameObject;
        KitFolderTarget found = hit != null ? hit.GetComponentInParent<KitFolderTarget>() : null;

        // Only a folder of this panel, and never the one already open: dropping there is a no-op.
        if (found != null && (found.Panel != Panel || found.Line == null || found.Line.Current || !found.gameObject.activeInHierarchy))
        {
            found = null;
        }

        // The highlight changes only when the target changes, so a steady hover does not flicker.
        if (found == target)
        {
            return;
        }
        if (target != null)
        {
            target.Light(false);
        }
        target = found;
        if (target != null)
        {
            target.Light(true);
        }
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (entries == null)
        {
            return;
        }

        // A last drag step makes the drop target match the release point.
        OnDrag(data);
        // The drag state is copied first, because Cancel clears it before the move runs.
        IReadOnlyList<string> moving = entries;
        KitFolderTarget dropped = target;
        KitBuildFolders panel = Panel;
        // The frame of the drop is also suppressed, so the board's own action on release is
        // ignored.
        suppressedFrame = Time.frameCount;
        Cancel();
        if (moving != null && dropped != null && panel != null)
        {
            panel.Move(moving, dropped.Line);
        }
    }

    // A release that brings no end-drag event still ends the drag, a few frames after the mouse
    // button has gone up.
    private void Update()
    {
        if (entries == null)
        {
            return;
        }
        if (Panel == null || !Panel.DragValid(generation))
        {
            Cancel();
            return;
        }
        // Any frame with the button held resets the release count.
        if (ZInput.GetMouseButton(0))
        {
            releasedFrame = -1;
            return;
        }
        if (releasedFrame < 0)
        {
            releasedFrame = Time.frameCount;
            return;
        }
        // The drag ends on the third frame after release is first seen. For example, release seen
        // on frame 50 means a cancel on frame 53, which leaves the end-drag event time to arrive
        // first.
        if (Time.frameCount > releasedFrame + 2)
        {
            Cancel();
        }
    }

    private void OnDisable()
    {
        Cancel();
    }

    private void Cancel()
    {
        // Clearing the entries is the only flag every handler checks. After Cancel, OnDrag,
        // OnEndDrag and Update all do nothing.
        entries = null;
        if (target != null)
        {
            target.Light(false);
        }
        target = null;
        if (ghost != null)
        {
            KitUnity.Retire(ghost.gameObject);
        }
        ghost = null;
    }
}

// Tells the panel when one of its folder controls gains selection.
public sealed class KitFolderNavigationFocus : MonoBehaviour, ISelectHandler
{
    internal KitBuildFolders Owner;

    public void OnSelect(BaseEventData data)
    {
        Owner?.FolderControlFocused(GetComponent<Selectable>());
    }
}

// An orange mark over a picked board.
public sealed class KitBuildPickMark : MonoBehaviour
{
    internal BuildUiPieceButton Button;
    internal KitBuildFolders Panel;
    private Image mark;

    /// <summary>
    /// The mark is made only when it is first shown. It has a faint fill and a sharper outline of
    /// the same orange.
    /// </summary>
    internal void Show(bool show)
    {
        if (show && mark == null)
        {
            GameObject made = new("Crucible_group_pick", typeof(RectTransform), typeof(Image), typeof(Outline));
            RectTransform rect = made.transform as RectTransform;
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            mark = made.GetComponent<Image>();
            mark.raycastTarget = false;
            mark.color = new Color(1f, 0.65f, 0.2f, 0.22f);
            Outline outline = made.GetComponent<Outline>();
            outline.effectColor = new Color(1f, 0.65f, 0.2f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        if (mark != null)
        {
            mark.gameObject.SetActive(show);
        }
    }

    /// <summary>
    /// A board switched off while picked drops its mark, so the mark cannot show again out of date.
    /// </summary>
    private void OnDisable()
    {
        Show(false);
    }
}

// Rubber-band selection across the grid, mouse only. A plain drag replaces the picks, a
// ctrl-drag adds to them, and a stale grid or a hidden panel simply stops drawing.
public sealed class KitBuildSelectionBox : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
{
    private KitBuildFolders owner;
    private RectTransform viewport;
    private RectTransform content;
    private RectTransform box;
    private Vector2 start;
    private IReadOnlyList<string> kept;
    private int generation;

    internal void Initialize(KitBuildFolders owner, RectTransform viewport, RectTransform content)
    {
        this.owner = owner;
        this.viewport = viewport;
        this.content = content;

        GameObject made = new("Crucible_pick_box", typeof(RectTransform), typeof(Image), typeof(Outline));
        box = made.transform as RectTransform;
        // The box lives in the viewport with a bottom-left pivot and anchors, so its local
        // position is the rectangle's minimum corner.
        box.SetParent(viewport, false);
        box.pivot = box.anchorMin = box.anchorMax = Vector2.zero;
        Graphic face = made.GetComponent<Image>();
        face.color = new Color(1f, 0.65f, 0.2f, 0.12f);
        face.raycastTarget = false;
        Outline outline = made.GetComponent<Outline>();
        outline.effectColor = new Color(1f, 0.65f, 0.2f, 0.9f);
        outline.effectDistance = new Vector2(1f, -1f);
        // The box starts hidden and is only switched on by a sweep.
        made.SetActive(false);
    }

    public void OnInitializePotentialDrag(PointerEventData data)
    {
        // Only a deliberate sweep, so a shaky click still picks a board cleanly.
        data.useDragThreshold = true;
    }

    public void OnBeginDrag(PointerEventData data)
    {
        // No sweep starts while a text entry box is open, for instance while a folder is being
        // renamed.
        if (data.button != PointerEventData.InputButton.Left || owner == null || !owner.Showing || TextInput.IsVisible())
        {
            return;
        }

        // The start is kept in content space so it stays on the same cells if the grid scrolls.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(content, data.pressPosition, data.pressEventCamera, out start))
        {
            return;
        }

        // A sweep must not end as a click, which would clear the picks it just made.
        data.eligibleForClick = false;
        // With ctrl held, the existing picks are kept and the box adds to them. Otherwise the box
        // replaces them.
        kept = KitBuildFolders.Ctrl ? owner.PickedIds : Array.Empty<string>();
        generation = owner.PickGeneration;
        // Moved to last so it draws above the cells.
        box.SetAsLastSibling();
        box.gameObject.SetActive(true);
        Draw(data);
    }

    public void OnDrag(PointerEventData data)
    {
        if (kept != null)
        {
            Draw(data);
        }
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (kept != null)
        {
            Draw(data);
        }
        // Runs after the last Draw, so the final picks are set before the sweep state clears.
        Cancel();
    }

    // A plain left click on the empty grid clears the picks.
    public void OnPointerClick(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Left && !KitBuildFolders.Ctrl && owner != null && owner.Showing && !TextInput.IsVisible())
        {
            owner.ClearPicks();
        }
    }

    private void Draw(PointerEventData data)
    {
        // Panel hidden, picks changed, or a rebuild behind the drag: stop drawing.
        if (!owner.DragValid(generation))
        {
            Cancel();
            return;
        }

        // The start is kept in the content's space and measured again in the viewport's, so a
        // scroll that moves the cells under a held sweep is followed.
        Vector2 first = viewport.InverseTransformPoint(content.TransformPoint(start));
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, data.position, data.pressEventCamera, out Vector2 current))
        {
            return;
        }

        // Min and max are taken per axis, so a sweep in any direction gives a rectangle with a
        // positive size.
        Rect rect = Rect.MinMaxRect(Math.Min(first.x, current.x), Math.Min(first.y, current.y), Math.Max(first.x, current.x), Math.Max(first.y, current.y));
        box.localPosition = rect.min;
        box.sizeDelta = rect.size;
        // Each step sends the kept set and the cells touched now, so shrinking the box also drops
        // picks.
        owner.SetBox(kept, owner.Touched(viewport, rect));
    }

    // A frame where the button is up without an end-drag event still ends the sweep.
    private void Update()
    {
        // If the button is up with no end-drag, or the picks went stale, the sweep ends here.
        if (kept != null && (!owner.DragValid(generation) || !ZInput.GetMouseButton(0)))
        {
            Cancel();
        }
    }

    private void OnDisable()
    {
        Cancel();
    }

    private void Cancel()
    {
        kept = null;
        if (box != null)
        {
            box.gameObject.SetActive(false);
        }
    }

    internal void Retire()
    {
        Cancel();
        if (box != null)
        {
            KitUnity.Retire(box.gameObject);
        }
        box = null;
    }

    private void OnDestroy()
    {
        Retire();
    }
}

// The stock BuildUi and Player internals the folder panel needs, each bound once through
// Harmony's AccessTools; a field or method that cannot be bound degrades to null.
internal static class KitBuildMenuAccess
{
    private static AccessTools.FieldRef<T, F> Field<T, F>(string name) where T : class
    {
        try
        {
            // The field is checked first so a missing field gives null instead of throwing. Any
            // other binding error also gives null.
            return AccessTools.Field(typeof(T), name) != null ? AccessTools.FieldRefAccess<T, F>(name) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static readonly AccessTools.FieldRef<BuildUi, RectTransform> TabContainerRef = Field<BuildUi, RectTransform>("m_tabContainer");
    private static readonly AccessTools.FieldRef<BuildUi, TabHandler> TabHandlerRef = Field<BuildUi, TabHandler>("m_tabHandler");
    private static readonly AccessTools.FieldRef<BuildUi, List<IPieceList>> PieceListsRef = Field<BuildUi, List<IPieceList>>("m_pieceLists");
    private static readonly AccessTools.FieldRef<BuildUi, List<Button>> TabButtonsRef = Field<BuildUi, List<Button>>("m_tabButtons");
    private static readonly AccessTools.FieldRef<BuildUi, PieceTable> BuildToolRef = Field<BuildUi, PieceTable>("m_currentBuildTool");
    private static readonly AccessTools.FieldRef<BuildUi, int> CurrentListRef = Field<BuildUi, int>("m_currentPieceList");
    private static readonly AccessTools.FieldRef<BuildUi, BuildUiPieceButton> HoveredRef = Field<BuildUi, BuildUiPieceButton>("m_currentHoveredPieceButton");
    private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRef = Field<Player, HashSet<string>>("m_knownRecipes");

    private static readonly System.Reflection.MethodInfo UpdatePieceButtonsMethod =
        AccessTools.Method(typeof(BuildUi), "UpdatePieceButtons");
    private static readonly System.Reflection.MethodInfo UpdateTagButtonsMethod =
        AccessTools.Method(typeof(BuildUi), "UpdateTagButtons");
    private static readonly System.Reflection.MethodInfo UpdateAvailableMethod =
        AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

    public static RectTransform TabContainer(BuildUi ui) =>
        ui != null && TabContainerRef != null ? TabContainerRef(ui) : null;

    public static TabHandler Handler(BuildUi ui) =>
        ui != null && TabHandlerRef != null ? TabHandlerRef(ui) : null;

    public static List<IPieceList> PieceLists(BuildUi ui) =>
        ui != null && PieceListsRef != null ? PieceListsRef(ui) : null;

    public static List<Button> TabButtons(BuildUi ui) =>
        ui != null && TabButtonsRef != null ? TabButtonsRef(ui) : null;

    public static PieceTable BuildTool(BuildUi ui) =>
        ui != null && BuildToolRef != null ? BuildToolRef(ui) : null;

    public static int CurrentList(BuildUi ui) =>
        ui != null && CurrentListRef != null ? CurrentListRef(ui) : -1;

    public static void SetCurrentList(BuildUi ui, int list)
    {
        if (ui != null && CurrentListRef != null)
        {
            // Writes through the ref straight into the stock field.
            CurrentListRef(ui) = list;
        }
    }

    public static BuildUiPieceButton Hovered(BuildUi ui)
    {
        BuildUiPieceButton button = ui != null && HoveredRef != null ? HoveredRef(ui) : null;
        // A hovered button that is no longer active in the hierarchy counts as no hover.
        return button != null && button.gameObject.activeInHierarchy ? button : null;
    }

    public static HashSet<string> Known(Player player) =>
        player != null && KnownRef != null ? KnownRef(player) : null;

    /// <summary>
    /// Only the bindings the panel cannot do without are checked. The hovered-button and
    /// known-recipe fields and the available-pieces method may be missing and only give null
    /// results.
    /// </summary>
    public static bool Complete =>
        TabContainerRef != null && TabHandlerRef != null && PieceListsRef != null && TabButtonsRef != null
        && BuildToolRef != null && CurrentListRef != null && UpdatePieceButtonsMethod != null && UpdateTagButtonsMethod != null;

    public static void UpdatePieceButtons(BuildUi ui)
    {
        UpdatePieceButtonsMethod?.Invoke(ui, null);
    }

    public static void UpdateTagButtons(BuildUi ui)
    {
        // The single argument is passed as true to the stock method.
        UpdateTagButtonsMethod?.Invoke(ui, new object[] { true });
    }

    public static void UpdateAvailable(Player player)
    {
        if (player != null)
        {
            UpdateAvailableMethod?.Invoke(player, null);
        }
    }
}

// One entry of the build tab strip.
public sealed class KitBuildTabEntry
{
    public string Id { get; }
    public string Name { get; }
    public Sprite Icon { get; }
    public string Description { get; }

    // An action entry, which is never movable.
    public bool Action { get; }

    public bool Movable { get; }

    public KitBuildTabEntry(string id, string name, Sprite icon, string description = "") : this(id, name, icon, description, false)
    {
    }

    /// <summary>
    /// An entry that is not an action is movable unless said otherwise.
    /// </summary>
    public KitBuildTabEntry(string id, string name, Sprite icon, string description, bool action) : this(id, name, icon, description, action, !action)
    {
    }

    public KitBuildTabEntry(string id, string name, Sprite icon, string description, bool action, bool movable)
    {
        // The id is checked before anything is set, so a refused id never produces an entry.
        string refusal = KitBuildTabRules.IdRefusal(id);
        if (refusal != null)
        {
            throw new ArgumentException("Tab entry id refused (" + refusal + ").", nameof(id));
        }

        Id = id;
        // An empty or null name falls back to the id.
        Name = string.IsNullOrEmpty(name) ? id : name;
        Icon = icon;
        Description = description ?? "";
        Action = action;
        // The action flag overrides the movable flag.
        Movable = movable && !action;
    }
}
