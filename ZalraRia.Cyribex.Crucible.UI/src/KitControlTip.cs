/*
 * Shows a delayed tooltip for one control in place of the game's UITooltip. Bind turns off the
 * native tooltip and removes PlateTip components, and a pointer enter, or a select while a gamepad
 * is active, calls Begin, which hides any other active presenter and sets a half-second delay.
 * Update runs only on the single static active presenter. It rebuilds the box when the control
 * moves, the screen resizes, or the shown text, prefab or structured key changes, and it tries the
 * themed structured panel before TipBox. KitStructuredTipPanel lays out a KitTipDocument in one or
 * two scrolling columns, and KitStructuredTipSurface turns wheel or right-stick input into scroll
 * position.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible.UI.PlateColumn;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>Delayed hover or focus tooltip for one control; replaces the game's tooltip while bound.</summary>
    internal sealed class KitControlTip : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// Registry of bound presenters: Bind adds to it, and OnDestroy and Shutdown remove from
        /// it, so Shutdown can reach each live one.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<KitControlTip> presenters
            = new System.Collections.Generic.HashSet<KitControlTip>();
        internal KitTipDocument Structured;
        /// <summary>
        /// At most one presenter shows at a time; Begin replaces it, and Hide clears it only when
        /// it still points at the hiding instance.
        /// </summary>
        private static KitControlTip active;
        /// <summary>
        /// nativeEnabled holds the native tooltip's enabled flag from before Bind turned it off, so
        /// OnDestroy can put it back.
        /// </summary>
        private UITooltip source; private bool nativeEnabled;
        /// <summary>
        /// Unscaled time at which the box may first appear; -1 means no pending delay, so Update
        /// builds at once.
        /// </summary>
        private float showAt = -1f;
        /// <summary>
        /// Snapshot of what the current box was built from; Update compares against it to skip
        /// rebuilding an unchanged tooltip.
        /// </summary>
        private GameObject box; private string shownTopic, shownText, shownStructured; private GameObject shownPrefab;
        private int screenWidth, screenHeight;
        /// <summary>
        /// Reused corner buffers, filled each Update and copied after a build, for the movement
        /// check.
        /// </summary>
        private readonly Vector3[] targetCorners = new Vector3[4], shownCorners = new Vector3[4];
        internal bool AllowTopicOnly;

        private bool HasStructuredContent => Structured?.HasContent ?? false;
        /// <summary>
        /// KitLook.On is part of the key, so toggling it changes the key and forces a rebuild even
        /// if the document key is unchanged.
        /// </summary>
        private string StructuredKey => Structured == null ? ""
            : Structured.Key + "|" + KitLook.On;

        internal void ClearStructured()
        {
            Structured = null;
            // Disabling the scroll handler means the event system stops sending it wheel events,
            // so they no longer try to scroll a structured panel.
            KitStructuredTipScroll scroll = GetComponent<KitStructuredTipScroll>();
            if (scroll != null) scroll.enabled = false;
        }

        internal void InvalidateStructured()
        {
            // StructuredKey is never null, so a null here never matches it and the next Update
            // rebuilds the box.
            shownStructured = null;
        }

        private GameObject StructuredBox()
        {
            // The key is recorded even when Show returns null, so a failed structured build is not
            // retried each frame; the TipBox fallback stays until the key changes.
            shownStructured = StructuredKey;
            return Structured == null || !KitAppearance.Active ? null
                : KitStructuredTipPanel.Show((RectTransform)transform, Structured,
                InvalidateStructured);
        }

        internal bool ScrollStructured(float delta)
        {
            KitStructuredTipSurface surface = box != null
                ? box.GetComponent<KitStructuredTipSurface>() : null;
            // False when there is no box or the box has no surface (the TipBox fallback), which
            // lets the caller pass the wheel event on.
            return surface != null && surface.Scroll(delta);
        }

        internal void Bind(UITooltip tip)
        {
            // nativeEnabled is captured only when the tooltip changes, so rebinding the same,
            // already disabled tooltip does not record false.
            if (source != tip) { source = tip; nativeEnabled = tip.enabled; }
            source.enabled = false;
            presenters.Add(this);
            // PlateTip is matched by full type name string, which catches the type from either
            // namespace; it is disabled first because Destroy only takes effect at the end of the
            // frame.
            foreach (MonoBehaviour candidate in GetComponents<MonoBehaviour>())
            {
                string name = candidate.GetType().FullName;
                if (name == "ZalraRia.Cyribex.Crucible.UI.PlateColumn.PlateTip"
                    || name == "ZalraRia.Mantle.Embedded.PlateColumn.PlateTip")
                {
                    candidate.enabled = false;
                    Destroy(candidate);
                }
            }
        }

        internal void Begin()
        {
            // Hiding the previous presenter first keeps the one-tooltip rule. Unscaled time keeps
            // the delay running while the game's time scale is zero.
            if (active != null && active != this) active.Hide();
            active = this;
            UITooltip.HideTooltip();
            showAt = Time.unscaledTime + 0.5f;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Begin();
        }

        public void OnPointerExit(PointerEventData eventData) { Hide(); }

        public void OnSelect(BaseEventData eventData)
        {
            // Selection starts the tooltip only in gamepad mode; with a mouse, pointer enter does
            // that.
            if (ZInput.IsGamepadActive()) Begin();
        }

        public void OnDeselect(BaseEventData eventData) { Hide(); }

        private void Update()
        {
            if (active != this) return;
            // A destroyed or hidden source ends the tooltip and gives up the active slot.
            if (source == null || !source.gameObject.activeInHierarchy) { Hide(); return; }
            // Nothing to show: no structured content, no text, and a topic counts only when
            // AllowTopicOnly is set. The presenter stays active, so content that arrives later
            // still appears.
            if (!HasStructuredContent && string.IsNullOrEmpty(source.m_text)
                && (!AllowTopicOnly || string.IsNullOrEmpty(source.m_topic)))
            {
                if (box != null) Destroy(box);
                box = null;
                return;
            }
            // The delay from Begin is still counting; showAt is not reset on the empty path above.
            if (showAt >= 0f && Time.unscaledTime < showAt) return;
            ((RectTransform)transform).GetWorldCorners(targetCorners);
            // Movement means a screen size change, or any corner moving more than 0.5 units
            // (squared 0.25). For example, a shift of (0.4, 0.4) gives 0.32 and triggers a
            // rebuild.
            bool moved = screenWidth != Screen.width || screenHeight != Screen.height;
            for (int i = 0; i < targetCorners.Length; i++)
                moved |= (targetCorners[i] - shownCorners[i]).sqrMagnitude > 0.25f;
            // Same position, text, topic, prefab and structured key as the shown box: keep it.
            if (box != null && !moved && source.m_topic == shownTopic
                && source.m_text == shownText && source.m_tooltipPrefab == shownPrefab
                && StructuredKey == shownStructured) return;
            if (box != null) Destroy(box);
            // The structured panel wins when it builds; a null result falls back to the native
            // TipBox prefab.
            box = StructuredBox() ?? TipBox.Show(source.m_tooltipPrefab,
                (RectTransform)transform, source.m_topic, source.m_text);
            shownTopic = source.m_topic; shownText = source.m_text;
            shownPrefab = source.m_tooltipPrefab;
            Array.Copy(targetCorners, shownCorners, targetCorners.Length);
            screenWidth = Screen.width; screenHeight = Screen.height;
            // Clearing the delay makes later rebuilds, such as after a move, happen at once.
            showAt = -1f;
        }

        internal void Hide()
        {
            if (box != null) Destroy(box);
            box = null; showAt = -1f;
            // A stale presenter hiding does not clear another presenter's active slot.
            if (active == this) active = null;
        }

        private void OnDisable() { Hide(); }

        private void OnDestroy()
        {
            Hide();
            presenters.Remove(this);
            if (source != null) source.enabled = nativeEnabled;
        }

        internal static void Shutdown()
        {
            // Unity-null entries are destroyed presenters still in the set; they are skipped.
            foreach (KitControlTip presenter in new System.Collections.Generic.List<KitControlTip>(presenters))
            {
                if (presenter != null) { presenter.Hide(); Destroy(presenter); }
            }
            presenters.Clear(); active = null;
        }
    }

    /// <summary>Content-bound ownership of wheel scrolling; empty or top overflow preserves Primary scrolling.</summary>
    internal sealed class KitStructuredTipScroll : MonoBehaviour, IScrollHandler
    {
        internal KitControlTip Owner;
        public void OnScroll(PointerEventData data)
        {
            // When the structured surface took the wheel input, the event stops here. Otherwise it
            // goes up to the parent hierarchy so enclosing scroll views still receive it.
            if (Owner != null && Owner.ScrollStructured(data.scrollDelta.y)) return;
            if (transform.parent != null)
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, data, ExecuteEvents.scrollHandler);
        }
    }

    /// <summary>Transactional themed tooltip; returning null selects the native TMP fallback.</summary>
    internal static class KitStructuredTipPanel
    {
        private const float Padding = 12f;
        private const float Spacing = 6f;
        private const float TextSize = 18f;

        /// <summary>Builds one replaceable tooltip whose text is raycast-inert.
        /// After measurement the panel is positioned inside the canvas.
        /// Any build failure destroys the partial object and lets the native tooltip render.</summary>
        internal static GameObject Show(RectTransform anchor, KitTipDocument document, Action changed)
        {
            // The panel is parented under the root canvas, and its rect is the space the tooltip
            // is fitted into.
            Canvas canvas = anchor.GetComponentInParent<Canvas>()?.rootCanvas;
            RectTransform parent = canvas != null ? canvas.transform as RectTransform : null;
            // No canvas or no body font returns null, so the caller falls back to the native
            // tooltip.
            if (parent == null || KitAppearance.Font(KitFontRole.Body) == null) return null;
            RectTransform panel = null;
            try
            {
                // Available space is the canvas rect minus the layout margin on each side; 64
                // units or less in either direction is too small and falls back.
                float availW = parent.rect.width - KitStructuredTipLayout.Margin * 2f, availH = parent.rect.height - KitStructuredTipLayout.Margin * 2f;
                if (availW <= 64f || availH <= 64f) return null;
                float width = KitStructuredTipLayout.ColumnWidth(document.PreferredWidth, availW);
                panel = KitPanel.Create(parent, "Crucible_structured_tip",
                    new Vector2(width, availH), false);
                if (panel == null) return null;
                KitForged.SidePlate(panel);
                // The CanvasGroup makes the whole panel ignore raycasts and input, so pointer
                // events pass through it.
                CanvasGroup group = panel.gameObject.AddComponent<CanvasGroup>();
                group.blocksRaycasts = false; group.interactable = false;
                panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
                // A top-left pivot matches the top-left position that FloatTopLeft computes.
                panel.pivot = new Vector2(0f, 1f);
                float y = Padding;
                RectTransform content = SheetScroll.Make(panel, Padding, y);
                ScrollRect scroll = content.GetComponentInParent<ScrollRect>();
                float contentWidth = width - Padding * 2f;
                // First pass: a single column (split 0), to measure height for the two-column
                // decision.
                float height = Body(content, document, 0f, 0f, contentWidth, 0);
                int split = 0;
                if (KitStructuredTipLayout.TwoColumns(width, availW, height,
                    availH - y - Padding, document.Sections.Count))
                {
                    // The split uses SplitAfter when positive, else half the sections and at least
                    // one. For example, 5 sections gives 2: sections 0–1 go left and 2–4 go right.
                    split = document.SplitAfter > 0 ? document.SplitAfter
                        : System.Math.Max(1, document.Sections.Count / 2);
                    // DestroyImmediate removes the old content, scroll view and scrollbar in the
                    // same frame, before SheetScroll.Make builds replacements on the same panel.
                    UnityEngine.Object.DestroyImmediate(content.gameObject);
                    UnityEngine.Object.DestroyImmediate(scroll.gameObject);
                    // Only the panel doubles; contentWidth stays one column wide, and Body offsets
                    // the second column itself.
                    width = width * 2f + Padding;
                    panel.sizeDelta = new Vector2(width, availH);
                    Transform scroller = panel.Find("scrollbar");
                    if (scroller != null) UnityEngine.Object.DestroyImmediate(scroller.gameObject);
                    content = SheetScroll.Make(panel, Padding, y);
                    scroll = content.GetComponentInParent<ScrollRect>();
                    height = Body(content, document, 0f, 0f, contentWidth, split);
                }
                // The view is the visible height inside the padding. The content keeps the full
                // measured height, so anything taller than the view scrolls.
                float view = KitStructuredTipLayout.ViewHeight(height, availH - y - Padding);
                float panelHeight = y + view + Padding;
                panel.sizeDelta = new Vector2(width, panelHeight);
                content.sizeDelta = new Vector2(0f, height);
                Vector3[] corners = new Vector3[4];
                anchor.GetWorldCorners(corners);
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 2
                // is the anchor's top-right, given in canvas space as the wanted top-left of the
                // panel.
                Vector3 local = parent.InverseTransformPoint(corners[2]);
                var placed = KitCardLayout.FloatTopLeft(new KitVector(local.x, local.y),
                    new KitVector(width, panelHeight),
                    new KitRect(parent.rect.xMin, parent.rect.yMin, parent.rect.width, parent.rect.height),
                    KitStructuredTipLayout.Margin);
                // The panel is anchored at the canvas centre, so the placed rect position is
                // turned into an offset from that centre.
                panel.anchoredPosition = new Vector2(placed.X - parent.rect.center.x,
                    placed.Y - parent.rect.center.y);
                // The surface gets the measured heights for scroll limits, plus the callback that
                // invalidates the shown structured key.
                panel.gameObject.AddComponent<KitStructuredTipSurface>().Bind(scroll, height, view, changed);
                // As the last sibling, it draws above the rest of the root canvas.
                panel.SetAsLastSibling();
                return panel.gameObject;
            }
            catch (Exception error)
            {
                // Any exception, including a nonfinite measurement, destroys the partial panel and
                // returns null, so the TipBox path renders instead.
                if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
                CrucibleUiPlugin.Log?.Debug("Structured tooltip used native fallback: " + error.GetType().Name);
                return null;
            }
        }

        /// <summary>Lays out a validated document as readable flowing columns: wrapping labels, an
        /// explicit delta row, subordinate notes, and cards only where the model marked them hierarchical.</summary>
        private static float Body(RectTransform content, KitTipDocument document, float x, float y,
            float width, int split)
        {
            // single tracks the bottom of the full-width title and body; left and right track each
            // column's bottom. The result is the tallest of the three.
            float single = y, left, right;
            if (document.Title.Length > 0)
            {
                TMPro.TMP_Text topic = Text(content, "Topic", document.Title, 20f, KitTipTone.Accent);
                float h = Measure(topic, width);
                Place(topic.rectTransform, x, single, width, h);
                single += h + Spacing;
            }
            if (document.Body.Length > 0)
            {
                TMPro.TMP_Text body = Text(content, "Body", document.Body, TextSize, KitTipTone.Normal);
                float h = Measure(body, width);
                Place(body.rectTransform, x, single, width, h);
                single += h + Spacing;
            }
            left = right = single;
            for (int i = 0; i < document.Sections.Count; i++)
            {
                bool second = split > 0 && i >= split;
                // Second-column sections start one column width plus 24 plus Padding to the right.
                float column = second ? x + width + 24f + Padding : x;
                if (second) right = Section(content, document.Sections[i], column, right, width) + Spacing;
                else left = Section(content, document.Sections[i], column, left, width) + Spacing;
            }
            return Mathf.Max(single, Mathf.Max(left, right));
        }

        private static float Section(RectTransform parent, KitTipSection section, float x, float y,
            float width)
        {
            RectTransform holder = section.Card
                ? KitCard.Create(parent, "Card") : Node(parent, "Section");
            // Cards get an 8-unit inset on every side; for example, width 300 leaves 284 inside.
            // cy starts at the inset, and the inset is added again at the end for bottom padding.
            float inset = section.Card ? 8f : 0f, inner = width - inset * 2f, cy = inset;
            if (section.Title.Length > 0)
            {
                TMPro.TMP_Text title = Text(holder, "Heading", section.Title, 16f, KitTipTone.Accent);
                float h = Measure(title, inner);
                Place(title.rectTransform, inset, cy, inner, h); cy += h + Spacing;
            }
            foreach (KitTipRow row in section.Rows)
                cy += Row(holder, row, inset, cy, inner) + Spacing;
            cy += inset;
            Place(holder, x, y, width, cy);
            // Returns the section's bottom y in the parent's coordinates, which Body uses as the
            // next start.
            return y + cy;
        }

        private static float Row(RectTransform parent, KitTipRow row, float x, float y, float width)
        {
            RectTransform holder = Node(parent, "Row");
            float cy = 0f;
            if (row.Kind == KitTipKind.Comparison)
            {
                // Comparison rows give the label 40% and split the rest into three equal cells.
                // For example, width 300 gives a label of 120 and cells of 60, each minus a 6-unit
                // gap except Delta. Row height is the tallest cell.
                float labelWidth = width * .4f, cellWidth = (width - labelWidth) / 3f;
                cy = Mathf.Max(cy, Cell(holder, "Label", row.Label, 0f, labelWidth - 6f, KitTipTone.Normal));
                cy = Mathf.Max(cy, Cell(holder, "Before", row.Before, labelWidth, cellWidth - 6f, KitTipTone.Muted));
                cy = Mathf.Max(cy, Cell(holder, "After", row.Value, labelWidth + cellWidth, cellWidth - 6f, row.Tone));
                cy = Mathf.Max(cy, Cell(holder, "Delta", row.Delta, labelWidth + cellWidth * 2f, cellWidth, row.Tone));
            }
            else
            {
                // Other rows give the value 30% when there is one. For example, width 300 puts the
                // value at x 210, 90 wide, and leaves the label 204. Status rows colour the label
                // with the row tone.
                float valueWidth = row.Value.Length > 0 ? width * .3f : 0f;
                cy = Cell(holder, "Label", row.Label, 0f,
                    width - (valueWidth > 0f ? valueWidth + 6f : 0f),
                    row.Kind == KitTipKind.Status ? row.Tone : KitTipTone.Normal);
                if (valueWidth > 0f)
                    cy = Mathf.Max(cy, Cell(holder, "Value", row.Value, width - valueWidth, valueWidth,
                        row.Tone));
            }
            if (row.Note.Length > 0)
            {
                TMPro.TMP_Text note = Text(holder, "Note", row.Note, 16f, KitTipTone.Muted);
                float h = Measure(note, width);
                // The note sits one Spacing below the tallest cell and spans the full row width.
                Place(note.rectTransform, 0f, cy + Spacing, width, h); cy += h + Spacing;
            }
            Place(holder, x, y, width, cy);
            return cy;
        }

        private static float Cell(RectTransform parent, string name, string value, float x,
            float width, KitTipTone tone)
        {
            TMPro.TMP_Text text = Text(parent, name, value, TextSize, tone);
            float height = Measure(text, width);
            Place(text.rectTransform, x, 0f, width, height); return height;
        }

        private static TMPro.TMP_Text Text(Transform parent, string name, string value, float size,
            KitTipTone tone)
        {
            // Values are localized before display; rich text is enabled and raycasts are off, so
            // text never catches pointer events.
            TMPro.TMP_Text text = KitCanvas.Text(parent, name, KitLocalize.Text(value), size, Color(tone),
                TMPro.TextAlignmentOptions.TopLeft, true);
            text.richText = true;
            text.raycastTarget = false;
            TMPro.TMP_FontAsset font = KitAppearance.Font(KitFontRole.Body);
            if (font != null) text.font = font;
            return text;
        }

        private static Color Color(KitTipTone tone)
        {
            // Tones without a mapping use the plain text colour.
            return KitAppearance.Color(tone switch
            {
                KitTipTone.Bad => KitColorRole.Bad,
                KitTipTone.Warning => KitColorRole.Warning,
                KitTipTone.Good => KitColorRole.Good,
                KitTipTone.Accent => KitColorRole.Accent,
                KitTipTone.Muted => KitColorRole.Muted,
                _ => KitColorRole.Text
            });
        }

        private static float Measure(TMPro.TMP_Text label, float width)
        {
            // There is a 22-unit minimum per label. Mathf.Max passes NaN through, so the check
            // below still catches a bad measurement and makes Show fall back.
            float height = Mathf.Max(22f, label.GetPreferredValues(width, 0f).y);
            if (float.IsNaN(height) || float.IsInfinity(height))
                throw new InvalidOperationException("Nonfinite tooltip measurement.");
            return height;
        }

        private static RectTransform Node(Transform parent, string name)
        {
            // The new node takes its parent's layer, and SetParent keeps local values rather than
            // world position.
            GameObject go = new GameObject(name, typeof(RectTransform))
                { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Top-left anchor and pivot with a negated y lets callers lay out with y growing
            // downward.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }
    }

    /// <summary>Adapts bounded wheel input to the native read-only content scroll slider.</summary>
    internal sealed class KitStructuredTipSurface : MonoBehaviour
    {
        private ScrollRect scroll;
        private float contentHeight;
        private float viewHeight;
        private Action changed;

        internal void Bind(ScrollRect value, float content, float view, Action invalidate)
        {
            scroll = value;
            contentHeight = content;
            viewHeight = view;
            changed = invalidate;
            // The static Changed event is subscribed here and unsubscribed in OnDestroy, so a
            // destroyed panel is not invoked.
            KitAppearance.Changed += Changed;
        }

        private void Changed() => changed?.Invoke();

        internal bool Scroll(float delta)
        {
            // room is the scrollable overflow; 0.5 or less means nothing to scroll, and false lets
            // the wheel event go to the parent. The step is delta times sensitivity over room:
            // room 200, sensitivity 20, delta 1 gives +0.1 toward the top.
            float room = contentHeight - viewHeight;
            if (scroll == null || room <= .5f) return false;
            scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition
                + delta * scroll.scrollSensitivity / room);
            return true;
        }

        private void Update()
        {
            // The right stick drives the same scroll, scaled by 12 per unscaled second; its sign
            // is flipped before passing it in.
            if (ZInput.IsGamepadActive()) Scroll(-ZInput.GetJoyRightStickY() * Time.unscaledDeltaTime * 12f);
        }

        private void OnDestroy()
        {
            KitAppearance.Changed -= Changed;
            changed = null;
        }
    }
}
