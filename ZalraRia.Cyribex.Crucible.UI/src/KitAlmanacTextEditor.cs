/*
 * Opens single-text edit dialogs and a confirmation dialog on a KitAlmanacMultiline editor. Every
 * change, the initial text and the Save press pass through one validateEditor closure, which
 * writes the validator's result, or an exception's message, into the label. Save goes ahead only
 * when that label is empty, and the dialog owns the editor so that disposing the dialog disposes
 * the editor.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Optional extras: Highlight goes to the editor's overlay, and Extra receives the current text
    /// and a callback that replaces it; the Extra button appears only when both Extra and
    /// ExtraLabel are set.
    /// </summary>
    public sealed class KitTextEditorOptions
    {
        public Func<string, string> Highlight { get; set; }
        public string ExtraLabel { get; set; }
        public Action<string, Action<string>> Extra { get; set; }
    }

    ///<summary>The independent plain codex editor. It validates one complete replacement and saves only
    ///when requested.</summary>
    public static class KitAlmanacTextEditor
    {
        /// <summary>
        /// Same dialog with no highlight and no extra button.
        /// </summary>
        public static KitAlmanacDialog Open(KitWindow parent, string title, string initial, Func<string, string> validate,
            Action<string> save, bool readOnly = false) =>
            Open(parent, title, initial, validate, save, readOnly, null);

        public static KitAlmanacDialog Open(KitWindow parent, string title, string initial, Func<string, string> validate,
            Action<string> save, bool readOnly, KitTextEditorOptions options)
        {
            var dialog = KitAlmanacDialog.Create(parent, title, new Vector2(760f, 560f));
            if (dialog == null) return null;
            var message = KitAlmanacDialog.Label(dialog.Panel, "Validation", "", new Vector2(20f, -470f), new Vector2(720f, 32f), 14f);
            // Highlighting is only a read-only decoration, which keeps the editable string exact.
            KitAlmanacMultiline editor = null;
            // A validator that throws is shown as an error message like any other, so the dialog
            // stays usable.
            Action<string> validateEditor = value =>
            {
                try { message.text = validate?.Invoke(value) ?? ""; }
                catch (Exception exception) { message.text = exception.GetBaseException().Message; }
            };
            editor = KitAlmanacMultiline.Create(dialog.Panel, "Text", new Vector2(20f, -58f), new Vector2(720f, 400f),
                initial, validateEditor);
            editor.Highlight = options?.Highlight;
            // SetUsable keeps the input interactable and only toggles its read-only flag, so
            // read-only text can still be focused.
            editor.SetUsable(!readOnly);
            dialog.TypingField = () => editor.Focused; dialog.Own(editor.Dispose);
            // Validates the starting text so an existing problem shows before any edit.
            validateEditor(initial);
            Button extra = null;
            // The replace callback does nothing in read-only mode; assigning Input.text, unlike
            // the Text setter, goes through the change event, so the new text is validated.
            if (options?.Extra != null && !string.IsNullOrEmpty(options.ExtraLabel))
                extra = KitButton.Create(dialog.Panel, "Extra", options.ExtraLabel, () =>
                    options.Extra(editor.Text, value => { if (!readOnly) editor.Input.text = value ?? ""; }),
                    new Vector2(20f, -510f), new Vector2(140f, 32f));
            Button primary = KitButton.Create(dialog.Panel, "Save", "Save", () =>
            {
                // Validates the current text again; if save throws, the dialog stays open and
                // shows the innermost exception's message.
                validateEditor(editor.Text); if (message.text.Length != 0) return;
                try { save?.Invoke(editor.Text); dialog.Dispose(); }
                catch (Exception exception) { message.text = exception.GetBaseException().Message; }
            }, new Vector2(540f, -510f), new Vector2(90f, 32f));
            primary.interactable = !readOnly;
            Button cancel = KitButton.Create(dialog.Panel, "Cancel", "Cancel", dialog.Dispose, new Vector2(640f, -510f), new Vector2(100f, 32f));
            // The editor sits alone in group 0; Save, Cancel and the extra button share group 1 in
            // that order.
            dialog.Window.Focusable(editor.Input, 0, 0); dialog.Window.Focusable(primary, 0, 1); dialog.Window.Focusable(cancel, 1, 1);
            if (extra != null) dialog.Window.Focusable(extra, 2, 1);
            return dialog;
        }

        public static void Confirm(KitWindow parent, string title, string detail, Action confirmed)
        {
            var dialog = KitAlmanacDialog.Create(parent, title, new Vector2(640f, 430f));
            if (dialog == null) return;
            var text = KitAlmanacMultiline.Create(dialog.Panel, "Detail", new Vector2(20f, -55f), new Vector2(600f, 300f), detail);
            text.SetUsable(false); dialog.Own(text.Dispose);
            // The dialog is disposed before confirmed runs, so the callback sees it already
            // closed.
            Button yes = KitButton.Create(dialog.Panel, "Confirm", "Confirm", () => { dialog.Dispose(); confirmed(); }, new Vector2(380f, -380f), new Vector2(100f, 32f));
            Button no = KitButton.Create(dialog.Panel, "Cancel", "Cancel", dialog.Dispose, new Vector2(490f, -380f), new Vector2(130f, 32f));
            dialog.Window.Focusable(yes, 0, 0); dialog.Window.Focusable(no, 1, 0);
        }
    }
}
