using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GUIFramework;

namespace ZalraRia.Cyribex.Crucible.UI
{
    ///<summary>TMP multiline editing with an opt-in, read-only highlight overlay. The visible text
    ///remains the retained user text; a caller that cannot analyse it in bounded time supplies no
    ///overlay. A shared monitor owns navigation only while any codex editor is focused. Dispose removes it.</summary>
    public sealed class KitAlmanacMultiline : IDisposable
    {
        private static bool registered;
        private static readonly HashSet<KitAlmanacMultiline> fields = new HashSet<KitAlmanacMultiline>();
        private TMP_Text overlay;
        private string highlighted;
        private Color baseColor;
        private readonly TMP_Text numbers;
        private readonly RectTransform gutter;
        private string numbered;
        private bool disposed;

        public GuiInputField Input { get; }
        /// <summary>
        /// Setting the text raises no change event, so the caller's callback does not fire.
        /// </summary>
        public string Text { get => Input == null ? "" : Input.text; set { if (Input != null) Input.SetTextWithoutNotify(value ?? ""); } }
        public bool Focused => Input != null && Input.gameObject.activeInHierarchy && Input.isFocused;
        public Func<string, string> Highlight { get; set; }

        private KitAlmanacMultiline(GuiInputField input, TMP_Text numbers, RectTransform gutter)
        { Input = input; this.numbers = numbers; this.gutter = gutter; }

        public static KitAlmanacMultiline Create(RectTransform parent, string name, Vector2 at, Vector2 size,
            string value, Action<string> changed = null, bool lineNumbers = true)
        {
            // Clone only this module's own single-line input.
            var template = KitTextField.Create(parent, name + "Template", KitFieldMode.Text, at, size, null, null);
            if (template == null) return null;
            // The clone keeps the template's look; the template is destroyed once the copy exists.
            GameObject go = UnityEngine.Object.Instantiate(template.Input.gameObject, parent, false);
            go.name = name;
            template.Destroy();
            var input = go.GetComponent<GuiInputField>();
            var root = (RectTransform)go.transform;
            KitAlmanacDialog.Place(root, at, size);
            // The text starts to the right of the gutter when line numbers are shown.
            input.textViewport.offsetMin = new Vector2(KitMultilineLayout.TextLeft(lineNumbers), input.textViewport.offsetMin.y);
            // Fresh events drop listeners copied from the template, so single-line handlers do not
            // fire on this field.
            input.onValueChanged = new TMP_InputField.OnChangeEvent();
            input.onEndEdit = new TMP_InputField.SubmitEvent();
            input.onSelect = new TMP_InputField.SelectionEvent();
            input.OnInputSubmit = new OnInputSubmitEvent();
                                                // Keep Return as a line break: clear the template's
                                                // validator and retain every typed character.
            input.onValidateInput = null;
            input.characterLimit = 0;
            // Rich text is off so the typed text renders literally; colour comes only from the
            // overlay.
            input.richText = false;
            input.lineType = TMP_InputField.LineType.MultiLineNewline;
            input.onFocusSelectAll = false;
            KitCanvas.HangulWordBreaks();
            input.textComponent.textWrappingMode = TextWrappingModes.Normal;
            input.textComponent.alignment = TextAlignmentOptions.TopLeft;
            input.textComponent.fontSize = 16f;
            input.SetTextWithoutNotify(value ?? "");
            input.onValueChanged.AddListener(current => changed?.Invoke(current));
            // numbers is a mask-clipped gutter that follows the text placement.
            RectTransform gutter = null; TMP_Text numbers = null;
            if (lineNumbers)
            {
                GameObject gutterGo = new GameObject(name + "Gutter", typeof(RectTransform), typeof(RectMask2D)) { layer = parent.gameObject.layer };
                gutterGo.transform.SetParent(root, false);
                gutter = (RectTransform)gutterGo.transform;
                gutter.anchorMin = new Vector2(0f, 0f); gutter.anchorMax = new Vector2(0f, 1f);
                gutter.pivot = new Vector2(0f, 1f); gutter.offsetMin = new Vector2(KitMultilineLayout.GutterLeft, 2f); gutter.offsetMax = new Vector2(KitMultilineLayout.GutterLeft + KitMultilineLayout.Gutter, -2f);
                numbers = KitAlmanacDialog.Label(gutter, name + "Lines", "", Vector2.zero, new Vector2(KitMultilineLayout.Gutter, size.y), 16f);
                numbers.raycastTarget = false;
            }
            var multiline = new KitAlmanacMultiline(input, numbers, gutter);
            fields.Add(multiline);
            // One typing-window check is added for the whole process; it looks at every live
            // editor in the shared set.
            if (!registered)
            {
                registered = true;
                CyribexInput.AddTypingWindow(() => { foreach (var editor in fields) if (editor.Focused) return true; return false; });
            }
            // The field is a child of the retained module. A lifetime owner prevents a caller-side
            // failure or branch from leaving a visible GUIFramework field behind when Dispose is skipped.
            go.AddComponent<KitAlmanacMultilineLifetime>().Editor = multiline;
            multiline.Tick();
            return multiline;
        }

