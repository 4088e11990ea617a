/*
 * Edits an ordered list of strings in a dialog. Each item carries an id, and RefreshList rebuilds
 * every row descriptor and passes them to the virtual list with a rising revision. Each row shows
 * an editor plus Up, Down and Remove buttons that change the items list and refresh. Edits write
 * straight into the Item objects, but the caller sees nothing until Apply runs validate over every
 * value. Apply shows the first error message, and calls apply with the values in order and closes
 * only when none fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>Native-validated ordered string list using the shared virtual pager.</summary>
public static class KitAlmanacList
{
    /// <summary>
    /// Mutable holder so edit callbacks captured by a row change the value in place; Id comes from
    /// the next counter and is unique within one dialog.
    /// </summary>
    sealed class Item
    {
        internal int Id;
        internal string Value;
    }

    public static void Open(
        KitWindow parent,
        string title,
        IReadOnlyList<string> initial,
        Func<string, string> validate,
        Action<IReadOnlyList<string>> apply,
        Func<KitWindow, RectTransform, string, Action<string>, Action> editor = null)
    {
        var dialog = KitAlmanacDialog.Create(parent, title, new Vector2(700f, 520f));
        if (dialog == null) return;
        int next = 0;
        int revision = 0;
        var items = initial.Select(value => new Item { Id = next++, Value = value }).ToList();
        // Cleanup action per row rect, from the custom editor or the inline field, run when the
        // rect is retired.
        var owned = new Dictionary<RectTransform, Action>();
        var list = KitVirtualList.Create(dialog.Panel, "Items", new Vector2(660f, 360f),
            parentRect =>
            {
                var go = new GameObject("Item", typeof(RectTransform));
                go.transform.SetParent(parentRect, false);
                return (RectTransform)go.transform;
            });
        KitAlmanacDialog.Place(list.Root, new Vector2(20f, -55f), new Vector2(660f, 360f));
        dialog.Own(list.Dispose);
        dialog.Tick += list.Tick;
        var error = KitAlmanacDialog.Label(dialog.Panel, "Validation", "", new Vector2(20f, -420f), new Vector2(650f, 30f), 14f);

        // Serves both as the unbind callback and as the first step of binding, so a rect is
        // emptied before new controls go in; children are deactivated and renamed because Destroy
        // waits for the end of the frame.
        void Retire(RectTransform rect)
        {
            foreach (var selectable in rect.GetComponentsInChildren<Selectable>(true)) dialog.Window.Unfocusable(selectable);
            if (owned.TryGetValue(rect, out var dispose))
            {
                dispose();
                owned.Remove(rect);
            }
            foreach (Transform child in rect)
            {
                child.gameObject.SetActive(false);
                child.name = "retired";
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
        void RefreshList()
        {
            var rows = new List<KitVirtualRow>();
            foreach (var item in items)
            {
                // The row key is the item id, not its position, so a moved item keeps its key.
                rows.Add(new KitVirtualRow(item.Id.ToString(), 44f, rect =>
                    {
                        Retire(rect);
                        // A supplied editor receives the window, rect, current value and a setter,
                        // and returns the action that disposes it.
                        if (editor != null)
                            owned[rect] = editor(dialog.Window, rect, item.Value, value => item.Value = value);
                        else if (item.Value.Length > KitInputLayout.TextLength || item.Value.IndexOfAny(new[] { '\n', '\r', '\t' }) >= 0)
                            KitButton.Create(rect, "Value", KitText.Text("edit_text", CrucibleUiPlugin.Language),
                                () => KitAlmanacTextEditor.Open(dialog.Window, "Item", item.Value, validate,
                                    text => item.Value = text, false), Vector2.zero, new Vector2(410f, 32f));
                        else
                        {
                            var field = KitTextField.Create(rect, "Value", KitFieldMode.Text, Vector2.zero, new Vector2(410f, 32f));
                            field.Text = item.Value;
                            // A value counts as valid when validate returns null or empty; only an
                            // edit that ends with Commit stores the text.
                            field.Validator = value => string.IsNullOrEmpty(validate(value));
                            field.Ended += edit => { if (edit.Commit) item.Value = edit.Text; };
                            owned[rect] = field.Destroy;
                        }
                        KitButton.Create(rect, "Up", "↑", () => Move(item, -1), new Vector2(420f, 0f), new Vector2(48f, 32f));
                        KitButton.Create(rect, "Down", "↓", () => Move(item, 1), new Vector2(475f, 0f), new Vector2(48f, 32f));
                        KitButton.Create(rect, "Remove", "Remove", () =>
                        {
                            items.Remove(item);
                            RefreshList();
                        }, new Vector2(530f, 0f), new Vector2(100f, 32f));
                        // The focus row is the item's current index, and each selectable in the
                        // row takes the next cell in hierarchy order.
                        int index = items.IndexOf(item);
                        int cell = 0;
                        foreach (var selectable in rect.GetComponentsInChildren<Selectable>())
                            dialog.Window.Focusable(selectable, cell++, index);
                    }, Retire));
            }
            list.SetRows(rows, ++revision);
        }
        void Move(Item item, int delta)
        {
            int source = items.IndexOf(item);
            // Clamping makes Up on the first item or Down on the last a no-op, e.g. source 0 with
            // delta -1 gives target 0 and returns.
            int target = Mathf.Clamp(source + delta, 0, items.Count - 1);
            if (source == target) return;
            items.RemoveAt(source);
            items.Insert(target, item);
            RefreshList();
        }
        KitButton.Create(dialog.Panel, "Add", "Add", () =>
        {
            // New items start empty, and Apply will accept the list only if validate passes the
            // empty string.
            items.Add(new Item { Id = next++, Value = "" });
            RefreshList();
        }, new Vector2(20f, -470f), new Vector2(90f, 32f));
        var applyButton = KitButton.Create(dialog.Panel, "Apply", "Apply", () =>
        {
            // Only the first non-empty message is shown; an empty text means every value passed.
            error.text = items.Select(item => validate(item.Value)).FirstOrDefault(m => !string.IsNullOrEmpty(m)) ?? "";
            if (error.text.Length == 0) { apply(items.Select(item => item.Value).ToArray()); dialog.Dispose(); }
        }, new Vector2(460f, -470f), new Vector2(100f, 32f));
        var cancel = KitButton.Create(dialog.Panel, "Cancel", "Cancel", dialog.Dispose, new Vector2(575f, -470f), new Vector2(105f, 32f));
        // Apply and Cancel use row items.Count + 1 as counted when the dialog opens; later adds or
        // removes do not change it.
        dialog.Window.Focusable(applyButton, 0, items.Count + 1);
        dialog.Window.Focusable(cancel, 1, items.Count + 1);
        RefreshList();
    }
}
