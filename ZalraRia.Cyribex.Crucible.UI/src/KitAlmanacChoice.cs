/*
 * Shows a modal picker over a list of string options, plus a small key-capture dialog. In single
 * mode each option row is a button that closes the dialog and commits that one value. In multiple
 * mode each row is a toggle backed by a shared ordinal HashSet, and the set is committed in option
 * order on Apply or on any close that was not Cancel. KitAlmanacKeyCapture attaches to its
 * dialog's panel and polls Unity input every frame. It commits a BepInEx KeyboardShortcut either
 * at once for a plain key or, for a shortcut, when the main key is released with the modifiers
 * held at its press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>Multi-value and picker windows.</summary>
public static class KitAlmanacChoice
{
    /// <summary>
    /// Ten visible rows of 38 units give a 380-unit list that starts 55 units below the panel top,
    /// so the button row lands at -55 - 380 - 10 = -445.
    /// </summary>
    const int ShownRows = 10;
    const float RowHeight = 38f;
    const float ListHeight = ShownRows * RowHeight;
    const float ListTop = -55f;
    const float ButtonsY = ListTop - ListHeight - 10f;

    public static void Open(
        KitWindow parent,
        string title,
        IReadOnlyList<string> options,
        IReadOnlyCollection<string> selected,
        bool multiple,
        Action<IReadOnlyList<string>> commit)
    {
        // Forwards with no label or help function, so captions show the raw values and tooltips
        // use the default text.
        Open(parent, title, options, selected, multiple, commit, null, null);
    }

    /// <summary>
    /// Opens a dialog whose committed values remain native. Only the displayed
    /// text is translated; paging and selection still use native values.
    /// </summary>
    public static void Open(
        KitWindow parent,
        string title,
        IReadOnlyList<string> options,
        IReadOnlyCollection<string> selected,
        bool multiple,
        Action<IReadOnlyList<string>> commit,
        Func<string, string> label = null,
        Func<string, string> help = null)
    {
        var dialog = KitAlmanacDialog.Create(parent, title, new Vector2(450f, 510f));
        if (dialog == null) return;
        // Ordinal matching by native value; a null selection starts empty, and chosen values that
        // are not in options are dropped at commit because commit filters options.
        var chosen = new HashSet<string>(selected ?? Array.Empty<string>(), StringComparer.Ordinal);
        var toggles = new Dictionary<RectTransform, KitToggle>();
        // wrote and cancelled keep the Closed handler from committing again after Apply, or at all
        // after Cancel.
        bool wrote = false;
        bool cancelled = false;
        // Disposes the live toggles, keyed by the row rect handed to the bind callback, when the
        // dialog is torn down.
        dialog.Own(() =>
        {
            foreach (var toggle in toggles.Values) toggle.Dispose();
            toggles.Clear();
        });
        // In multiple mode a close not caused by Apply or Cancel commits the current selection,
        // filtered and ordered by options; single mode commits nothing here.
        dialog.Closed += () =>
        {
            if (multiple && !wrote && !cancelled) commit(options.Where(chosen.Contains).ToArray());
        };

        var list = KitVirtualList.Create(dialog.Panel, "Choices", new Vector2(410f, ListHeight),
            parentRect =>
            {
                var go = new GameObject("Choice", typeof(RectTransform));
                go.transform.SetParent(parentRect, false);
                return (RectTransform)go.transform;
            });
        KitAlmanacDialog.Place(list.Root, new Vector2(20f, ListTop), new Vector2(410f, ListHeight));
        dialog.Own(list.Dispose);
        dialog.Tick += list.Tick;

        var rows = new List<KitVirtualRow>();
        for (int i = 0; i < options.Count; i++)
        {
            string value = options[i];
            // row copies i so each closure keeps its own index for focus placement.
            int row = i;
            // A help result replaces the whole tooltip text; without help, the tooltip is the mode
            // sentence followed by a newline and the native value.
            string caption = label?.Invoke(value) ?? value;
            string detail = help?.Invoke(value) ?? (multiple
                ? "On includes this choice; off excludes it. Apply or close to confirm. Cancel keeps the previous choices."
                : "Choose this value for " + title + ".") + "\n" + value;
            // The key joins value and index so duplicate option strings still get distinct rows,
            // e.g. "A" at 0 and 2 gives "A#0" and "A#2", though both share one entry in chosen.
            rows.Add(new KitVirtualRow($"{value}#{i}", RowHeight, rect =>
            {
                if (multiple)
                {
                    // A toggle is created once per rect and reused when the rect is bound again;
                    // SetValue then resyncs it with chosen, so None and All show on rows already
                    // built.
                    if (!toggles.TryGetValue(rect, out var toggle))
                    {
                        toggle = KitToggle.Create(rect, "Choice", chosen.Contains(value),
                            on => { if (on) chosen.Add(value); else chosen.Remove(value); },
                            Vector2.zero, new Vector2(390f, 32f), caption, caption);
                        toggle.Tooltip(caption, detail);
                        toggles[rect] = toggle;
                    }
                    toggle.SetValue(chosen.Contains(value));
                    dialog.Window.Focusable(toggle.Button, 0, row);
                }
                else
                {
                    var button = KitButton.Create(rect, "Choice", caption, () =>
                    {
                        // The dialog is disposed before commit; no second commit follows from
                        // Closed because that handler only acts in multiple mode.
                        dialog.Dispose();
                        commit(new[] { value });
                    }, Vector2.zero, new Vector2(390f, 32f));
                    KitTooltip.Set(button.gameObject, caption, detail);
                    dialog.Window.Focusable(button, 0, row);
                }
            },
            rect =>
            {
                // Unbinding drops focus registrations, disposes the cached toggle and destroys the
                // children; they are deactivated and renamed first because Destroy only takes
                // effect at the end of the frame.
                foreach (var selectable in rect.GetComponentsInChildren<UnityEngine.UI.Selectable>(true)) dialog.Window.Unfocusable(selectable);
                if (toggles.TryGetValue(rect, out var toggle))
                {
                    toggle.Dispose();
                    toggles.Remove(rect);
                }
                foreach (Transform child in rect)
                {
                    child.gameObject.SetActive(false);
                    child.name = "retired";
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }));
        }
        // The frame count serves as the revision stamp; None and All resend the same rows with a
        // later stamp after changing chosen.
        list.SetRows(rows, Time.frameCount);

        if (multiple)
        {
            var clearButton = KitButton.Create(dialog.Panel, "None", "None", () =>
            {
                chosen.Clear();
                list.SetRows(rows, Time.frameCount + 2);
            }, new Vector2(20f, ButtonsY), new Vector2(75f, 32f));
            var allButton = KitButton.Create(dialog.Panel, "All", "All", () =>
            {
                chosen.Clear();
                foreach (var option in options) chosen.Add(option);
                list.SetRows(rows, Time.frameCount + 2);
            }, new Vector2(100f, ButtonsY), new Vector2(75f, 32f));
            var applyButton = KitButton.Create(dialog.Panel, "Apply", "Apply", () =>
            {
                wrote = true;
                // wrote is set before Dispose so Closed does not commit too, and values are
                // gathered in option order before the dialog goes away.
                var values = options.Where(chosen.Contains).ToArray();
                dialog.Dispose();
                commit(values);
            }, new Vector2(260f, ButtonsY), new Vector2(75f, 32f));
            KitTooltip.Set(clearButton.gameObject, "None", "Clear every selection in this window. Apply or close to confirm; Cancel keeps the previous choices.");
            KitTooltip.Set(allButton.gameObject, "All", "Select every choice in this window. Apply or close to confirm; Cancel keeps the previous choices.");
            KitTooltip.Set(applyButton.gameObject, "Apply", "Confirm the selected values and close this window.");
            // The bottom buttons share focus row options.Count + 1, one past the last option row,
            // in cells 0 to 3; in single mode only Cancel, at cell 3, is registered.
            dialog.Window.Focusable(clearButton, 0, options.Count + 1);
            dialog.Window.Focusable(allButton, 1, options.Count + 1);
            dialog.Window.Focusable(applyButton, 2, options.Count + 1);
        }
        var cancelButton = KitButton.Create(dialog.Panel, "Cancel", "Cancel", () =>
        {
            cancelled = true;
            dialog.Dispose();
        }, new Vector2(340f, ButtonsY), new Vector2(90f, 32f));
        KitTooltip.Set(cancelButton.gameObject, "Cancel", "Close this window without applying these choices.");
        dialog.Window.Focusable(cancelButton, 3, options.Count + 1);
    }
}

/// <summary>Captures a native shortcut or key without disturbing the parent dialog.</summary>
public sealed class KitAlmanacKeyCapture : MonoBehaviour
{
    KitAlmanacDialog dialog;
    bool shortcut;
    Action<BepInEx.Configuration.KeyboardShortcut> commit;
    /// <summary>
    /// Set once a shortcut's non-modifier key goes down; while it is set, Update only waits for
    /// that key to be released.
    /// </summary>
    KeyCode main;
    KeyCode[] modifiers;
    /// <summary>
    /// Frame the dialog opened on; Update ignores that frame and earlier ones, so a key pressed on
    /// the opening frame is not captured.
    /// </summary>
    int start;

    public static void Open(KitWindow parent, string title, bool shortcut, Action<BepInEx.Configuration.KeyboardShortcut> commit)
    {
        var dialog = KitAlmanacDialog.Create(parent, title, new Vector2(470f, 160f));
        if (dialog == null) return;
        KitAlmanacDialog.Label(dialog.Panel, "Hint", KitText.Text("key_capture", CrucibleUiPlugin.Language), new Vector2(18f, -60f), new Vector2(435f, 60f));
        var capture = dialog.Panel.gameObject.AddComponent<KitAlmanacKeyCapture>();
        capture.dialog = dialog;
        capture.shortcut = shortcut;
        capture.commit = commit;
        capture.start = Time.frameCount;
    }

    static bool Modifier(KeyCode key) =>
        key == KeyCode.LeftControl || key == KeyCode.LeftShift || key == KeyCode.LeftAlt || key == KeyCode.LeftCommand ||
        key == KeyCode.RightControl || key == KeyCode.RightShift || key == KeyCode.RightAlt || key == KeyCode.RightCommand;

    void Update()
    {
        // Stops once the dialog reference is gone and skips the opening frame.
        if (dialog == null || Time.frameCount <= start) return;
        // The chord commits on release of the main key, using the modifiers recorded at its press
        // even if they were let go earlier.
        if (main != KeyCode.None)
        {
            if (!Input.GetKey(main))
            {
                commit(new BepInEx.Configuration.KeyboardShortcut(main, modifiers));
                dialog.Dispose();
            }
            return;
        }
        // Scans every KeyCode for one pressed this frame; Escape closes without committing,
        // Backspace commits an empty shortcut, and in shortcut mode a lone modifier press is
        // skipped so the scan keeps looking for a main key.
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            if (!Input.GetKeyDown(key) || key == KeyCode.None) continue;
            if (key == KeyCode.Escape) { dialog.Dispose(); return; }
            if (key == KeyCode.Backspace) { commit(new BepInEx.Configuration.KeyboardShortcut(KeyCode.None)); dialog.Dispose(); return; }
            if (shortcut && Modifier(key)) continue;
            main = key;
            // Modifiers are those held when the main key went down, found by a second scan over
            // KeyCode.
            modifiers = shortcut
                ? Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Where(k => Modifier(k) && Input.GetKey(k)).ToArray()
                : Array.Empty<KeyCode>();
            // A plain key needs no release, so it commits and closes immediately.
            if (!shortcut)
            {
                commit(new BepInEx.Configuration.KeyboardShortcut(key));
                dialog.Dispose();
            }
            return;
        }
    }
}