        // Unity decides caret and scroll after Update, and a key can move it after the previous Tick.
        internal void Tick()
        {
            if (Input == null) return;
            // Set again on every tick so each typed character, including Return and a null
            // character, is returned unchanged.
            Input.onValidateInput = (_, _, added) => added;
            UpdateHighlight();
            if (numbers == null) return;
            // Line info is only valid after the mesh has been rebuilt for the current text.
            Input.textComponent.ForceMeshUpdate(false, false);
            TMP_TextInfo info = Input.textComponent.textInfo;
            if (numbered != Text)
            {
                numbered = Text;
                var lines = new System.Text.StringBuilder();
                // At most 10000 lines are numbered in each pass.
                int line = 1; int limit = Math.Min(info.lineCount, 10000);
                for (int i = 0; i < limit; i++)
                {
                    // Only lines that follow a real newline get a number; wrapped lines get a
                    // blank entry, so numbers match source lines.
                    if (i == 0 || info.lineInfo[i].firstCharacterIndex > 0 && info.characterInfo[info.lineInfo[i].firstCharacterIndex - 1].character == '\n') lines.Append(line++);
                    lines.Append('\n');
                }
                numbers.text = lines.ToString();
            }
            // The label is at least the gutter's height and grows with the text, so the mask clips
            // it when the text scrolls.
            numbers.rectTransform.sizeDelta = new Vector2(KitMultilineLayout.Gutter, Mathf.Max(gutter.rect.height, Input.textComponent.preferredHeight));
            // Following the text and viewport offsets keeps each number level with its line.
            numbers.rectTransform.anchoredPosition = new Vector2(0f, Input.textComponent.rectTransform.anchoredPosition.y + Input.textViewport.anchoredPosition.y);
        }

        private void UpdateHighlight()
        {
            TMP_Text baseText = Input.textComponent;
            // Observational decoration: the exact editable text remains the only authoritative value.
            if (Highlight == null)
            {
                // Turning highlighting off restores the original colour so the plain text shows
                // again.
                if (overlay != null && overlay.gameObject.activeSelf)
                {
                    overlay.gameObject.SetActive(false); baseText.color = baseColor; highlighted = null;
                }
                return;
            }
            if (overlay == null)
            {
                baseColor = baseText.color;
                // The overlay copies the text component's style; any child objects in the copy are
                // removed, and it sits just above the original.
                GameObject coverGo = UnityEngine.Object.Instantiate(baseText.gameObject, baseText.transform.parent, false);
                coverGo.name = baseText.gameObject.name + "Highlight";
                foreach (Transform stale in coverGo.transform) UnityEngine.Object.Destroy(stale.gameObject);
                coverGo.transform.SetSiblingIndex(baseText.transform.GetSiblingIndex() + 1);
                overlay = coverGo.GetComponent<TMP_Text>();
                overlay.richText = true;
                overlay.raycastTarget = false;
                overlay.color = baseColor;
            }
            // The highlighter runs only when the text has changed, not on every tick.
            if (highlighted != Text)
            {
                highlighted = Text;
                string tinted = null;
                try { tinted = Highlight(Text); }
                                                    // Malformed input is ordinary data. Show Unity's plain text
                                                    // and exact caret instead of exposing a TMP rich-text exception.
                catch { tinted = null; }
                bool showOverlay = tinted != null;
                overlay.gameObject.SetActive(showOverlay);
                if (showOverlay) overlay.text = tinted;
                // With an overlay shown, the real text turns invisible but stays in place, so
                // caret and selection still line up.
                baseText.color = showOverlay ? new Color(baseColor.r, baseColor.g, baseColor.b, 0f) : baseColor;
            }
            // Layout is copied on every tick because scrolling and resizing move the base text.
            RectTransform baseRect = baseText.rectTransform, overlayRect = overlay.rectTransform;
            overlayRect.anchorMin = baseRect.anchorMin; overlayRect.anchorMax = baseRect.anchorMax;
            overlayRect.pivot = baseRect.pivot; overlayRect.sizeDelta = baseRect.sizeDelta;
            overlayRect.anchoredPosition = baseRect.anchoredPosition;
            overlay.fontSize = baseText.fontSize;
            overlay.textWrappingMode = baseText.textWrappingMode;
            overlay.margin = baseText.margin;
        }

        public void SetUsable(bool value)
        {
            // It stays interactable when read-only, so text can still be focused, selected and
            // scrolled.
            if (Input != null) { Input.interactable = true; Input.readOnly = !value; }
        }

        public void Dispose()
        {
            // Dispose can come from the owner and from OnDestroy; the flag makes the second call
            // do nothing.
            if (disposed) return;
            disposed = true;
            fields.Remove(this);
            if (Input != null) { Input.gameObject.SetActive(false); UnityEngine.Object.Destroy(Input.gameObject); }
        }
    }

    ///<summary>Owns a detached highlight editor's TMP+GUIFramework input with its retained dialog.</summary>
    public sealed class KitAlmanacMultilineLifetime : MonoBehaviour
    {
        internal KitAlmanacMultiline Editor;

        /// <summary>
        /// LateUpdate runs after Unity has placed the caret and scroll for this frame.
        /// </summary>
        private void LateUpdate() => Editor?.Tick();

        private void OnDestroy()
        {
            // Destroying the GameObject by any path removes the editor from the shared focus set.
            Editor?.Dispose();
            Editor = null;
        }
    }
}
