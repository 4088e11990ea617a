/*
 * Adds an extra tab to a native button row by cloning a template button, replacing its click
 * event, removing its Localize components and setting the caption. A static registry links all
 * tabs: selecting one deselects other registered tabs in the same row, and clicking any of the
 * row's direct-child buttons deselects this one. HasSelected reports a visible selected tab for a
 * row. Refresh places registered tabs after the row's last active native button, and Dispose
 * unregisters the tab, removes its listeners and retires the clone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>Isolated native row tab. It clones only the row's own button, keeps that row's component/event list,
    /// and owns no category, query, key, filter, state, or inventory policy.</summary>
    public sealed class KitGameTab : IDisposable
    {
        private static readonly System.Collections.Generic.List<KitGameTab> registered
            = new System.Collections.Generic.List<KitGameTab>();

        /// <summary>Row with an explicit Crucible tab open, for the owning surface's own admission.</summary>
        internal static bool HasSelected(RectTransform row)
        {
            // The tab's button must be active in the hierarchy, so a selected tab in a hidden row
            // does not count.
            return row != null && registered.Exists(tab => tab.row == row && tab.Selected
                && tab.Button != null && tab.Button.gameObject.activeInHierarchy);
        }

        private readonly RectTransform row;
        private readonly Action onSelected;
        /// <summary>
        /// Listeners added to sibling buttons are kept so Dispose can remove exactly these.
        /// </summary>
        private readonly List<(Button Button, UnityAction Listener)> listeners = new List<(Button, UnityAction)>();
        private bool disposed, blocked;
        public Button Button { get; }
        public bool Selected { get; private set; }

        internal KitGameTab(RectTransform row, Button template, string name, string caption, Action onSelected)
        {
            this.row = row;
            this.onSelected = onSelected;
            GameObject tab = UnityEngine.Object.Instantiate(template.gameObject, row);
            // A fresh click event drops the template's serialized handlers, so clicking the clone
            // runs only the listener added below.
            tab.name = name; Button = tab.GetComponent<Button>(); Button.onClick = new Button.ButtonClickedEvent();
            // All Localize components are destroyed before the caption is written, leaving the
            // clone with none.
            foreach (Localize localize in tab.GetComponentsInChildren<Localize>(true))
                UnityEngine.Object.Destroy(localize);
            TMPro.TMP_Text label = tab.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null) label.text = caption ?? "";
            Button.onClick.AddListener(() =>
            {
                // Clicks are ignored after Dispose, while blocked, or when already selected. The
                // tab is selected before the callback, and a callback exception is logged, not
                // rethrown.
                if (disposed || blocked || Selected) return;
                Select(true);
                try { onSelected?.Invoke(); }
                catch (Exception e) { CrucibleUiPlugin.Log?.Warning(
                    "The " + caption + " tab failed to open (" + e.GetType().Name + "). Report it with this log."); }
            });
            // Only direct children of the row count; each gets a deselect listener recorded for
            // Dispose.
            foreach (Button sibling in row.GetComponentsInChildren<Button>(true))
            {
                if (sibling == Button || sibling.transform.parent != row) continue;
                UnityAction listener = () => Select(false);
                sibling.onClick.AddListener(listener); listeners.Add((sibling, listener));
            }
            registered.Add(this); Refresh();
        }

        public void Select(bool selected)
        {
            if (disposed) return;
            // A row holds exactly one open tab: selecting this one deselects any peer already open.
            if (selected)
                foreach (KitGameTab peer in registered)
                    if (peer != this && peer.row == row) peer.Select(false);
            // The tab stays non-interactable while selected or blocked, so it cannot be clicked
            // again.
            Selected = selected; Button.interactable = !selected && !blocked;
        }
        public void Block(BlockedOption option) {
            // A null option unblocks.
            blocked = option != null && !option.Allowed;
            KitButton.Block(Button, option, true);
            Button.interactable = !Selected && !blocked; }
        public void Refresh()
        {
            if (disposed || Button == null) return;
            // Rows may be empty at construct time and fill once the list repopulates; re-measure the stride and
            // re-place the active tabs after the row's own buttons.
            // Only the row's own buttons are measured; this registry's tabs are placed after them.
            var siblings = new List<RectTransform>();
            // Native buttons are direct children with a Button that no registered tab of this row
            // owns.
            foreach (Transform child in row)
                if (child.GetComponent<Button>() != null && child is RectTransform rect && !registered.Exists(tab =>
                    tab.row == row && tab.Button != null && tab.Button.transform == child))
                    siblings.Add(rect);
            if (siblings.Count == 0) return;
            // The stride is the offset between the first two native buttons, or one button's width
            // when there is only one. For example, buttons at x 0 and 110 give (110, 0). Under 1
            // unit, it falls back to the last button's width.
            Vector2 stride = siblings.Count > 1
                ? siblings[1].anchoredPosition - siblings[0].anchoredPosition
                : new Vector2(siblings[0].rect.width, 0f);
            if (stride.sqrMagnitude < 1f) stride = new Vector2(siblings[siblings.Count - 1].rect.width, 0f);
            // With no active native button there is no anchor, so tabs are left where they are.
            RectTransform last = siblings.FindLast(rect => rect.gameObject.activeSelf);
            if (last == null) return;
            Vector2 anchor = last.anchoredPosition;
            // Each active registered tab, in child order, goes one stride past the one before.
            foreach (Transform child in row)
            {
                if (!child.gameObject.activeSelf || !registered.Exists(tab =>
                    tab.row == row && tab.Button != null && tab.Button.transform == child)) continue;
                anchor += stride; ((RectTransform)child).anchoredPosition = anchor;
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (disposed) return; disposed = true; registered.Remove(this);
            foreach (var pair in listeners) if (pair.Button != null) pair.Button.onClick.RemoveListener(pair.Listener);
            listeners.Clear();
            if (Button != null) KitUnity.Retire(Button.gameObject);
        }
    }
}
