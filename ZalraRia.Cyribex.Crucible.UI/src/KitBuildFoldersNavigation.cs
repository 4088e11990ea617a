/*
 * Sets explicit Unity UI navigation for the folder controls, laid out as a grid: column 0 holds
 * the new-folder button at row 0 and the folder rows at rows 1 to n, and row 0 holds the crumbs in
 * columns 1 onward. Each navigation that is overwritten is recorded with both its previous and its
 * applied value, so RestoreFolderNavigation puts back only the fields nothing else has changed
 * since. Focus is remembered by folder id before a redraw and selected again afterwards. Vanilla
 * controls that pointed at the hidden show-all button are redirected into the folder column.
 * NativeFolderNavigation re-applies all of this for the active instance when it is handed the menu
 * that instance owns.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Gamepad and keyboard navigation for the folder strip.
    /// </summary>
    public sealed partial class KitBuildFolders
    {
        /// <summary>
        /// Per control, the navigation it had before this view touched it and the navigation this
        /// view wrote.
        /// </summary>
        private readonly Dictionary<Selectable, (Navigation Previous, Navigation Applied)> folderNavigation =
            new Dictionary<Selectable, (Navigation Previous, Navigation Applied)>();
        /// <summary>
        /// Grid position of each folder control, filled in ConfigureFolderNavigation and emptied on
        /// restore.
        /// </summary>
        private readonly Dictionary<GridCell, Selectable> folderControls = new Dictionary<GridCell, Selectable>();
        private Player navigationActor;
        /// <summary>
        /// Player and session seen on the last Tick; a change to either drops the navigation and
        /// forces a redraw.
        /// </summary>
        private long navigationSession = -1;

        private KitFolderTarget RenameTarget()
        {
            // Keyboard and gamepad hosts strand a hovered pointer behind modal navigation.
            KitFolderTarget focused = EventSystem.current?.currentSelectedGameObject
                ?.GetComponentInParent<KitFolderTarget>();
            // The focused control wins when a gamepad is active or nothing is hovered; otherwise
            // the hovered row, which the caller still checks for ownership.
            if (focused != null && focused.Panel == this && (CyribexInput.GamepadActive || KitFolderTarget.Hovered == null))
            {
                return focused;
            }
            return KitFolderTarget.Hovered;
        }

        private bool rememberedCreate;
        private bool rememberedCrumb;
        /// <summary>
        /// rememberedCrumb tells a breadcrumb apart from a folder row with the same id, so focus
        /// returns to the same kind of control.
        /// </summary>
        private string rememberedFolder;

        private void RememberNavigationFocus()
        {
            GameObject current = EventSystem.current?.currentSelectedGameObject;
            // With nothing selected, the earlier memory is kept rather than cleared.
            if (current == null)
            {
                return;
            }
            if (create != null && current == create.gameObject)
            {
                rememberedCreate = true;
                rememberedFolder = null;
                return;
            }
            KitFolderTarget target = current.GetComponentInParent<KitFolderTarget>();
            // A selection outside this view's folder controls clears the memory.
            if (target == null || target.Panel != this || target.Line == null)
            {
                rememberedFolder = null;
                rememberedCreate = false;
                return;
            }
            rememberedCreate = false;
            rememberedFolder = target.Line.Id;
            // The control counts as a crumb when it lies under the strip.
            rememberedCrumb = strip != null && current.transform.IsChildOf(strip);
        }

        private void TickFolderNavigation()
        {
            Player actor = Player.m_localPlayer;
            long session = Plugin.Session.Generation;
            // Drops the wiring when the player or session changes, because the controls may now
            // belong to a different context.
            if (actor != navigationActor || session != navigationSession)
            {
                ClearFolderNavigation();
                dirty = true;
            }
            navigationActor = actor;
            navigationSession = session;
        }

        private void RestoreFolderNavigation()
        {
            // Fields are restored one by one, and only where the current value still equals the
            // applied one; e.g. if vanilla later pointed selectOnUp elsewhere, that value stays.
            foreach (KeyValuePair<Selectable, (Navigation Previous, Navigation Applied)> saved in folderNavigation)
            {
                // Destroyed controls are skipped.
                if (saved.Key == null)
                {
                    continue;
                }
                Navigation current = saved.Key.navigation;
                Navigation previous = saved.Value.Previous;
                Navigation applied = saved.Value.Applied;
                if (current.mode == applied.mode) { current.mode = previous.mode; }
                if (current.selectOnUp == applied.selectOnUp) { current.selectOnUp = previous.selectOnUp; }
                if (current.selectOnDown == applied.selectOnDown) { current.selectOnDown = previous.selectOnDown; }
                if (current.selectOnLeft == applied.selectOnLeft) { current.selectOnLeft = previous.selectOnLeft; }
                if (current.selectOnRight == applied.selectOnRight) { current.selectOnRight = previous.selectOnRight; }
                saved.Key.navigation = current;
            }
            folderNavigation.Clear();
            folderControls.Clear();
        }

        private void ClearFolderNavigation()
        {
            // Clears the selection when it sits on one of this view's controls, so focus does not
            // stay on objects that are about to be hidden or rewired.
            GameObject current = EventSystem.current?.currentSelectedGameObject;
            if (current != null && ((create != null && current == create.gameObject) ||
                current.GetComponentInParent<KitFolderTarget>()?.Panel == this))
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
            RestoreFolderNavigation();
            rememberedFolder = null;
            rememberedCreate = false;
        }

        private void WriteNavigation(Selectable control, Navigation next)
        {
            if (control == null)
            {
                return;
            }
            // ConfigureFolderNavigation restores first and skips controls already recorded, so
            // each control is written at most once per pass and Previous holds its value from
            // before this view.
            folderNavigation[control] = (control.navigation, next);
            control.navigation = next;
        }

        private static bool UsableFolderControl(Selectable control) =>
            control != null && control.gameObject.activeInHierarchy && control.IsInteractable();

        private void ConfigureFolderNavigation()
        {
            // Runs only after a draw has finished; while dirty, the controls are about to be
            // replaced.
            if (!Showing || strip == null || dirty)
            {
                return;
            }

            RestoreFolderNavigation();
            if (create != null)
            {
                folderControls[new GridCell(0, 0)] = create;
            }
            for (int i = 0; i < rows.Count && i < buttons.Count; i++)
            {
                if (buttons[i] != null)
                {
                    folderControls[new GridCell(0, i + 1)] = buttons[i].GetComponent<Button>();
                }
            }
            for (int i = 0; i < crumbs.Count; i++)
            {
                if (crumbs[i] != null)
                {
                    folderControls[new GridCell(i + 1, 0)] = crumbs[i];
                }
            }
            // The grid has crumbs+1 columns and rows+1 rows, at least 1 each, e.g. 3 rows and 2
            // crumbs give 3 by 4; a cell counts only if its control is active and interactable.
            GridNavigator grid = new GridNavigator(
                Math.Max(1, crumbs.Count + 1), Math.Max(1, rows.Count + 1),
                cell => folderControls.TryGetValue(cell, out Selectable control) && UsableFolderControl(control));

            // Returns null when the grid does not move out of cell, so the fallbacks below apply.
            Selectable FolderFrom(GridCell cell, GridCell direction)
            {
                GridCell next = grid.Move(cell, direction);
                return next != cell && folderControls.TryGetValue(next, out Selectable control) ? control : null;
            }

            // The first active, interactable piece button is where navigation leaves the folders
            // toward the grid.
            RectTransform cards = Field<RectTransform>("m_pieceButtonsContainer");
            Selectable card = null;
            if (cards != null)
            {
                foreach (Button button in cards.GetComponentsInChildren<Button>(false))
                {
                    if (UsableFolderControl(button))
                    {
                        card = button;
                        break;
                    }
                }
            }

            Selectable search = Field<Selectable>("m_searchField");
            foreach (KeyValuePair<GridCell, Selectable> pair in folderControls)
            {
                if (pair.Value == null)
                {
                    continue;
                }
                GridCell cell = pair.Key;
                Navigation navigation = pair.Value.navigation;
                navigation.mode = Navigation.Mode.Explicit;
                // Up off the top goes to the search field; down off the end goes to a piece only
                // from crumbs (X > 0), so the bottom folder row stops there; left never leaves the
                // folders.
                navigation.selectOnUp = FolderFrom(cell, new GridCell(0, -1)) ?? search;
                navigation.selectOnDown = FolderFrom(cell, new GridCell(0, 1)) ?? (cell.X > 0 ? card : null);
                navigation.selectOnLeft = FolderFrom(cell, new GridCell(-1, 0));
                navigation.selectOnRight = FolderFrom(cell, new GridCell(1, 0)) ?? card;
                WriteNavigation(pair.Value, navigation);
                // The focus component is added once per control and pointed at this view on each
                // pass.
                KitFolderNavigationFocus focus = pair.Value.GetComponent<KitFolderNavigationFocus>();
                if (focus == null) focus = pair.Value.gameObject.AddComponent<KitFolderNavigationFocus>();
                focus.Owner = this;
            }

            // Vanilla controls are sent back to the current folder's row, or to the new-folder
            // button when no row is current.
            Selectable returnControl = create;
            for (int i = 0; i < rows.Count && i < buttons.Count; i++)
            {
                if (rows[i].Current && buttons[i] != null)
                {
                    returnControl = buttons[i].GetComponent<Button>();
                    break;
                }
            }
            BuildUiTagButton showAll = Field<BuildUiTagButton>("m_showAllTagsButton");
            Selectable all = showAll != null ? showAll.GetComponent<Selectable>() : null;
            // Vanilla links to the hidden show-all button would lead nowhere, so they are
            // redirected; recording them lets RestoreFolderNavigation point them back.
            if (returnControl != null && all != null)
            {
                foreach (Selectable native in menu.GetComponentsInChildren<Selectable>(false))
                {
                    if (folderNavigation.ContainsKey(native) || native == all)
                    {
                        continue;
                    }
                    Navigation navigation = native.navigation;
                    bool changed = false;
                    if (navigation.selectOnLeft == all) { navigation.selectOnLeft = returnControl; changed = true; }
                    if (navigation.selectOnRight == all) { navigation.selectOnRight = returnControl; changed = true; }
                    if (navigation.selectOnUp == all) { navigation.selectOnUp = returnControl; changed = true; }
                    if (navigation.selectOnDown == all) { navigation.selectOnDown = returnControl; changed = true; }
                    if (changed)
                    {
                        WriteNavigation(native, navigation);
                    }
                }
            }

            if (rememberedCreate && create != null)
            {
                SelectFolderControl(create);
            }
            else if (rememberedFolder != null)
            {
                Selectable restored = null;
                foreach (KeyValuePair<GridCell, Selectable> pair in folderControls)
                {
                    KitFolderTarget target = pair.Value != null ? pair.Value.GetComponent<KitFolderTarget>() : null;
                    if (target != null && target.Line != null && target.Line.Id == rememberedFolder &&
                        (pair.Key.X > 0) == rememberedCrumb)
                    {
                        restored = pair.Value;
                        break;
                    }
                }
                // When the remembered folder no longer exists, focus falls back to the return
                // control.
                SelectFolderControl(restored ?? returnControl);
            }
            // The memory is used once and then cleared.
            rememberedFolder = null;
            rememberedCreate = false;
        }

        private static void SelectFolderControl(Selectable control)
        {
            if (UsableFolderControl(control) && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(control.gameObject);
            }
        }

        internal void FolderControlFocused(Selectable control)
        {
            if (!Showing || control == null || TextInput.IsVisible())
            {
                return;
            }
            // Only controls inside the tag list's scroll content, i.e. the rows and the new-folder
            // button, are scrolled into view; crumbs are not.
            ScrollRect scroll = Field<ScrollRect>("m_tagListScrollRect");
            if (scroll != null && control.transform.IsChildOf(scroll.content) && FocusScroll != null)
            {
                Safe(() =>
                {
                    // Layout is updated first, so vanilla's scroll helper sees current positions.
                    Canvas.ForceUpdateCanvases();
                    FocusScroll.Invoke(null, new object[] { control.transform as RectTransform, scroll });
                });
            }
        }

        internal static void NativeFolderNavigation(BuildUi nativeMenu)
        {
            // Ignored unless the menu is the one owned by the active, showing instance.
            if (active == null || active.menu != nativeMenu || !active.Showing)
            {
                return;
            }
            active.RememberNavigationFocus();
            active.ConfigureFolderNavigation();
        }
    }
}
