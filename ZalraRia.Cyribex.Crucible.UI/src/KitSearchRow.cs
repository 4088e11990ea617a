/*
 * Builds a search row, made of a text field and optional icon buttons, as the list's next sibling
 * and splits space between the row and the list on each Tick. Attach creates the row hidden at the
 * list's position and width. It gives up and returns null when the list is unsuitable or the field
 * cannot be made. Tick sets visibility and asks KitListShrink for the row and list rectangles. It
 * writes the list only when told to, raises ListWritten, and re-lays out the field and buttons
 * while shown. Detach ticks hidden before destroying, so the list's hidden-state geometry is
 * written first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // One button a search row shows.
    public sealed class KitSearchButton
    {
        /// <summary>
        /// Appended to the row's name to name this button's object.
        /// </summary>
        public string Id;
        public KitGlyph Glyph;
        public string Topic = "";
        public string Tip = "";
        public System.Action<KitClickKind> Click;
    }

    // A one-line search row docked beside a list; the list gives up its height to it while the row is shown.
    // The list must be anchored top-left with a top-left pivot, or the row is not attached.
    public sealed class KitSearchRow
    {
        public RectTransform Row { get; }
        public RectTransform List { get; }
        public KitTextField Field { get; }
        public IReadOnlyList<KitIconButton> Buttons => buttons;
        public bool ClearOnClose { get; set; }
        public bool Shown => Row != null && Row.gameObject.activeSelf;

        // Fires when the list's position and size were rewritten.
        public event Action<Vector2> ListWritten;

        /// <summary>
        /// Computes the row and list rectangles on each Tick from the list's current rectangle and
        /// the show flag.
        /// </summary>
        private readonly KitListShrink shrink = new KitListShrink();
        private readonly List<KitIconButton> buttons = new List<KitIconButton>();

        private KitSearchRow(RectTransform row, RectTransform list, KitTextField field)
        {
            Row = row;
            List = list;
            Field = field;
        }

        public static KitSearchRow Attach(RectTransform list, string name, IList<KitSearchButton> buttons, KitLatch latch, string placeholder = null)
        {
            // A latch that has already failed makes each later Attach return null at once.
            if (!CrucibleUiPlugin.Active || latch == null || latch.Failed) return null;
            if (list == null || list.parent == null || !TopLeft(list))
            {
                // The warning is logged only when Fail returns true.
                if (latch.Fail()) CrucibleUiPlugin.Log?.Warning("Crucible.UI: search row " + name
                    + ": the list was not found or is not top-left anchored; the row is off for this session");
                return null;
            }

            GameObject rowObject = new GameObject(name, typeof(RectTransform));
            // Uses the list's layer, so the row renders and receives input with the list.
            rowObject.layer = list.gameObject.layer;
            RectTransform row = (RectTransform)rowObject.transform;
            row.SetParent(list.parent, false);
            // Sits directly after the list among its siblings, so the row draws over it.
            row.SetSiblingIndex(list.GetSiblingIndex() + 1);
            row.pivot = new Vector2(0f, 1f);
            row.anchorMax = row.anchorMin = new Vector2(0f, 1f);
            row.anchoredPosition = list.anchoredPosition;
            row.sizeDelta = new Vector2(list.sizeDelta.x, KitSearchLayout.Height);

            // A null button list counts as zero buttons, which leaves the field the row's full
            // width as KitSearchLayout computes it.
            int count = buttons != null ? buttons.Count : 0;
            KitTextField field = KitTextField.Create(row, name + "_field", KitFieldMode.Search, Vector2.zero,
                new Vector2(KitSearchLayout.FieldWidth(row.sizeDelta.x, count), KitSearchLayout.Height), placeholder);
            if (field == null)
            {
                // The row is retired when its field fails, so no half-built row is left.
                KitUnity.Retire(rowObject);
                return null;
            }

            KitSearchRow searchRow = new KitSearchRow(row, list, field);
            for (int i = 0; i < count; i++)
            {
                KitSearchButton entry = buttons[i];
                KitIconButton iconButton = KitIconButton.Create(row, name + "_" + entry.Id, entry.Glyph,
                    new Vector2(KitSearchLayout.ButtonX(row.sizeDelta.x, i), KitSearchLayout.ButtonY),
                    KitSearchLayout.Button, entry.Click);
                // A button that fails to build is skipped. Layout positions buttons by their index
                // in Buttons, so the buttons after a skipped one take earlier slots on the next
                // shown Tick.
                if (iconButton == null) continue;
                // The tooltip is attached only when Tip is non-empty; Topic is used only alongside
                // it.
                if (!string.IsNullOrEmpty(entry.Tip)) iconButton.Tooltip(entry.Topic, entry.Tip);
                searchRow.buttons.Add(iconButton);
            }
            // Created hidden; the first Tick(true) shows it.
            rowObject.SetActive(false);
            return searchRow;
        }

        public void Tick(bool show)
        {
            if (Row == null || List == null) return;
            // SetActive is called only when the state actually changes.
            if (Row.gameObject.activeSelf != show) Row.gameObject.SetActive(show);

            KitShrinkResult grant = shrink.Apply(KitUnity.Vector(List.anchoredPosition), KitUnity.Vector(List.sizeDelta),
                show, KitSearchLayout.Lost, KitSearchLayout.Height);
            Row.anchoredPosition = KitUnity.Vector(grant.RowPosition);
            Row.sizeDelta = KitUnity.Vector(grant.RowSize);
            // When Write is false, the list's rectangle is left as it is and ListWritten does not
            // fire.
            if (grant.Write)
            {
                List.anchoredPosition = KitUnity.Vector(grant.ListPosition);
                List.sizeDelta = KitUnity.Vector(grant.ListSize);
                // A handler exception is logged and swallowed, so Tick still goes on to Layout.
                try { ListWritten?.Invoke(List.sizeDelta); }
                catch (Exception e) { CrucibleUiPlugin.Log?.Error($"Crucible.UI: search row {Row.name} list size handler failed: {e}"); }
            }
            // Layout uses the width just granted to the row, and runs only while shown.
            if (show) Layout(grant.RowSize.X);
        }

        // Called by the host when the sheet closes.
        public void Closed()
        {
            if (ClearOnClose) Field?.Clear();
        }

        // Focuses the box through the text field's own path.
        public KitKeyboardOutcome Focus()
        {
            if (!Shown || Field == null) return KitKeyboardOutcome.Unavailable;
            return Field.Focus();
        }

        public void Detach()
        {
            // Ticks hidden before teardown, so the shrink result for the hidden state is written
            // to the list.
            if (List != null && Row != null) Tick(false);
            Field?.Destroy();
            if (Row != null) KitUnity.Retire(Row.gameObject);
        }

        private void Layout(float width)
        {
            // Recomputes the field width for the current number of buttons at the row's width.
            if (Field?.Rect != null) Field.Rect.sizeDelta = new Vector2(KitSearchLayout.FieldWidth(width, buttons.Count), KitSearchLayout.Height);
            for (int i = 0; i < buttons.Count; i++)
            {
                // Buttons whose Unity object is gone are skipped.
                if (buttons[i]?.Button == null) continue;
                RectTransform holder = (RectTransform)buttons[i].Button.transform;
                holder.anchoredPosition = new Vector2(KitSearchLayout.ButtonX(width, i), KitSearchLayout.ButtonY);
            }
        }

        private static bool TopLeft(RectTransform rect)
        {
            Vector2 topLeft = new Vector2(0f, 1f);
            // Anchors and pivot must both equal (0, 1); any other setting fails the check.
            return rect.anchorMin == topLeft && rect.anchorMax == topLeft && rect.pivot == topLeft;
        }
    }
}
