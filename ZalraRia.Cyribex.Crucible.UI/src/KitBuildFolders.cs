/*
 * Adds owner-supplied folder rows to the tag list of one BuildUi category, and a breadcrumb strip
 * above its piece grid. Each click is forwarded to the owner as an event. The owner pushes a
 * snapshot through SetRows, which only marks the view dirty. Each Tick follows the menu the tab
 * reports and builds the strip, the new-folder button and the pick area once per menu. While
 * showing, it hides the vanilla show-all tag button and lowers the piece list, and it redraws rows
 * and breadcrumbs only when dirty or when the strip width changes. When one instance starts
 * showing, the static active field makes it hide the previous one. Hide undoes the visible changes
 * but keeps the button pool, ClearMenu retires everything built for a menu, and Dispose also drops
 * the event handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Owner-supplied folders drawn in the tag list of one vanilla BuildUi category, with a breadcrumb
    /// row above the piece grid. The view sends every click to its owner and draws only the
    /// breadcrumb row the owner returns; names, membership and persistence are the owner's.
    /// </summary>
    public sealed partial class KitBuildFolders : IDisposable
    {
        /// <summary>
        /// Reflected BuildUi fields cached by name and shared by every instance; a name that is not
        /// found is cached as null, so Field returns null for it without searching again.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Invoked in FolderControlFocused with a null target, so it is called as a static method;
        /// when it is null, that scroll step is skipped.
        /// </summary>
        private static readonly MethodInfo FocusScroll = AccessTools.Method(typeof(BuildUi), "FocusScrollingAt");
        /// <summary>
        /// The instance that showed most recently; Tick hides it as soon as a different instance
        /// starts showing.
        /// </summary>
        private static KitBuildFolders active;

        private readonly KitBuildTab tab;
        /// <summary>
        /// Pooled folder rows; index i here and in targets always belongs to the same row, and both
        /// lists only grow until ClearMenu empties them.
        /// </summary>
        private readonly List<BuildUiTagButton> buttons = new List<BuildUiTagButton>();
        private readonly List<KitFolderTarget> targets = new List<KitFolderTarget>();
        private readonly List<Button> crumbs = new List<Button>();
        /// <summary>
        /// Private copies taken in SetRows, so later edits to the owner's lists are not seen until
        /// the next SetRows.
        /// </summary>
        private IReadOnlyList<KitFolderLine> rows = Array.Empty<KitFolderLine>();
        private IReadOnlyList<KitFolderLine> chain = Array.Empty<KitFolderLine>();
        private BuildUi menu;
        private RectTransform strip;
        private RectTransform pieceList;
        private Button create;
        /// <summary>
        /// originalTop is the piece list's top offset before the shift; appliedTop is what this
        /// view set, so RestoreTop can tell whether anything else moved it since.
        /// </summary>
        private Vector2 originalTop;
        private Vector2 appliedTop;
        private bool shifted;
        /// <summary>
        /// True only while this view is the one that hid the vanilla show-all button, so only a
        /// button it hid is ever re-shown.
        /// </summary>
        private bool hiddenAll;
        private bool disposed;
        /// <summary>
        /// Showing as of the previous Tick, used to catch the shown-to-hidden edge.
        /// </summary>
        private bool wasShowing;
        /// <summary>
        /// Each AskName captures this value, and any later increment (hide, menu change, dispose,
        /// another prompt) makes that prompt's answer be dropped.
        /// </summary>
        private int promptGeneration;
        /// <summary>
        /// Starts true so the first shown Tick draws everything.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// -1 never matches a rounded width, so the first shown Tick after install or ClearMenu
        /// counts as a width change.
        /// </summary>
        private int roundedWidth = -1;

        /// <summary>The folder whose pieces fill the grid; "" at the root.</summary>
        public string CurrentFolder { get; private set; } = "";

        /// <summary>Glyph drawn beside a folder's name; the owner supplies it.</summary>
        public Sprite FolderIcon { get; set; }

        /// <summary>Glyph of the "up to parent" row; the owner supplies it.</summary>
        public Sprite UpIcon { get; set; }

        /// <summary>Caption of the new-folder button; the owner may localise it.</summary>
        public string NewFolderCaption { get; set; } = "+";

        /// <summary>A folder tag or breadcrumb was clicked. Opening the current folder is never sent.</summary>
        public event Action<string> OpenRequested;
        /// <summary>Rename was asked on a hovered folder row.</summary>
        public event Action<string> RenameRequested;
        /// <summary>The new-folder button was asked.</summary>
        public event Action<string> CreateRequested;
        /// <summary>A dragged piece was dropped on a folder.</summary>
        public event Action<string, string> MoveRequested;
        /// <summary>Picked pieces dropped on a folder, as one action when the owner supplies it.</summary>
        public event Action<IReadOnlyList<string>, string> MoveManyRequested;

        internal KitBuildFolders(KitBuildTab tab)
        {
            this.tab = tab;
        }

        /// <summary>
        /// Requires the tab's state to be Shown as well as its own Showing flag, and turns false
        /// for good after Dispose.
        /// </summary>
        internal bool Showing => !disposed && tab.Showing && tab.State == KitBuildTabState.Shown;

        /// <summary>
        /// Naming also needs the tab to be installed and a local player to exist; AskName checks
        /// this both when it opens a prompt and when the answer arrives.
        /// </summary>
        private bool CanName => !disposed && tab.Installed && tab.State == KitBuildTabState.Shown && Player.m_localPlayer != null;

        /// <summary>One snapshot of folder rows and the current folder's breadcrumb chain.</summary>
        public void SetRows(IReadOnlyList<KitFolderLine> lines, IReadOnlyList<KitFolderLine> breadcrumbs, string currentFolder)
        {
            // Unlike the other entry points, which quietly return after Dispose, this one throws.
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(KitBuildFolders));
            }

            // Both lists are checked before any field is touched.
            KitFolderRules.CheckRows(lines);
            KitFolderRules.CheckRows(breadcrumbs);
            // Focus is remembered by folder id before the rows are replaced, so the next
            // ConfigureFolderNavigation can reselect the same folder on the new buttons.
            RememberNavigationFocus();
            rows = new List<KitFolderLine>(lines);
            chain = new List<KitFolderLine>(breadcrumbs);
            // Null counts as the root "", so SetRows(..., null) while already at the root keeps
            // the picks; only a real folder change clears them.
            if (CurrentFolder != (currentFolder ?? ""))
            {
                ClearPicks();
            }
            CurrentFolder = currentFolder ?? "";
            // Nothing is drawn here; the next shown Tick redraws.
            dirty = true;
        }

        /// <summary>Ask for a folder name with vanilla TextInput. Ownership stays entirely with the caller.</summary>
        public bool AskName(string topic, string initial, int limit, Action<string> accepted)
        {
            // Returns false without prompting when naming is not possible, a prompt is already
            // visible, there is no callback, or limit falls outside 1 to 255.
            if (!CanName || TextInput.instance == null || TextInput.IsVisible() || accepted == null || limit < 1 || limit > 255)
            {
                return false;
            }

            // The callback runs only if, when the answer comes, this is still the latest prompt
            // generation, the same local player and session, and naming is still possible;
            // otherwise the answer is silently dropped.
            int generation = ++promptGeneration;
            Player actor = Player.m_localPlayer;
            long session = Plugin.Session.Generation;
            TextInput.instance.RequestText(new KitFolderName(initial, limit, name =>
            {
                if (CanName && generation == promptGeneration && actor == Player.m_localPlayer && session == Plugin.Session.Generation)
                {
                    // Exceptions thrown by the owner's callback are logged instead of escaping
                    // into TextInput.
                    Safe(() => accepted(name));
                }
            }), topic ?? "", limit);
            return true;
        }

        /// <summary>Rename the hovered persisted folder, if the visible menu still owns it.</summary>
        public bool TryRenameHovered()
        {
            // RenameTarget may return a row from another panel, so the Panel check below is still
            // needed.
            KitFolderTarget target = RenameTarget();
            if (!Showing || TextInput.IsVisible() || target == null || target.Panel != this ||
                target.Line == null || !target.Line.Renames)
            {
                return false;
            }

            Rename(target.Line);
            return true;
        }

        internal void Open(KitFolderLine line)
        {
            // Clicking the row or crumb of the current folder does nothing, so OpenRequested is
            // never sent for it.
            if (!Showing || TextInput.IsVisible() || line.Current)
            {
                return;
            }

            string id = line.Id;
            Safe(() => OpenRequested?.Invoke(id));
        }

        internal void Rename(KitFolderLine line)
        {
            if (!Showing || TextInput.IsVisible() || !line.Renames)
            {
                return;
            }

            string id = line.Id;
            Safe(() => RenameRequested?.Invoke(id));
        }

        internal void Move(IReadOnlyList<string> entries, KitFolderLine into)
        {
            // A drop onto the current folder, or with nothing to move, is ignored and leaves the
            // picks as they are.
            if (!Showing || TextInput.IsVisible() || into.Current || entries == null || entries.Count == 0)
            {
                return;
            }

            // All or nothing: a single entry the tab will not drag cancels the whole move and
            // keeps the picks.
            foreach (string entry in entries)
            {
                if (!tab.Draggable(entry))
                {
                    return;
                }
            }

            // The handlers get a frozen copy, so changes to the caller's list or to the picks
            // during dispatch do not affect iteration.
            ReadOnlyCollection<string> snapshot = new List<string>(entries).AsReadOnly();
            Safe(() =>
            {
                // When a many-handler is subscribed, MoveRequested is not raised at all; otherwise
                // it fires once per entry, in snapshot order.
                if (MoveManyRequested != null)
                {
                    MoveManyRequested(snapshot, into.Id);
                    return;
                }

                foreach (string entry in snapshot)
                {
                    MoveRequested?.Invoke(entry, into.Id);
                }
            });
            // Runs even if a handler threw, because Safe catches the exception.
            ClearPicks();
        }

        internal bool DragEntry(BuildUiPieceButton button, out string id)
        {
            // id is null when button is null; the result still passes through tab.Draggable for
            // that id.
            id = button != null ? tab.IdOf(button.Piece) : null;
            return Showing && !TextInput.IsVisible() && tab.Draggable(id);
        }

        /// <summary>
        /// Keeps a failing owner handler from breaking the UI callback that triggered it; if Log is
        /// null, the failure is swallowed without a trace.
        /// </summary>
        private void Safe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception failure)
            {
                CrucibleUiPlugin.Log?.Error($"Crucible.UI: {tab.Owner} folder action failed: {failure}");
            }
        }

        internal void Tick()
        {
            if (disposed)
            {
                return;
            }

            // On a menu change, everything built for the old menu is torn down first, and dirty
            // forces a full draw on the new one.
            if (menu != tab.CurrentMenu)
            {
                ClearMenu();
                menu = tab.CurrentMenu;
                dirty = true;
            }

            if (menu == null)
            {
                return;
            }
            // These run even while hidden, so a change of player or session still clears
            // navigation and picks.
            TickFolderNavigation();
            TickPicks();

            bool show = Showing;
            if (show && active != this)
            {
                active?.Hide();
                active = this;
            }
            else if (!show && active == this)
            {
                active = null;
            }
            // A prompt opened while showing is invalidated at the moment the view hides.
            if (!show && wasShowing)
            {
                promptGeneration++;
            }
            wasShowing = show;

            // The show-all button is hidden while folders show and re-shown only when this view
            // was the one that hid it.
            BuildUiTagButton showAll = Field<BuildUiTagButton>("m_showAllTagsButton");
            if (show && showAll != null && showAll.gameObject.activeSelf)
            {
                showAll.gameObject.SetActive(false);
                hiddenAll = true;
            }
            else if (!show && hiddenAll && showAll != null)
            {
                showAll.gameObject.SetActive(true);
                hiddenAll = false;
            }

            if (!show)
            {
                Hide();
                return;
            }

            // Install keeps failing until the menu's reflected fields exist; nothing is drawn on
            // such a Tick, and the next Tick tries again.
            if (!Install())
            {
                return;
            }
            strip.gameObject.SetActive(true);
            create.gameObject.SetActive(true);

            // Done once per showing: the piece list's top edge drops 30 units to make room for the
            // 28-unit strip, e.g. offsetMax (0,-10) becomes (0,-40).
            if (!shifted)
            {
                originalTop = pieceList.offsetMax;
                appliedTop = originalTop - new Vector2(0, 30f);
                pieceList.offsetMax = appliedTop;
                shifted = true;
            }

            // Rounding keeps sub-unit layout jitter from forcing a redraw each Tick; a real width
            // change refits the breadcrumbs.
            int width = Mathf.RoundToInt(strip.rect.width);
            if (width != roundedWidth)
            {
                roundedWidth = width;
                dirty = true;
            }
            if (dirty)
            {
                // Focus is remembered before the old objects are replaced; navigation is set up
                // only after dirty is cleared, because ConfigureFolderNavigation returns early
                // while dirty.
                RememberNavigationFocus();
                DrawRows();
                DrawBreadcrumbs();
                dirty = false;
                ConfigureFolderNavigation();
            }

            // The pool only grows, so spare buttons stay hidden until needed.
            for (int i = 0; i < buttons.Count; i++)
            {
                // Destroyed buttons compare equal to null in Unity and are skipped.
                if (buttons[i] != null)
                {
                    buttons[i].gameObject.SetActive(i < rows.Count);
                }
            }
        }

        /// <summary>
        /// A field that is missing or of another type yields null, because of the cast with as.
        /// </summary>
        private T Field<T>(string name) where T : class
        {
            if (!fields.TryGetValue(name, out FieldInfo field))
            {
                fields[name] = field = AccessTools.Field(typeof(BuildUi), name);
            }
            return field?.GetValue(menu) as T;
        }

        private bool Install()
        {
            // strip doubles as the installed marker; ClearMenu sets it back to null, so the next
            // menu installs again.
            if (strip != null)
            {
                return true;
            }

            ScrollRect list = Field<ScrollRect>("m_pieceScrollRect");
            pieceList = list != null ? list.transform as RectTransform : null;
            RectTransform categories = Field<RectTransform>("m_tagListScrollContent");
            // Without the piece list, its parent, the tag list content or the tag prefab, nothing
            // is built, and the method reports false.
            if (pieceList == null || pieceList.parent == null || categories == null ||
                Field<GameObject>("m_tagButtonPrefab") == null)
            {
                return false;
            }

            // The strip is a sibling of the piece list, stretched across the top and 28 units
            // tall, ending at the piece list's old top edge.
            GameObject stripObject = new GameObject("Crucible_" + tab.Owner + "_breadcrumb", typeof(RectTransform));
            strip = stripObject.GetComponent<RectTransform>();
            strip.SetParent(pieceList.parent, false);
            strip.anchorMin = new Vector2(0f, 1f);
            strip.anchorMax = Vector2.one;
            strip.pivot = new Vector2(.5f, 1f);
            strip.offsetMin = new Vector2(pieceList.offsetMin.x, pieceList.offsetMax.y - 28f);
            strip.offsetMax = new Vector2(pieceList.offsetMax.x, pieceList.offsetMax.y);

            // The click handler checks Showing again, since the button can outlive a hide.
            create = KitButton.Create(categories, "Crucible_" + tab.Owner + "_newfolder", NewFolderCaption,
                () =>
                {
                    if (Showing && !TextInput.IsVisible())
                    {
                        Safe(() => CreateRequested?.Invoke(CurrentFolder));
                    }
                }, Vector2.zero, new Vector2(28f, 28f));
            if (create != null)
            {
                // Lets the tag list's layout size the button to 28 units high.
                create.gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;
            }
            InstallBox(list);
            return true;
        }

        private void DrawRows()
        {
            RectTransform categories = Field<RectTransform>("m_tagListScrollContent");
            GameObject prefab = Field<GameObject>("m_tagButtonPrefab");

            // The pool only grows, so a longer list reuses what is already built.
            for (int i = 0; i < rows.Count; i++)
            {
                // When the pool is exactly as long as the rows drawn so far, one new button is
                // built, so the pool always grows to exactly rows.Count.
                if (i == buttons.Count)
                {
                    GameObject made = UnityEngine.Object.Instantiate(prefab, categories, false);
                    made.name = "Crucible_" + tab.Owner + "_folder";
                    BuildUiTagButton tagButton = made.GetComponent<BuildUiTagButton>();
                    KitFolderTarget target = made.AddComponent<KitFolderTarget>();
                    // Vanilla's tag selection is forwarded to this row's KitFolderTarget.
                    tagButton.Selected += _ => target.Activate();
                    buttons.Add(tagButton);
                    targets.Add(target);
                }

                KitFolderLine line = rows[i];
                BuildUiTagButton button = buttons[i];
                button.gameObject.SetActive(true);
                button.Setup(line.Text, 900000 + i, false);
                button.SetToggled(line.Current);
                targets[i].Set(this, line);
                Image icon = targets[i].Icon();
                // Up rows use UpIcon and all others FolderIcon; when the sprite is null, the icon
                // is hidden.
                icon.sprite = line.Up ? UpIcon : FolderIcon;
                icon.gameObject.SetActive(icon.sprite != null);
                // Each depth level indents by 14 units; e.g. at depth 2 the icon sits at x 32, and
                // the label starts at 56 with an icon or 36 without one.
                icon.rectTransform.anchoredPosition = new Vector2(4 + line.Depth * 14, 0);
                foreach (TMP_Text label in button.GetComponentsInChildren<TMP_Text>(true))
                {
                    label.rectTransform.offsetMin = new Vector2
                        ((icon.sprite != null ? 28 : 8) + line.Depth * 14,
                         label.rectTransform.offsetMin.y);
                }

                // Moving each row to the end, in order, puts the folders after the vanilla tags
                // and keeps them in the order of rows.
                button.transform.SetAsLastSibling();
            }

            if (create != null)
            {
                // The new-folder button always heads the tag list.
                create.transform.SetAsFirstSibling();
            }
            if (create != null)
            {
                // The caption is written on each draw, so a NewFolderCaption changed after install
                // still appears.
                foreach (TMP_Text label in create.GetComponentsInChildren<TMP_Text>(true))
                {
                    label.text = NewFolderCaption;
                }
            }
        }

        private void DrawBreadcrumbs()
        {
            // Crumbs are rebuilt from scratch on each draw rather than pooled.
            foreach (Button old in crumbs)
            {
                if (old != null)
                {
                    KitUnity.Retire(old.gameObject);
                }
            }
            crumbs.Clear();

            // The floor of 1 keeps the measuring below working when the strip has no width yet.
            float available = Mathf.Max(1f, strip.rect.width);
            List<float> widths = new List<float>();
            foreach (KitFolderLine line in chain)
            {
                // Each name is measured at 16pt with a temporary label, padded by 20 and capped at
                // the strip width; e.g. text 100 wide gives 120, or 90 on a 90-wide strip.
                TMP_Text measure = KitCanvas.Text(strip, "measure", line.Text, 16f, Color.white, TextAlignmentOptions.Left, false);
                widths.Add(Math.Min(available, measure.preferredWidth + 20f));
                KitUnity.Retire(measure.gameObject);
            }

            // Only crumbs from the returned index to the end of chain are laid out; earlier ones
            // are not drawn.
            int first = KitFolderRules.BreadcrumbStart(available, widths);
            float x = 0f;
            for (int i = first; i < chain.Count; i++)
            {
                KitFolderLine line = chain[i];
                float width = widths[i];
                Button button = KitButton.Create(strip, "crumb_" + i, line.Text, () => Open(line), new Vector2(x, 0f), new Vector2(width, 28f));
                button.gameObject.AddComponent<KitFolderTarget>().Set(this, line);
                foreach (TMP_Text label in button.GetComponentsInChildren<TMP_Text>(true))
                {
                    label.textWrappingMode = TextWrappingModes.NoWrap;
                    label.overflowMode = TextOverflowModes.Truncate;
                }
                crumbs.Add(button);
                // Crumbs are placed left to right with a 4-unit gap, e.g. widths 60 and 80 give x
                // positions 0 and 64.
                x += width + 4f;
            }
        }

        private void RestoreTop()
        {
            // The original offset is put back only when the current one is still the value this
            // view set, so a later change made by something else is kept; shifted is cleared
            // either way.
            if (shifted && pieceList != null && pieceList.offsetMax == appliedTop)
            {
                pieceList.offsetMax = originalTop;
            }
            shifted = false;
        }

        /// <summary>
        /// Full teardown for a menu; unlike Hide, it retires the pool, strip, new-folder button and
        /// pick area, and resets roundedWidth so the next menu rebuilds from nothing.
        /// </summary>
        private void ClearMenu()
        {
            promptGeneration++;
            ClearFolderNavigation();
            ClearPicks();
            ClearBox();
            wasShowing = false;
            if (active == this)
            {
                active = null;
            }
            RestoreTop();
            if (hiddenAll && menu != null)
            {
                BuildUiTagButton showAll = Field<BuildUiTagButton>("m_showAllTagsButton");
                if (showAll != null)
                {
                    showAll.gameObject.SetActive(true);
                }
            }
            hiddenAll = false;

            foreach (BuildUiTagButton button in buttons)
            {
                if (button != null)
                {
                    KitUnity.Retire(button.gameObject);
                }
            }
            buttons.Clear();
            targets.Clear();
            // The crumb buttons were created with strip as their parent, so they are retired
            // together with it.
            crumbs.Clear();
            if (strip != null)
            {
                KitUnity.Retire(strip.gameObject);
            }
            if (create != null)
            {
                KitUnity.Retire(create.gameObject);
            }
            strip = null;
            create = null;
            pieceList = null;
            roundedWidth = -1;
        }

        /// <summary>
        /// Hides without destroying anything, so the pool and strip are reused the next time the
        /// view shows.
        /// </summary>
        private void Hide()
        {
            ClearFolderNavigation();
            if (wasShowing)
            {
                promptGeneration++;
                wasShowing = false;
            }
            foreach (BuildUiTagButton button in buttons)
            {
                if (button != null)
                {
                    button.gameObject.SetActive(false);
                }
            }
            if (strip != null)
            {
                strip.gameObject.SetActive(false);
            }
            if (create != null)
            {
                create.gameObject.SetActive(false);
            }
            if (hiddenAll && menu != null)
            {
                BuildUiTagButton showAll = Field<BuildUiTagButton>("m_showAllTagsButton");
                if (showAll != null)
                {
                    showAll.gameObject.SetActive(true);
                }
                hiddenAll = false;
            }
            RestoreTop();
        }

        /// <summary>Remove everything this view drew and release its state.</summary>
        public void Dispose()
        {
            // A second call does nothing.
            if (disposed)
            {
                return;
            }
            disposed = true;
            // A prompt that is still open has its answer dropped.
            promptGeneration++;
            ClearMenu();
            // Handlers are dropped so the owner is no longer referenced from this view.
            OpenRequested = null;
            RenameRequested = null;
            CreateRequested = null;
            MoveRequested = null;
            MoveManyRequested = null;
        }
    }
}
