/*
 * Opens a modal editor for a list of fixed-width string rows and returns its dialog, or null when
 * there are no headers or no dialog could be created. Open copies the initial rows into private
 * Row objects, and one refresh closure rebuilds the virtual-list model from that list after every
 * add or remove. Bind and retire callbacks create each visible row's cell fields and tear them
 * down again, including their focus entries. Cell edits write straight into the working copies.
 * Apply hands cloned arrays to the caller only after validateRows finds no error, Alternate hands
 * over a clone without checking, and Cancel discards the copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZalraRia.Cyribex.Crucible.UI
{
    ///<summary>Complete editor for fixed-width rows. The smith supplies no generic columns: every
    ///call names its own headers, cell rules, and row rule together. A valid edit may replace the
    ///retained rows; cancel or a malformed edit leaves them untouched. Only visible rows live.</summary>
    public static class KitAlmanacTable
    {
        /// <summary>
        /// Width is the whole row area, RemoveWidth is kept free at each row's right end for its
        /// remove button, and Gap follows every cell.
        /// </summary>
        const float Width = 720f, RemoveWidth = 100f, Gap = 6f;

        /// <summary>
        /// Working copy of one row: Id is unique within one Open call and becomes the virtual-list
        /// key, and Cells holds exactly one non-null string per column once Fit has built it.
        /// </summary>
        private sealed class Row
        {
            internal int Id;
            internal string[] Cells;
        }

        public static KitAlmanacDialog Open(KitWindow parent, string title, IReadOnlyList<string> headers,
            IReadOnlyList<string[]> initial, Func<string, string> cellError, Func<string[], string> rowError,
            Action<IReadOnlyList<string[]>> apply, string addLabel = "Add", string removeLabel = "Remove",
            string alternateLabel = null, Action<IReadOnlyList<string[]>> alternate = null)
        {
            int columns = headers.Count;
            // With no columns there is nothing to lay out, so no dialog is created at all.
            if (columns < 1) return null;
            var dialog = KitAlmanacDialog.Create(parent, title, new Vector2(760f, 560f));
            if (dialog == null) return null;
            int next = 0;
            // Fit copies each initial row, so cell edits never reach the caller's arrays; next
            // keeps counting from here for rows added later.
            List<Row> rows = initial.Select(cells => new Row { Id = next++, Cells = KitAlmanacTable.Fit(cells, columns) }).ToList();
            // The cells share what is left after the remove button and one gap per column; with
            // three columns, (720 - 100 - 18) / 3 gives about 200.7 per cell.
            float cellWidth = (Width - RemoveWidth - Gap * columns) / columns;
            for (int i = 0; i < columns; i++)
                KitAlmanacDialog.Label(dialog.Panel, "Header" + i, headers[i], new Vector2(20f + i * (cellWidth + Gap), -50f),
                    new Vector2(cellWidth, 26f), 14f);
            // Each row's id, not its list index, keeps its identity when rows are removed.
            // The virtual list keeps children bounded.
            var owned = new Dictionary<RectTransform, List<Action>>();
            // The factory makes only an empty container; its fields and button are created when a
            // row is bound to it.
            KitVirtualList list = KitVirtualList.Create(dialog.Panel, "Rows", new Vector2(Width, 350f),
                parentRect =>
                {
                    var child = new GameObject("Row", typeof(RectTransform));
                    child.transform.SetParent(parentRect, false);
                    return (RectTransform)child.transform;
                });
            KitAlmanacDialog.Place(list.Root, new Vector2(20f, -80f), new Vector2(Width, 350f));
            dialog.Own(list.Dispose);
            dialog.Tick += list.Tick;
            TMP_Text errorText = KitAlmanacDialog.Label(dialog.Panel, "Validation", "", new Vector2(20f, -438f), new Vector2(Width, 30f), 14f);
            int revision = 0;
            // Clears a row container before it is reused or released: it drops its selectables
            // from dialog focus, runs the cleanups recorded at bind time, and deactivates its
            // children before Destroy so they disappear in this frame rather than at the end of
            // it.
            Action<RectTransform> retire = rect =>
            {
                foreach (var selectable in rect.GetComponentsInChildren<Selectable>(true)) dialog.Window.Unfocusable(selectable);
                if (owned.TryGetValue(rect, out var ownership))
                {
                    foreach (var cleanup in ownership) cleanup();
                    owned.Remove(rect);
                }
                foreach (Transform child in rect)
                {
                    child.gameObject.SetActive(false); child.name = "retired"; UnityEngine.Object.Destroy(child.gameObject);
                }
            };
            Action refresh = null;
            // Rebuilds the whole model from rows in list order, keyed by each row's id at 40 units
            // high, and passes a revision number that grows on every rebuild.
            refresh = () =>
            {
                var model = new List<KitVirtualRow>();
                foreach (Row row in rows)
                    model.Add(new KitVirtualRow(row.Id.ToString(), 40f, rect =>
                    {
                        // The container may still hold controls from the row it showed before, so
                        // it is cleared before new fields are added.
                        retire(rect);
                        var ownership = new List<Action>(); owned[rect] = ownership;
                        float x = 0f;
                        for (int i = 0; i < columns; i++)
                        {
                            int captured = i;
                            KitTextField field = KitTextField.Create(rect, "Cell" + i, KitFieldMode.Text, new Vector2(x, 0f),
                                new Vector2(cellWidth, 32f), null, null);
                            // A value passes when cellError returns null or empty; with no
                            // cellError every value passes.
                            field.Text = row.Cells[i]; field.Validator = value => string.IsNullOrEmpty(cellError?.Invoke(value));
                            field.Changed += valueChanged =>
                            {
                                // The edit lands in the working copy right away, and the message
                                // shows only the error of the cell that changed last.
                                row.Cells[captured] = valueChanged;
                                errorText.text = cellError?.Invoke(valueChanged) ?? "";
                            };
                            ownership.Add(field.Destroy);
                            x += cellWidth + Gap;
                        }
                        // Removal is by reference, so the ids of the remaining rows stay the same.
                        KitButton.Create(rect, "Remove", removeLabel, () => { rows.Remove(row); refresh(); },
                            new Vector2(Width - RemoveWidth, 0f), new Vector2(RemoveWidth, 32f));
                        // The row's current list position is its focus group, and its cells and
                        // button are ordered within it by the order GetComponentsInChildren
                        // returns them.
                        int index = rows.IndexOf(row);
                        int focus = 0;
                        foreach (var selectable in rect.GetComponentsInChildren<Selectable>())
                            dialog.Window.Focusable(selectable, focus++, index);
                    }, rect => retire(rect)));
                list.SetRows(model, ++revision);
            };
            // Returns the first error found, checking rows in order and each row's cells before
            // its row rule; it returns "" when all pass, including when there are no rows.
            Func<string> validateRows = () =>
            {
                foreach (Row row in rows)
                {
                    foreach (string value in row.Cells)
                    {
                        string bad = cellError?.Invoke(value);
                        if (!string.IsNullOrEmpty(bad)) return bad;
                    }
                    string rowBad = rowError?.Invoke(row.Cells);
                    if (!string.IsNullOrEmpty(rowBad)) return rowBad;
                }
                return "";
            };
            // Cloning keeps the handed-out arrays separate from the working cells.
            Func<IReadOnlyList<string[]>> current = () => rows.Select(row => (string[])row.Cells.Clone()).ToArray();
            Button add = KitButton.Create(dialog.Panel, "Add", addLabel, () =>
                {
                    rows.Add(new Row { Id = next++, Cells = KitAlmanacTable.Fit(Array.Empty<string>(), columns) });
                    refresh();
                },
                new Vector2(20f, -480f), new Vector2(90f, 32f));
            Button alternateButton = null;
            if (alternate != null && !string.IsNullOrEmpty(alternateLabel))
                alternateButton = KitButton.Create(dialog.Panel, "Alternate", alternateLabel, () =>
                    {
                        // The draft is taken before Dispose tears the dialog down, and it goes out
                        // without validation.
                        IReadOnlyList<string[]> draft = current();
                        dialog.Dispose();
                        alternate(draft);
                    }, new Vector2(120f, -480f), new Vector2(140f, 32f));
            Button save = KitButton.Create(dialog.Panel, "Apply", "Apply", () =>
            {
                errorText.text = validateRows();
                // When a check fails, apply is not called and the dialog stays open showing the
                // error.
                if (errorText.text.Length == 0) { apply(current()); dialog.Dispose(); }
            }, new Vector2(515f, -480f), new Vector2(RemoveWidth, 32f));
            Button cancel = KitButton.Create(dialog.Panel, "Cancel", "Cancel", dialog.Dispose,
                new Vector2(Width - 95f, -480f), new Vector2(105f, 32f));
            // The bottom buttons take the focus group after the rows present at open, and slot 1
            // stays empty when there is no alternate button.
            int groups = rows.Count + 1;
            dialog.Window.Focusable(add, 0, groups);
            if (alternateButton != null) dialog.Window.Focusable(alternateButton, 1, groups);
            dialog.Window.Focusable(save, 2, groups);
            dialog.Window.Focusable(cancel, 3, groups);
            refresh();
            return dialog;
        }

        /// <summary>
        /// Pads short rows and drops surplus cells, with null becoming ""; for example, ["a", null]
        /// with three columns gives ["a", "", ""].
        /// </summary>
        private static string[] Fit(IReadOnlyList<string> cells, int columns)
        {
            string[] row = new string[columns];
            for (int i = 0; i < columns; i++) row[i] = i < cells.Count ? cells[i] ?? "" : "";
            return row;
        }
    }
}
