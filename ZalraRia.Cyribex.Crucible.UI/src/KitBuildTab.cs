using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// A tab the build menu draws for the player.
    ///
    /// It is a tab of the menu's own strip rather than another window: its button
    /// is a clone of a stock tab button, and its entries are pieces appended to a
    /// shared PieceTable under one build category of their own.
    ///
    /// Every entry point traps: a raising owner callback or consumer handler is
    /// logged and that step skipped.
    /// </summary>
    public sealed class KitBuildTab : IDisposable
    {
        /// <summary>
        /// Every registered tab that has not been disposed, in registration order. Registration
        /// refuses a second tab with the same owner, so each owner appears here at most once.
        /// </summary>
        private static readonly List<KitBuildTab> All = new List<KitBuildTab>();

        private KitBuildTab(string owner, string caption, Func<PieceTable> table,
            Func<PieceTable, KitBuildTabView> view)
        {
            Owner = owner;
            // A null caption falls back to the owner, so the button label and the category label
            // are never null.
            Caption = caption ?? owner;
            this.table = table;
            this.view = view;
        }

        public string Owner { get; }
        public string Caption { get; }

        /// <summary>
        /// The tab's folder panel, created on first use and the same panel on
        /// every later call. Attaching it turns <see cref="TagColumn"/> on.
        /// </summary>
        public KitBuildFolders AttachFolders()
        {
            if (disposed) throw new ObjectDisposedException(nameof(KitBuildTab));
            TagColumn = true;
            // The panel is made once per tab. Dispose clears it, and after Dispose this method
            // throws before it gets here.
            return folders ?? (folders = new KitBuildFolders(this));
        }

        internal BuildUi CurrentMenu => menu;

        // The movable shown entries, in the tab's shown order.
        internal IReadOnlyList<string> PickOrder()
        {
            List<string> order = new List<string>();
            foreach (GameObject go in shownObjects)
            {
                // A destroyed or foreign object yields no id and is skipped. Only ids still staged
                // as movable are kept, so action entries never appear in the order.
                string id = go != null ? IdOf(go.GetComponent<Piece>()) : null;
                if (id != null && visibleIds.Contains(id)) order.Add(id);
            }
            return order;
        }

        // ctrl is the grouping gesture while a tab's folder panel is shown.
        internal static bool GroupControlActive()
        {
            foreach (KitBuildTab tab in All)
                if (tab.folders != null && tab.folders.Showing && KitBuildFolders.Ctrl) return true;
            return false;
        }

        // ONE predicate for both ends of a move: a row that could not be taken
        // back is never offered for dragging either.
        internal bool Draggable(string id)
        {
            // An action id is excluded even when it is also movable. SyncFolderButtons and the
            // folder panel use the same test, so the two ends of a move can never disagree.
            return !disposed && Showing && id != null
                && !actionIds.Contains(id) && visibleIds.Contains(id);
        }

        // Always a list: empty while no folder panel is attached.
        public IReadOnlyList<string> PickedIds
        {
            get
            {
                // Array.Empty returns a shared instance, so no list is allocated per read.
                return folders != null ? folders.PickedIds : Array.Empty<string>();
            }
        }

        /// <summary>
        /// Says the tab's entries run in the pick panel's own column.
        /// </summary>
        public bool TagColumn { get; set; }

        /// <summary>
        /// Registers a tab with a caption. Returns null when the plugin is not
        /// active, so an owner's session is unchanged. <paramref name="table"/> is
        /// the shared table to extend, read live at each use rather than kept;
        /// a table that does not answer hides the tab's entries.
        /// <paramref name="view"/> is asked on every tick; the callback should
        /// return a cached KitBuildTabView rather than building a fresh one.
        /// May return without installing on a changed or unrecognised menu;
        /// read <see cref="Installed"/> rather than assuming the tab is present.
        /// </summary>
        public static KitBuildTab Register(string owner, string caption, Func<PieceTable> table,
            Func<PieceTable, KitBuildTabView> view)
        {
            // This check runs before any argument is checked, so an inactive plugin returns null
            // even for bad arguments.
            if (!CrucibleUiPlugin.Active) return null;
            if (string.IsNullOrEmpty(owner)) throw new ArgumentException("Owner required.", nameof(owner));
            if (table == null) throw new ArgumentNullException(nameof(table));
            if (view == null) throw new ArgumentNullException(nameof(view));
            // Owners compare with ordinal string equality. A second registration throws instead of
            // replacing the first, because entry lookup is keyed by tab.
            foreach (KitBuildTab other in All)
                if (other.Owner == owner)
                    throw new InvalidOperationException("A build-menu tab is already registered for " + owner);
            KitBuildTab tab = new KitBuildTab(owner, caption, table, view);
            All.Add(tab);
            // With no menu awake yet, MenuAwake installs the tab later. With a menu already awake,
            // it installs at once.
            if (menu != null) tab.Install(menu);
            return tab;
        }

        /// <summary>True for an entry piece of any live tab.</summary>
        public static bool IsAnyEntry(Piece piece)
        {
            // A tab that has been disposed no longer counts, because Lookup skips disposed owners.
            return Lookup(piece, out _, out _);
        }

        // Only pieces whose tab is actually installed.
        internal static bool IsInstalledEntry(Piece piece)
        {
            return Lookup(piece, out KitBuildTab tab, out _) && tab.Installed;
        }

        public bool IsTabEntry(Piece piece)
        {
            // An entry of another live tab answers false here, even though IsAnyEntry answers true
            // for it.
            return Lookup(piece, out KitBuildTab tab, out _) && ReferenceEquals(tab, this);
        }

        /// <summary>The id an entry was built from, so a host keyed on ids never parses names.</summary>
        public bool IsTabEntry(Piece piece, out string id)
        {
            if (Lookup(piece, out KitBuildTab tab, out string entryId) && ReferenceEquals(tab, this))
            {
                id = entryId;
                return true;
            }
            id = null;
            return false;
        }

        /// <summary>The id passed to <see cref="SetEntries(IReadOnlyList{KitBuildTabEntry},IReadOnlyList{KitBuildTabEntry})"/>, or null.</summary>
        public string IdOf(Piece piece)
        {
            // Null means the piece is not an entry of this tab. It says nothing of whether the
            // piece is in any table.
            return IsTabEntry(piece, out string id) ? id : null;
        }

        /// <summary>
        /// Sets the entries for the next fill. The shown ids are checked by
        /// KitBuildTabRules before anything is staged; <paramref name="keep"/>
        /// lists entries kept in the table without being shown. May be called
        /// mid-session; the next tick rebuilds the table.
        /// </summary>
        public void SetEntries(IReadOnlyList<KitBuildTabEntry> shown, IReadOnlyList<KitBuildTabEntry> keep = null)
        {
            if (disposed) throw new ObjectDisposedException(nameof(KitBuildTab));
            if (shown == null) throw new ArgumentNullException(nameof(shown));
            var ids = new List<string>();
            // A null entry is checked as an empty id, so the rules decide how a null entry is
            // treated instead of a NullReferenceException.
            foreach (KitBuildTabEntry e in shown) ids.Add(e?.Id ?? "");
            // The check runs before Stage. When it throws, the previously staged entries stay in
            // place unchanged.
            KitBuildTabRules.CheckEntries(ids);
            Stage(shown, keep);
        }

        /// <summary>Selects an entry by id, or clears the selection with null. The programmatic peer of a click.</summary>
        public void Select(string id)
        {
            if (disposed) return;
            // An action entry is not a selection; see PieceClicked.
            if (KitBuildTabRules.Click(id, actionIds) == KitBuildTabClick.Act) return;
            selection.Choose(id);
        }

        // Plain-click gate: true lets the stock click go on, false stops it.
        // An action entry such as Lock Kit activates on the click instead.
        internal static bool PieceClicked(Piece piece)
        {
            // The press was a drag that found a place, so neither a pick nor the
            // action is asked.
            if (KitBuildFolderDrag.Suppresses(piece)) return false;
            if (!Lookup(piece, out KitBuildTab tab, out string id)) return true;
            // The rule is decided once, before any handler runs. A handler that restages entries
            // therefore cannot change how this click ends.
            KitBuildTabClick rule = KitBuildTabRules.Click(id, tab.actionIds);
            // A press the folder panel claims belongs to the panel.
            if (rule != KitBuildTabClick.Act && tab.folders != null && tab.folders.BeforeClick(id))
                return false;
            // EntryClicked fires for both plain and action entries, but not for a press the folder
            // panel claimed.
            tab.Raise(tab.EntryClicked, id, "click");
            // A plain entry lets the stock click go on, so the game selects the piece as usual.
            if (rule != KitBuildTabClick.Act) return true;
            // A click stock code ignores must still answer like a click: silence
            // there reads as a broken button.
            Player.m_localPlayer?.PlayButtonSound();
            return false;
        }

        // Gives each entry button a drag handle and pick mark while its tab's
        // folder panel can take it, and parks them on every other button.
        internal static void SyncFolderButtons(BuildUi ui)
        {
            // Passing true includes inactive buttons, so a button hidden now is already parked or
            // armed when it shows.
            foreach (BuildUiPieceButton button in ui.GetComponentsInChildren<BuildUiPieceButton>(true))
            {
                KitBuildFolders folderPanel = null;
                if (Lookup(button.Piece, out KitBuildTab owner, out string id)
                    && owner.folders != null && owner.Draggable(id))
                    folderPanel = owner.folders;

                KitBuildFolderDrag drag = button.GetComponent<KitBuildFolderDrag>();
                // Components are only added when a panel can take the button. A button that never
                // had one gets nothing, and an existing one is disabled instead of removed.
                if (folderPanel != null && drag == null)
                    drag = button.gameObject.AddComponent<KitBuildFolderDrag>();
                if (drag != null)
                {
                    // A null panel detaches the drag from any tab it served before. The buttons
                    // are reused across tabs and fills.
                    drag.Panel = folderPanel;
                    drag.enabled = folderPanel != null;
                }

                KitBuildPickMark mark = button.GetComponent<KitBuildPickMark>();
                if (folderPanel != null && mark == null)
                    mark = button.gameObject.AddComponent<KitBuildPickMark>();
                if (mark != null)
                {
                    mark.Panel = folderPanel;
                    mark.Button = button;
                    mark.Show(folderPanel != null && folderPanel.IsPicked(id));
                    // The mark is tracked only by the panel that owns it now.
                    if (folderPanel != null) folderPanel.TrackMark(mark);
                }
            }
        }

        /// <summary>
        /// Opens the tab the way its button would. True only when the tab is
        /// installed, normal, and the open menu has a build tool.
        /// </summary>
        public bool Open()
        {
            // These are the same conditions the tab button's own click checks, so a programmatic
            // open cannot reach a blocked or hidden tab.
            if (disposed || !Installed || State != KitBuildTabState.Shown
                || !menu.gameObject.activeSelf || KitBuildMenuAccess.BuildTool(menu) == null) return false;
            // Selection goes through the menu's own method, as in Clicked.
            menu.SelectPieceList(index, false);
            return true;
        }

        private readonly Func<PieceTable> table;
        private readonly Func<PieceTable, KitBuildTabView> view;
        private bool disposed;
        // An owner fault is logged once until it stops, not per frame.
        private bool viewFailed;
        private bool tableFailed;
        private bool tickFailed;
        private KitBuildFolders folders;

        /// <summary>
        /// There is one menu shared by all tabs. It is null between MenuDestroyed or Shutdown and
        /// the next MenuAwake.
        /// </summary>
        private static BuildUi menu;
        private UnityEngine.UI.Button button;
        private KitBuildPieceList pieceList;
        /// <summary>
        /// These are the template's colours, captured in MakeButton and put back when the blocked
        /// look ends.
        /// </summary>
        private Color imageColor;
        private Color textColor;
        private bool blockedLook;

        /// <summary>
        /// This is the tab's slot in the menu's lists, buttons and keyboard tabs. -1 means not
        /// installed.
        /// </summary>
        private int index = -1;

        // One hidden holder owns every entry object so one destroy path reclaims them all.
        private readonly Dictionary<string, GameObject> objects = new Dictionary<string, GameObject>();
        /// <summary>
        /// The holder object is inactive, so entry objects under it never run in the scene. It
        /// survives scene loads, so entries survive with it.
        /// </summary>
        private static GameObject holder;

        /// <summary>
        /// shownObjects follows the shown order. tableObjects follows KitBuildTabRules.TableIds and
        /// also holds kept entries.
        /// </summary>
        private readonly List<GameObject> shownObjects = new List<GameObject>();
        private readonly List<GameObject> tableObjects = new List<GameObject>();

        private readonly KitBuildTabSelection selection = new KitBuildTabSelection();

        private readonly KitKnownNames known = new KitKnownNames();

        // Action entries stand still and are never dragged; a held set,
        // replaced at Stage.
        private HashSet<string> actionIds = new HashSet<string>(StringComparer.Ordinal);

        private List<KitBuildTabEntry> stagedShown = new List<KitBuildTabEntry>();
        private List<KitBuildTabEntry> stagedKeep = new List<KitBuildTabEntry>();
        private readonly HashSet<string> visibleIds = new HashSet<string>(StringComparer.Ordinal);
        private bool dirty;
        /// <summary>
        /// This is the table the entries were last put into. It is compared by reference against
        /// the live table on each tick.
        /// </summary>
        private PieceTable filledTable;
        /// <summary>
        /// This is the player whose known set holds the entries. A change of player resets the
        /// selection and the learned names.
        /// </summary>
        private Player trackedPlayer;

        public string SelectedId { get; private set; }
        public string HoveredId { get; private set; }
        public KitBuildTabState State { get; private set; }

        /// <summary>
        /// True while this tab's button is installed in the build menu.
        /// </summary>
        public bool Installed
        {
            // All three parts must be set, because Forget clears button and index while menu may
            // still be live.
            get { return menu != null && button != null && index >= 0; }
        }

        /// <summary>Why the tab did not install; null while Installed.</summary>
        public string Refusal { get; private set; }

        /// <summary>True while the entries are the open selection.</summary>
        public bool Showing
        {
            get
            {
                // Setting the current list by hand to another index ends Showing at once, even
                // while the menu stays open.
                return Installed && menu.gameObject.activeSelf && KitBuildMenuAccess.CurrentList(menu) == index;
            }
        }

        public event Action<string> SelectionChanged;
        public event Action<string> HoverChanged;
        public event Action<string> EntryClicked;

        /// <summary>Fires each time the build menu opens, so a host may (re)load the entries.</summary>
        public event Action Opened;

        // A faulting view keeps the tab hidden.
        private KitBuildTabView Decide(PieceTable tool)
        {
            try
            {
                // The view is called on every tick, from both TickAll and TickViews.
                return view(tool);
            }
            catch (Exception e)
            {
                if (!viewFailed) CrucibleUiPlugin.Log?.Error($"Crucible.UI: build tab {Owner} view failed; the tab stays hidden: {e}");
                viewFailed = true;
                return KitBuildTabView.Hidden;
            }
        }

        private PieceTable Table()
        {
            try
            {
                return table();
            }
            catch (Exception e)
            {
                if (!tableFailed) CrucibleUiPlugin.Log?.Error($"Crucible.UI: build tab {Owner} table lookup failed: {e}");
                tableFailed = true;
                return null;
            }
        }

        // Backwards, so a tab that disposes itself from a handler does not skip another.
        internal static void TickAll()
        {
            // Going backwards, Dispose's All.Remove of the current tab only shifts entries already
            // visited.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                KitBuildTab tab = All[i];
                try
                {
                    tab.Tick();
                    // Clearing the flag after a good tick lets a later fault be logged again.
                    tab.tickFailed = false;
                }
                catch (Exception e)
                {
                    if (!tab.tickFailed) CrucibleUiPlugin.Log?.Error($"Crucible.UI: build tab {tab.Owner} tick failed: {e}");
                    tab.tickFailed = true;
                }
            }
        }

        private void Tick()
        {
            if (disposed) return;
            TickTable();
            TickView();
            TickReports();
            folders?.Tick();
        }

        internal static void TickViews()
        {
            // Unlike TickAll this walks forwards with no copy. A handler that disposes a tab
            // during this loop would change All while it is being enumerated.
            foreach (KitBuildTab tab in All)
            {
                try { tab.TickView(); }
                catch (Exception e) { CrucibleUiPlugin.Log?.Error($"Crucible.UI: build tab {tab.Owner} view failed: {e}"); }
            }
        }

        internal static void MenuOpened()
        {
            // The loop works on a copy, so an Opened handler may register or dispose tabs without
            // breaking enumeration.
            foreach (KitBuildTab tab in All.ToArray())
            {
                try { tab.Opened?.Invoke(); }
                catch (Exception e) { CrucibleUiPlugin.Log?.Error($"Crucible.UI: build tab {tab.Owner} open handler failed: {e}"); }
            }
        }

        private void TickReports()
        {
            // When the tab is not showing the hover reads null, so leaving the tab reports a hover
            // change to null.
            string hovered = Showing ? IdOf(KitBuildMenuAccess.Hovered(menu)?.Piece) : null;
            if (hovered != HoveredId)
            {
                HoveredId = hovered;
                Raise(HoverChanged, hovered, "hover");
            }
        }

        private void Raise(Action<string> handler, string id, string what)
        {
            try
            {
                handler?.Invoke(id);
            }
            catch (Exception e)
            {
                CrucibleUiPlugin.Log?.Error($"Crucible.UI: build tab {Owner} {what} handler failed: {e}");
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            // The flag is set first, so a handler reached during teardown sees the tab as disposed
            // and Lookup ignores its entries.
            disposed = true;
            folders?.Dispose();
            folders = null;
            // Table and menu cleanup share one trap. Entry objects are destroyed and the tab is
            // removed from All even if that cleanup fails.
            try
            {
                ClearTable();
                Uninstall();
            }
            catch (Exception e) { CrucibleUiPlugin.Log?.Error($"Crucible.UI: build tab {Owner} teardown failed: {e}"); }
            DestroyEntries();
            // The tab is removed from All before its events are cleared. An owner may then
            // register again under the same owner.
            All.Remove(this);
            SelectionChanged = null;
            HoverChanged = null;
            EntryClicked = null;
            Opened = null;
        }

        internal static void Shutdown()
        {
            // A copy is used because Dispose removes each tab from All.
            foreach (KitBuildTab tab in All.ToArray()) tab.Dispose();
            menu = null;
        }

        internal static void MenuAwake(BuildUi ui)
        {
            // The menu is stored before installing, so a tab registered during install sees it.
            menu = ui;
            foreach (KitBuildTab tab in All)
            {
                // An owner's registration is theirs; one that failed to install
                // must not take the other tabs in the menu with it.
                try { tab.Install(ui); }
                catch (Exception e) { CrucibleUiPlugin.Log?.Error($"Crucible.UI: build tab {tab.Owner} install failed: {e}"); }
            }
        }

        // A rebuilt menu gets fresh buttons and lists; the old ones are gone with
        // the objects, so the handles only ever name a live menu.
        internal static void MenuDestroyed(BuildUi ui)
        {
            // A destroyed menu other than the current one is ignored, so a stale destroy cannot
            // clear the handles of a newer menu.
            if (ui != menu) return;
            menu = null;
            // Only the handles are dropped. Nothing is destroyed here, because the menu's own
            // objects went with it.
            foreach (KitBuildTab tab in All) tab.Forget();
        }

        private void Forget()
        {
            button = null;
            pieceList = null;
            index = -1;
            blockedLook = false;
        }

        private void Install(BuildUi ui)
        {
            // The old handles are cleared first, so a refused install leaves the tab with
            // Installed false.
            Forget();

            List<IPieceList> lists = KitBuildMenuAccess.PieceLists(ui);
            List<UnityEngine.UI.Button> buttons = KitBuildMenuAccess.TabButtons(ui);
            TabHandler tabs = KitBuildMenuAccess.Handler(ui);
            RectTransform row = KitBuildMenuAccess.TabContainer(ui);

            // Refusal is a short code such as "no_template" or "menu_changed", not a sentence. It
            // stays null after a clean install.
            Refusal = !KitBuildMenuAccess.Complete ? "menu_members_missing"
                : KitBuildTabRules.MenuRefusal(lists?.Count ?? 0, buttons?.Count ?? -1,
                    tabs != null, tabs?.m_tabs?.Count ?? -1, row != null ? row.childCount : 0);
            int template = -1;
            if (Refusal == null)
            {
                bool[] stock = new bool[lists.Count];
                // Only a list of the menu's own assembly with a live button is a
                // template to clone.
                for (int i = 0; i < lists.Count; i++)
                    stock[i] = lists[i] != null && lists[i].GetType().Assembly == typeof(BuildUi).Assembly
                        && buttons[i] != null;
                template = KitBuildTabRules.TemplateIndex(stock);
                if (template < 0) Refusal = "no_template";
            }
            if (Refusal != null)
            {
                CrucibleUiPlugin.Log?.Warning("Crucible.UI: the build menu is not as expected (" + Refusal
                    + "); no " + Caption + " tab for " + Owner + ".");
                return;
            }

            // The new slot is the end of every list. For example, 6 stock lists give this tab
            // index 6 in lists, buttons and tabs alike.
            index = lists.Count;

            pieceList = new KitBuildPieceList(this);
            lists.Add(pieceList);

            button = MakeButton(row, buttons[template]);
            buttons.Add(button);
            // No button yet: TickView binds it once the keys may reach the tab.
            tabs.m_tabs.Add(new TabHandler.Tab { m_button = null, m_onClick = new UnityEngine.Events.UnityEvent() });

            // Every install starts hidden. TickView shows the button once the owner's view allows
            // it.
            State = KitBuildTabState.Hidden;
            button.gameObject.SetActive(false);
        }

        private UnityEngine.UI.Button MakeButton(RectTransform row, UnityEngine.UI.Button template)
        {
            // The clone is made without world-position stays, so it takes the row's layout space.
            GameObject go = Object.Instantiate(template.gameObject, row, false);
            go.name = "Cyribex_BuildTab_" + Owner;
            go.transform.SetAsLastSibling();

            // The template's Localize would rewrite whatever we set the next time
            // the control is rebound.
            foreach (Localize localize in go.GetComponentsInChildren<Localize>(true)) Object.Destroy(localize);

            UnityEngine.UI.Button tabButton = go.GetComponent<UnityEngine.UI.Button>();
            // The click event is replaced, not cleared, so the template's listeners never reach
            // this tab.
            tabButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            tabButton.onClick.AddListener(Clicked);

            // The word is resolved once now rather than in Update.
            foreach (TMPro.TMP_Text text in go.GetComponentsInChildren<TMPro.TMP_Text>(true))
                text.text = Localization.instance != null ? Localization.instance.Localize(Caption) : Caption;

            // Restored when the tab drops out of its blocked state.
            Image image = go.GetComponent<Image>();
            // White stands in when the template lacks an image or a label.
            imageColor = image != null ? image.color : Color.white;
            TMPro.TMP_Text label = go.GetComponentInChildren<TMPro.TMP_Text>(true);
            textColor = label != null ? label.color : Color.white;
            return tabButton;
        }

        private void Clicked()
        {
            try
            {
                // A click on a hidden or blocked tab, or one with no build tool, is swallowed.
                if (disposed || !Installed || State != KitBuildTabState.Shown
                    || KitBuildMenuAccess.BuildTool(menu) == null) return;
                // Go through the menu's own selection path rather than setting the
                // index by hand, so it behaves exactly as for its own tabs.
                menu.SelectPieceList(index, false);
            }
            catch (Exception e) { CrucibleUiPlugin.Log?.Error($"Crucible.UI: build tab {Owner} click failed: {e}"); }
        }

        private void TickView()
        {
            if (disposed || !Installed) return;

            List<IPieceList> lists = KitBuildMenuAccess.PieceLists(menu);
            TabHandler tabs = KitBuildMenuAccess.Handler(menu);
            // The menu may be rebuilt wholesale (logout, reload); either list
            // may have been emptied since the install.
            if (lists == null || tabs == null || index >= lists.Count || index >= tabs.m_tabs.Count
                || !ReferenceEquals(lists[index], pieceList))
            {
                Refusal = "menu_changed";
                CrucibleUiPlugin.Log?.Warning("Crucible.UI: the build menu changed under the " + Caption + " tab of "
                    + Owner + "; the tab is left out until the menu wakes again.");
                if (button != null) button.gameObject.SetActive(false);
                Forget();
                return;
            }

            Player player = Player.m_localPlayer;
            // The local player's build tool comes first. The menu's own tool is only a fallback
            // when there is no player.
            PieceTable tool = player != null ? player.GetBuildTool() : KitBuildMenuAccess.BuildTool(menu);
            KitBuildTabView now = Decide(tool);
            int current = KitBuildMenuAccess.CurrentList(menu);
            bool inMenu = menu.gameObject.activeSelf;

            KitBuildTabPlan decided = KitBuildTabRules.Plan(now, current, index, inMenu,
                KitBuildMenuAccess.BuildTool(menu) != null);

            bool drawn = button.gameObject.activeSelf;
            bool keysReach = tabs.m_tabs[index].m_button != null;
            // State takes the view's state on every tick, even when nothing drawn changes.
            State = now.State;

            if (drawn != decided.ButtonActive) button.gameObject.SetActive(decided.ButtonActive);
            if (keysReach != decided.KeysReach)
            {
                // The tab keys reach this list only through its bound button.
                tabs.m_tabs[index].m_button = decided.KeysReach ? button : null;
                // Interactable is only set when binding changes. While unbound it is forced off on
                // every tick, so other code cannot re-enable it.
                button.interactable = decided.Interactable;
            }
            else if (!decided.KeysReach) button.interactable = false;
            Look(now);
            // A button is placed only when it turns visible, not every frame, so a layout pass
            // that moved it is not fought.
            if (decided.ButtonActive && !drawn) Place();

            // Setup moves through the menu's selection path to list 0. From only moves the index,
            // for the case where there is no tool to select with.
            if (decided.Leave == KitBuildTabLeave.SelectFirst) menu.SelectPieceList(0, false);
            else if (decided.Leave == KitBuildTabLeave.ResetIndex) KitBuildMenuAccess.SetCurrentList(menu, 0);
        }

        // The blocked look is applied while blocked; the stock look is restored
        // only on the way out, not every frame.
        private void Look(KitBuildTabView now)
        {
            if (now.State == KitBuildTabState.Blocked)
            {
                KitButton.Block(button, now.Blocked);
                blockedLook = true;
                return;
            }
            if (!blockedLook) return;
            blockedLook = false;

            Image image = button.GetComponent<Image>();
            if (image != null) image.color = imageColor;
            TMPro.TMP_Text label = button.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null) label.color = textColor;
            UITooltip tooltip = button.GetComponent<UITooltip>();
            // Empty strings clear the tooltip text that the blocked look set.
            if (tooltip != null) tooltip.Set("", "", null, default);
        }

        // Under a layout group the group places the new button. Otherwise it goes
        // one step past the last visible stock button, the step taken from the
        // first two buttons or, failing that, a button's width.
        private void Place()
        {
            Transform parent = button.transform.parent;
            // The button goes last among the siblings either way, so a layout group places it
            // after the stock buttons.
            button.transform.SetAsLastSibling();
            if (parent == null || parent.GetComponent<UnityEngine.UI.LayoutGroup>() != null) return;

            List<RectTransform> stockButtons = new List<RectTransform>();
            foreach (Transform child in parent)
                if (!ReferenceEquals(child, button.transform) && child.gameObject.activeSelf
                    && child.GetComponent<UnityEngine.UI.Button>() != null && child is RectTransform r)
                    stockButtons.Add(r);
            if (stockButtons.Count == 0) return;

            // The step is the distance between the first two buttons. For example, buttons at x 0
            // and 80 give a step of 80, so the new button sits at the last x plus 80.
            Vector2 step = stockButtons.Count > 1
                ? stockButtons[1].anchoredPosition - stockButtons[0].anchoredPosition
                : new Vector2(stockButtons[0].rect.width, 0f);
            // Buttons stacked on one spot give a near-zero step. The last button's width is used
            // instead, so the new button does not overlap.
            if (step.sqrMagnitude < 1f) step = new Vector2(stockButtons[stockButtons.Count - 1].rect.width, 0f);
            ((RectTransform)button.transform).anchoredPosition = stockButtons[stockButtons.Count - 1].anchoredPosition + step;
        }

        // Redraws the piece buttons after a fill while the tab is showing, and
        // re-announces the hovered piece so its info matches the new rows.
        private void Redraw()
        {
            if (!Showing || KitBuildMenuAccess.BuildTool(menu) == null) return;
            KitBuildMenuAccess.UpdatePieceButtons(menu);
            Piece hovered = KitBuildMenuAccess.Hovered(menu)?.Piece;
            // The hover is re-announced because the row under the cursor may now be a different
            // piece.
            if (hovered != null && Hud.instance != null) Hud.instance.OnHoverPiece(hovered);
        }

        private void Uninstall()
        {
            if (!Installed) return;

            List<IPieceList> lists = KitBuildMenuAccess.PieceLists(menu);
            List<UnityEngine.UI.Button> buttons = KitBuildMenuAccess.TabButtons(menu);
            TabHandler tabs = KitBuildMenuAccess.Handler(menu);

            // The menu is moved off this list before removal, so its current index never names a
            // removed slot.
            if (KitBuildMenuAccess.CurrentList(menu) == index)
            {
                if (menu.gameObject.activeSelf && KitBuildMenuAccess.BuildTool(menu) != null) menu.SelectPieceList(0, false);
                else KitBuildMenuAccess.SetCurrentList(menu, 0); // still on our list with no tool
            }

            // The list is marked dead before removal, so it is inert even where the else branch
            // leaves it in place.
            pieceList.Dead = true;
            // Removal needs lists, buttons and keyboard tabs still aligned with this tab at its
            // own index. Otherwise removing it would shift the wrong stock tab.
            if (lists.Count == buttons.Count && tabs.m_tabs.Count == lists.Count && index < lists.Count
                && ReferenceEquals(lists[index], pieceList)
                && KitBuildTabRules.Teardown(index, lists.Count) == KitBuildTabTeardown.Remove)
            {
                lists.RemoveAt(index);
                buttons.RemoveAt(index);
                tabs.m_tabs.RemoveAt(index);
                Object.Destroy(button.gameObject);
            }
            else if (index < tabs.m_tabs.Count)
            {
                // The lists are no longer index-aligned, so nothing is removed.
                // Park the owned control instead of leaving keyboard tab state
                // pointing at a half-removed tab.
                tabs.m_tabs[index].m_button = null;
                button.onClick.RemoveAllListeners();
                button.gameObject.SetActive(false);
            }
            Forget();
        }

        // The one place that knows what a tab entry is: every other hook asks here
        // rather than comparing names.
        private static bool Lookup(Piece piece, out KitBuildTab tab, out string id)
        {
            if (piece != null && Entries.TryGetValue(piece.gameObject, out var entry)
                && !entry.tab.disposed)
            {
                tab = entry.tab;
                id = entry.id;
                return true;
            }
            tab = null;
            id = null;
            return false;
        }

        /// <summary>The live piece of an entry in the table, or null.</summary>
        public Piece PieceOf(string id)
        {
            // An id that is only in objects but not in the current fill gives null. A destroyed
            // object also gives null through Unity's bool check.
            if (id == null || !objects.TryGetValue(id, out GameObject go) || !go || !tableObjects.Contains(go))
                return null;
            return go.GetComponent<Piece>();
        }

        private void Stage(IReadOnlyList<KitBuildTabEntry> shown, IReadOnlyList<KitBuildTabEntry> keep)
        {
            // The lists are copied, so later changes to the caller's lists do not reach the next
            // fill.
            stagedShown = new List<KitBuildTabEntry>(shown);
            stagedKeep = keep != null ? new List<KitBuildTabEntry>(keep) : new List<KitBuildTabEntry>();

            HashSet<string> actions = new HashSet<string>(StringComparer.Ordinal);
            foreach (KitBuildTabEntry entry in stagedShown)
                if (entry != null && entry.Action) actions.Add(entry.Id);
            foreach (KitBuildTabEntry entry in stagedKeep)
                if (entry != null && entry.Action) actions.Add(entry.Id);
            // The set is replaced, not cleared, so Select and PieceClicked see either the old set
            // or the new one, never a mix.
            actionIds = actions;

            visibleIds.Clear();
            foreach (KitBuildTabEntry entry in stagedShown)
                if (entry != null && entry.Movable) visibleIds.Add(entry.Id);
            dirty = true;
        }

        // The shown entries the table currently makes available, in shown order.
        internal void List(PieceTable pieceTable, IList<Piece> resultOut)
        {
            // Nothing is listed for any table but the one filled, so a stale list from an older
            // table shows no rows.
            if (disposed || pieceTable == null || pieceTable != filledTable) return;
            foreach (GameObject go in shownObjects)
            {
                Piece piece = go ? go.GetComponent<Piece>() : null;
                // Pieces the player cannot have available are left out, while the shown order is
                // kept.
                if (piece != null && pieceTable.m_availablePieces.Contains(piece)) resultOut.Add(piece);
            }
        }

        private void TickTable()
        {
            PieceTable table = Table();
            Player player = Player.m_localPlayer;
            // Comparing by reference also catches a change to or from no player.
            if (!ReferenceEquals(player, trackedPlayer))
            {
                // Known is per character.
                trackedPlayer = player;
                known.Reset();
                // An id from the previous character holds no place on a new row set.
                selection.Reset();
                dirty = true;
            }
            // The shared table can be replaced; a new object needs a fresh fill.
            if (table != filledTable) { ClearTable(); filledTable = table; dirty = true; }
            if (table == null) return;
            // Re-fill when an owner changed the list, or when something else
            // cleared our pieces from the table.
            if (dirty || !Intact(table)) Fill(table, player);
            Track(table, player);
        }

        // Our pieces sit in the table in a fixed order; a table someone rebuilt
        // without them reads as broken.
        private bool Intact(PieceTable t)
        {
            // An empty fill is always intact, so having no entries does not cause a refill every
            // tick.
            if (tableObjects.Count == 0) return true;
            GameObject last = tableObjects[tableObjects.Count - 1];
            // Checking only the first and last pieces is enough to catch a table rebuilt without
            // them, without scanning every entry.
            return last && t.m_pieces.Contains(last) && t.m_pieces.Contains(tableObjects[0]);
        }

        // Our pieces go into the table under one category whose label is the caption.
        private void Fill(PieceTable t, Player player)
        {
            // dirty is cleared first, so a throwing fill is not retried until the entries change
            // or the table loses them.
            dirty = false;

            // Earlier copies are removed first, so refilling never duplicates pieces.
            t.m_pieces.RemoveAll(go => go != null && tableObjects.Contains(go));

            // A kept entry whose id is also shown is listed once, as shown.
            Dictionary<string, KitBuildTabEntry> every = new Dictionary<string, KitBuildTabEntry>();
            List<string> shown = new List<string>();
            foreach (KitBuildTabEntry entry in stagedShown)
            {
                // A duplicate shown id overwrites the earlier entry. Shown entries are not
                // null-checked here, which relies on the rules having accepted them.
                every[entry.Id] = entry;
                shown.Add(entry.Id);
            }
            List<string> keep = new List<string>();
            foreach (KitBuildTabEntry entry in stagedKeep)
                if (entry != null && !every.ContainsKey(entry.Id)) { every[entry.Id] = entry; keep.Add(entry.Id); }

            IReadOnlyList<string> ordered = KitBuildTabRules.TableIds(shown, keep);
            int category = CategoryFor(t);

            shownObjects.Clear();
            tableObjects.Clear();
            foreach (string id in ordered)
            {
                // every holds every id in ordered, as long as TableIds returns only ids drawn from
                // shown and keep.
                GameObject go = EntryObject(every[id]);
                go.GetComponent<Piece>().m_category = (Piece.PieceCategory)category;
                tableObjects.Add(go);
            }
            // shownObjects is filled after the loop, because objects holds each shown id only once
            // EntryObject has run.
            foreach (string id in shown) shownObjects.Add(objects[id]);

            // Appended rather than sorted in.
            t.m_pieces.AddRange(tableObjects);
            ListCategory(t, category);

            HashSet<string> learned = KitBuildMenuAccess.Known(player);
            if (learned != null)
            {
                foreach (GameObject body in tableObjects)
                    known.Learn(learned, body.GetComponent<Piece>().m_name);
                KitBuildMenuAccess.UpdateAvailable(player);
                // Pruning needs the player's known set, so without a player, entries that left the
                // table keep their objects until a later fill.
                Prune();
            }

            selection.Filled();
            Redraw();
        }

        // Every pass reads the player's selection back out of the table, and
        // puts back the tab's remembered selection when it is still available.
        private void Track(PieceTable t, Player player)
        {
            string selected = null;
            if (player != null && player.InPlaceMode() && player.GetBuildTool() == t)
            {
                selected = IdOf(player.GetSelectedPiece());
                string keep = Restore(t, selected);
                // A remembered id is put back only if the player accepts it. Otherwise the id
                // actually selected is reported.
                if (keep != null && player.SetSelectedPiece(PieceOf(keep))) selected = keep;
            }

            if (selected != SelectedId)
            {
                SelectedId = selected;
                Raise(SelectionChanged, selected, "selection");
            }
        }

        private string Restore(PieceTable t, string selected)
        {
            // PieceOf is read twice but both reads give the same result. An id only counts as
            // restorable while its piece is both in the table and available.
            return selection.Track(selected, id => PieceOf(id) != null && t.m_availablePieces.Contains(PieceOf(id)));
        }

        // An entry's object is made once and reused; its name, description and
        // icon follow the entry on every fill.
        private GameObject EntryObject(KitBuildTabEntry entry)
        {
            // The Unity bool check catches an object destroyed outside this class, and a new one
            // is made in its place.
            if (!objects.TryGetValue(entry.Id, out GameObject go) || !go)
            {
                go = new GameObject(KitBuildTabRules.PrefabName(Owner, entry.Id));
                go.transform.SetParent(Holder(), false);

                Piece piece = go.AddComponent<Piece>();
                // No resources: an entry costs nothing.
                piece.m_resources = new Piece.Requirement[0];
                piece.m_canBeRemoved = false;
                piece.m_canRotate = false;

                objects[entry.Id] = go;
                // Lookup depends on this registration, which EntryObject makes the first time for
                // each object.
                Entries[go] = (this, entry.Id);
            }

            Piece ours = go.GetComponent<Piece>();
            ours.m_name = entry.Name;
            ours.m_description = entry.Description;
            ours.m_icon = entry.Icon;
            return go;
        }

        private void Prune()
        {
            List<string> stale = new List<string>();
            foreach (KeyValuePair<string, GameObject> pair in objects)
                if (!pair.Value || !tableObjects.Contains(pair.Value)) stale.Add(pair.Key);
            foreach (string name in stale)
            {
                GameObject go = objects[name];
                objects.Remove(name);
                if (go)
                {
                    Entries.Remove(go);
                    Object.Destroy(go);
                }
            }
        }

        private static Transform Holder()
        {
            if (!holder)
            {
                holder = new GameObject("Cyribex Build Tab Entries");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            return holder.transform;
        }

        // One category for our pieces, chosen once per table: a spare one if
        // there is any, otherwise Misc.
        private int CategoryFor(PieceTable t)
        {
            // The choice is cached per table, so an entry's category never changes while the table
            // lives, even if other mods add pieces.
            if (Categories.TryGetValue(t, out int category)) return category;

            HashSet<int> held = new HashSet<int>();
            foreach (Piece.PieceCategory c in t.m_categories) held.Add((int)c);
            foreach (GameObject go in t.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                // Our own pieces are not counted, so an existing fill does not mark its own
                // category as taken.
                if (piece != null && !Entries.ContainsKey(go)) held.Add((int)piece.m_category);
            }

            int pick = KitBuildTabRules.SpareCategory(held);
            // When nothing is spare the value 0 is used, which the log names Misc. ListCategory
            // then leaves the category list alone.
            category = pick >= 0 ? pick : KitBuildTabRules.Misc;
            Categories[t] = category;
            if (pick >= 0)
                CrucibleUiPlugin.Log?.Info($"Crucible.UI: build tab entries in {t.name} use build category {(Piece.PieceCategory)category}.");
            else
                CrucibleUiPlugin.Log?.Info($"Crucible.UI: {t.name} uses every spare build category; build tab entries share Misc.");
            return category;
        }

        // Listing is driven by occupancy: the category is listed, under the
        // caption, while the table holds any entry, and removed once it holds
        // none. The open category falls back to the first when it goes.
        private void ListCategory(PieceTable t, int category)
        {
            // Category 0 is treated as the table's own Misc and is never added or removed here.
            if (category == KitBuildTabRules.Misc) return;

            Piece.PieceCategory pieceCategory = (Piece.PieceCategory)category;
            bool any = false;
            foreach (GameObject go in t.m_pieces)
                if (go != null && Entries.ContainsKey(go)) { any = true; break; }

            int categoryIndex = t.m_categories.IndexOf(pieceCategory);
            if (any && categoryIndex < 0)
            {
                t.m_categories.Add(pieceCategory);
                // Labels are appended next to categories, which assumes the two lists are
                // index-aligned.
                t.m_categoryLabels.Add(Caption);
            }
            else if (!any && categoryIndex >= 0)
            {
                t.m_categories.RemoveAt(categoryIndex);
                if (categoryIndex < t.m_categoryLabels.Count) t.m_categoryLabels.RemoveAt(categoryIndex);
                // When the selected category is removed, the table falls back to the first
                // category rather than keeping a category that no longer exists.
                if (t.GetSelectedCategory() == pieceCategory && t.m_categories.Count > 0) t.SetCategory(0);
            }
        }

        private void ClearTable()
        {
            if (filledTable != null)
            {
                filledTable.m_pieces.RemoveAll(go => go != null && tableObjects.Contains(go));
                if (Categories.TryGetValue(filledTable, out int c))
                {
                    // tableObjects is emptied before ListCategory, so it sees no entries and
                    // removes the category once the table is clear.
                    tableObjects.Clear();
                    ListCategory(filledTable, c);
                }
            }
            tableObjects.Clear();
            shownObjects.Clear();

            HashSet<string> playerKnown = KitBuildMenuAccess.Known(trackedPlayer);
            if (playerKnown != null)
            {
                // Only names this tab learned are removed from the previous player's known set.
                known.Unlearn(playerKnown);
                KitBuildMenuAccess.UpdateAvailable(trackedPlayer);
            }
            known.Reset();

            if (SelectedId != null)
            {
                SelectedId = null;
                // Clearing the table always reports the selection dropping to null when there was
                // one.
                Raise(SelectionChanged, null, "selection");
            }
        }

        private void DestroyEntries()
        {
            foreach (GameObject go in objects.Values)
                if (go != null) { Entries.Remove(go); Object.Destroy(go); }
            objects.Clear();
        }

        // An entry is learned only into the known set of the player the tab
        // tracks; the stock learn is skipped for every entry.
        internal static bool LearnQuietly(Player player, Piece piece)
        {
            if (!Lookup(piece, out KitBuildTab tab, out _)) return true;
            HashSet<string> known = KitBuildMenuAccess.Known(player);
            if (known != null && player == tab.trackedPlayer) tab.known.Learn(known, piece.m_name);
            // Returning false skips the stock learn for every entry of a live tab, including when
            // the player is not the one tracked.
            return false;
        }

        // Takes the tabs' entry names out of the player's known set before a
        // save, so they are never written; AfterSave puts them back.
        internal static List<(KitBuildTab tab, IReadOnlyList<string> ids)> BeforeSave(Player player)
        {
            List<(KitBuildTab, IReadOnlyList<string>)> withheld = new List<(KitBuildTab, IReadOnlyList<string>)>();
            HashSet<string> known = KitBuildMenuAccess.Known(player);
            if (known == null) return withheld;
            foreach (KitBuildTab tab in All)
                if (player == tab.trackedPlayer)
                    withheld.Add((tab, tab.known.Withdraw(known)));
            return withheld;
        }

        internal static void AfterSave(Player player, List<(KitBuildTab tab, IReadOnlyList<string> ids)> withdrawn)
        {
            HashSet<string> known = KitBuildMenuAccess.Known(player);
            // A null list from a failed BeforeSave restores nothing.
            if (known == null || withdrawn == null) return;
            foreach ((KitBuildTab tab, IReadOnlyList<string> ids) in withdrawn)
                tab.known.Restore(known, ids);
        }

        /// <summary>
        /// This maps an entry object to its tab and id, across all tabs. It is what Lookup reads.
        /// </summary>
        private static readonly Dictionary<GameObject, (KitBuildTab tab, string id)> Entries =
            new Dictionary<GameObject, (KitBuildTab tab, string id)>();
        /// <summary>
        /// Tables are kept as keys until shutdown, so a category chosen once stays the same for
        /// that table.
        /// </summary>
        private static readonly Dictionary<PieceTable, int> Categories = new Dictionary<PieceTable, int>();
    }
}
