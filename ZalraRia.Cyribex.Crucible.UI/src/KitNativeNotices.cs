/*
 * Restyles the game's own notice and discovery messages while the kit theme is active, then puts
 * them back. Tick compares MessageHud.instance with the stored host. On a new host it drops the
 * old state, widens the side and centre message texts, and starts tracking them. It then finds
 * unlock rows and the biome message through private fields, and builds one Surface for each native
 * root. A Surface re-fonts its labels and builds a sliced card frame behind the text on first
 * need, hiding the native box while the frame shows. Nothing happens until Initialize has run, and
 * Shutdown unhooks the events and undoes every change.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>Themes the game's notice and discovery messages.</summary>
    public static class KitNativeNotices
    {
        /// <summary>
        /// Tracked notices in discovery order; Tick walks this list backwards so it can remove dead
        /// entries in place.
        /// </summary>
        private static readonly List<Surface> surfaces = new();
        /// <summary>
        /// Holds width state only for the host's two message texts; it is rebuilt only when the
        /// host changes.
        /// </summary>
        private static readonly List<NoticeWrapping> wrapping = new();
        /// <summary>
        /// The MessageHud that the two lists were built for; Tick compares it with the live
        /// instance on every call.
        /// </summary>
        private static MessageHud host;
        private static bool initialized;
        /// <summary>
        /// Set by Initialize, appearance changes and scene changes; Tick passes it to every
        /// Surface.Refresh to force a restyle, then clears it.
        /// </summary>
        private static bool dirty;
        private static class Native
        {
            /// <summary>
            /// Typed accessor for a non-public MessageHud field, looked up by name once when Native
            /// is first used.
            /// </summary>
            internal static readonly AccessTools.FieldRef<MessageHud, List<GameObject>> Unlocks =
                AccessTools.FieldRefAccess<MessageHud, List<GameObject>>("m_unlockMessages");
            internal static readonly AccessTools.FieldRef<MessageHud, GameObject> Biome =
                AccessTools.FieldRefAccess<MessageHud, GameObject>("m_biomeMsgInstance");
        }

        /// <summary>
        /// Forces normal wrapping on a notice text and narrows its width to the screen. If anything
        /// else later changes the wrapping mode or width, it gives up that property for good, and
        /// Restore leaves it alone.
        /// </summary>
        private sealed class NoticeWrapping
        {
            private readonly TMP_Text text;
            private readonly bool center;
            private readonly TextWrappingModes originalWrapping;
            private readonly float originalWidthDelta;
            private float appliedWidthDelta;
            private bool ownsWrapping = true;
            private bool ownsWidth = true;

            internal NoticeWrapping(TMP_Text text, bool center)
            {
                this.text = text;
                this.center = center;
                originalWrapping = text.textWrappingMode;
                // originalWidthDelta is the value Restore writes back; appliedWidthDelta is the
                // last value written here, used to spot edits made by other code.
                originalWidthDelta = appliedWidthDelta = text.rectTransform.sizeDelta.x;
                text.textWrappingMode = TextWrappingModes.Normal;
            }

            internal void Refresh()
            {
                if (text == null) return;
                if (text.textWrappingMode != TextWrappingModes.Normal) ownsWrapping = false;
                var rect = text.rectTransform;
                // Any difference from our last written value, however small, counts as another
                // writer taking over the width.
                if (rect.sizeDelta.x != appliedWidthDelta) ownsWidth = false;
                // Once either ownership flag is cleared, nothing sets it again, so this text is
                // never resized afterwards.
                if (!ownsWidth || !ownsWrapping || Screen.width <= 0) return;
                var canvas = text.canvas;
                if (canvas == null || canvas.renderMode == RenderMode.WorldSpace) return;
                // Overlay canvases map screen points with a null camera; camera-space canvases
                // need their worldCamera, so without one the mapping cannot be done.
                var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                if (canvas.renderMode != RenderMode.ScreenSpaceOverlay && camera == null) return;
                var safe = Screen.safeArea;
                // The safe area must be wider than the 16 px inset on each side, or the span
                // between the insets would be empty.
                if (safe.width <= 32f) return;
                // Measure in the notice's own space: canvas scale varies.
                var screen = RectTransformUtility.WorldToScreenPoint(camera, rect.position);
                // Both inset safe-area edges are mapped, at the notice's own screen height, into
                // the rect's local space, so left.x and right.x are distances from the pivot.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect,
                        new Vector2(safe.xMin + 16f, screen.y), camera, out var left) ||
                    !RectTransformUtility.ScreenPointToLocalPointInRectangle(rect,
                        new Vector2(safe.xMax - 16f, screen.y), camera, out var right)) return;
                float width = right.x - left.x;
                // Requires the pivot to lie strictly between the two edges; otherwise the pivot
                // clamps below would use a non-positive span.
                if (width <= 0f || left.x >= 0f || right.x <= 0f) return;
                // The pixel budget is 80% of the screen capped at 960 for the centre text, or 45%
                // capped at 520 for the side text, then scaled to local units. Example: on a 1920
                // screen whose canvas maps one pixel to two units, width is 3776, so centre gives
                // min(1536, 960) × 3776 / 1888 = 1920.
                float target = (center
                    ? Mathf.Min(Screen.width * 0.8f, 960f)
                    : Mathf.Min(Screen.width * 0.45f, 520f)) * width / (safe.width - 32f);
                // Keeps the part left of the pivot inside the left edge. Example: pivot 0.5 and
                // left.x −600 limit target to 1200.
                if (rect.pivot.x > 0f) target = Mathf.Min(target, -left.x / rect.pivot.x);
                if (rect.pivot.x < 1f) target = Mathf.Min(target, right.x / (1f - rect.pivot.x));
                // The width the rect would have with its original sizeDelta: current width minus
                // what we added. Side text is capped there and can only shrink; centre text may
                // grow up to its preferred width.
                float maximumWidthDelta = rect.rect.width + originalWidthDelta - appliedWidthDelta;
                if (maximumWidthDelta > 0f)
                    target = Mathf.Min(target, center ? Mathf.Max(maximumWidthDelta, text.preferredWidth) : maximumWidthDelta);
                // Skips the write once the width already matches, so a settled text is not resized
                // every tick.
                if (target <= 0f || Mathf.Approximately(target, rect.rect.width)) return;
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, target);
                // Records the sizeDelta the rect actually stored, so the next Refresh can tell our
                // write from anyone else's.
                appliedWidthDelta = rect.sizeDelta.x;
            }

            /// <summary>
            /// Undoes only values that are still exactly as this object left them.
            /// </summary>
            internal void Restore()
            {
                if (text == null) return;
                if (ownsWrapping && text.textWrappingMode == TextWrappingModes.Normal)
                    text.textWrappingMode = originalWrapping;
                var rect = text.rectTransform;
                if (ownsWidth && rect.sizeDelta.x == appliedWidthDelta)
                    rect.sizeDelta = new Vector2(originalWidthDelta, rect.sizeDelta.y);
            }
        }

        /// <summary>
        /// Snapshot of one text's original font, material and colour, plus its last seen content
        /// and transform, used to detect changes.
        /// </summary>
        private sealed class Label
        {
            internal readonly TMP_Text Text;
            private readonly TMP_FontAsset font;
            private readonly Material material;
            private readonly Color color;
            private string content;
            private Rect rect;
            private Vector3 position, scale;

            internal Label(TMP_Text text)
            {
                Text = text;
                font = text.font;
                material = text.fontSharedMaterial;
                color = text.color;
            }

            internal void Apply(bool on)
            {
                if (Text == null) return;
                // When the theme is on but has no body font, the original font and material are
                // used, so font and material always come from the same source.
                var themeFont = on ? KitAppearance.Font(KitFontRole.Body) : null;
                Text.font = themeFont != null ? themeFont : font;
                Text.fontSharedMaterial = themeFont != null ? themeFont.material : material;
                var colour = on ? KitAppearance.Color(KitColorRole.Text) : color;
                // Alpha is taken from the live text so fades driven through the colour are not
                // overwritten.
                colour.a = Text.color.a;
                Text.color = colour;
            }

            /// <summary>
            /// Compares and records in one call, so a second call without an intervening change
            /// returns false. Text must be non-null here; Refresh runs only for Alive surfaces and
            /// checks the body first.
            /// </summary>
            internal bool Changed()
            {
                var rectTransform = Text.rectTransform;
                bool changed = content != Text.text || rect != rectTransform.rect ||
                               position != rectTransform.localPosition || scale != rectTransform.localScale;
                content = Text.text;
                rect = rectTransform.rect;
                position = rectTransform.localPosition;
                scale = rectTransform.localScale;
                return changed;
            }

            internal void Restore()
            {
                if (Text == null) return;
                Text.font = font;
                Text.fontSharedMaterial = material;
                var colour = color;
                colour.a = Text.color.a;
                Text.color = colour;
            }
        }

        /// <summary>
        /// One notice: a title label, an optional body label, an optional native root and an
        /// optional background box. The card frame is created on first need.
        /// </summary>
        private sealed class Surface
        {
            internal readonly GameObject NativeRoot;
            private readonly Label first, second;
            private readonly Animator animator;
            private readonly UnityEngine.UI.Image box;
            private readonly Color boxColor;
            private bool boxHidden;
            private RectTransform frame;
            private CanvasGroup opacity;
            private bool styled, fresh = true;
            internal RectTransform Frame => frame;
            internal bool Owns(TMP_Text text) =>
                text != null && (first.Text == text || (second != null && second.Text == text));
            /// <summary>
            /// ReferenceEquals catches surfaces added without a root (the message texts); for the
            /// others, Unity's != reports a destroyed root. Either the title or the root being
            /// destroyed ends the surface.
            /// </summary>
            internal bool Alive => first.Text != null && (ReferenceEquals(NativeRoot, null) || NativeRoot != null);

            internal Surface(TMP_Text title, TMP_Text body, GameObject root, UnityEngine.UI.Image box)
            {
                NativeRoot = root;
                first = new Label(title);
                second = body != null ? new Label(body) : null;
                if (root != null) animator = root.GetComponentInChildren<Animator>();
                // The box is adopted only if it shares the title's parent, because the frame is
                // created under that parent and Fit copies the box's layout onto it.
                if (box != null && box.transform.parent == title.transform.parent)
                {
                    this.box = box;
                    boxColor = box.color;
                }
            }

            private void ShowBox(bool native)
            {
                // boxHidden makes writes happen only on transitions; hiding sets alpha to zero
                // rather than disabling the object.
                if (box == null || boxHidden == !native) return;
                boxHidden = !native;
                var colour = boxColor;
                if (!native) colour.a = 0f;
                box.color = colour;
            }

            internal void Refresh(bool changed)
            {
                bool on = KitAppearance.Active;
                // Restyles on the first refresh, on a global change, or when the theme has been
                // switched on or off since the last style.
                bool style = fresh || changed || on != styled;
                if (style) { first.Apply(on); second?.Apply(on); fresh = false; styled = on; }
                var text = first.Text;
                // Shown only while the theme is on, the title is visible and non-empty, and any
                // active animator's layer 0 state is not tagged "done".
                bool shown = on && text.gameObject.activeInHierarchy &&
                    !string.IsNullOrEmpty(text.text) &&
                    (animator == null || !animator.isActiveAndEnabled || !animator.GetCurrentAnimatorStateInfo(0).IsTag("done"));
                if (shown && frame == null) MakeFrame();
                // With no frame (never shown, or no card sprite), the native box stays visible.
                if (frame == null) { ShowBox(true); return; }
                frame.gameObject.SetActive(shown);
                ShowBox(!shown);
                if (!shown) return;
                // Combines renderer alpha and colour alpha, and follows the dimmer visible label.
                // Example: 0.5 × 0.8 gives 0.4.
                float alpha = text.canvasRenderer.GetAlpha() * text.color.a;
                if (second != null && second.Text != null && second.Text.gameObject.activeInHierarchy)
                    alpha = Mathf.Min(alpha, second.Text.canvasRenderer.GetAlpha() * second.Text.color.a);
                opacity.alpha = alpha;
                // Both snapshots must update every frame, which is why |= is used rather than a
                // short-circuiting ||.
                bool moved = first.Changed();
                if (second != null && second.Text != null) moved |= second.Changed();
                if (style || moved) Fit();
            }

            private void MakeFrame()
            {
                // Without a card sprite no frame is made, and Refresh tries again on each tick
                // while the notice is shown.
                var sprite = KitAppearance.Sprite(KitSurfaceRole.Card);
                if (sprite == null) return;
                var go = new GameObject("Crucible_NativeNoticeFrame", typeof(RectTransform),
                    typeof(CanvasGroup), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.LayoutElement));
                go.layer = first.Text.gameObject.layer;
                frame = (RectTransform)go.transform;
                frame.SetParent(first.Text.transform.parent, false);
                // Puts the frame right after the box in draw order, or at the title's index, which
                // pushes the title one place later so the frame draws behind it.
                frame.SetSiblingIndex(box != null ? box.transform.GetSiblingIndex() + 1 : first.Text.transform.GetSiblingIndex());
                // Centred defaults; Fit overwrites them with the box layout when a box exists.
                frame.anchorMin = frame.anchorMax = frame.pivot = new Vector2(0.5f, 0.5f);
                opacity = go.GetComponent<CanvasGroup>();
                opacity.blocksRaycasts = opacity.interactable = false;
                // Keeps any parent layout group from moving or sizing the frame.
                go.GetComponent<UnityEngine.UI.LayoutElement>().ignoreLayout = true;
                var image = go.GetComponent<UnityEngine.UI.Image>();
                image.raycastTarget = false;
                image.sprite = sprite;
                image.type = UnityEngine.UI.Image.Type.Sliced;
                KitAppearance.Fit(image, KitSurfaceRole.Card);
                Fit();
            }

            private void Fit()
            {
                // With a box, the frame copies the box's rect exactly and keeps only its own z.
                if (box != null)
                {
                    var source = box.rectTransform;
                    frame.anchorMin = source.anchorMin;
                    frame.anchorMax = source.anchorMax;
                    frame.pivot = source.pivot;
                    frame.anchoredPosition = source.anchoredPosition;
                    frame.sizeDelta = source.sizeDelta;
                    frame.localPosition = new Vector3(frame.localPosition.x, frame.localPosition.y, source.localPosition.z);
                    return;
                }
                bool any = false;
                var min = Vector2.zero;
                var max = Vector2.zero;
                Bounds(first, ref any, ref min, ref max);
                if (second != null && second.Text != null) Bounds(second, ref any, ref min, ref max);
                if (!any) return;
                // Horizontal and vertical padding per side; the final size adds it twice.
                var padding = new Vector2(12f, 8f);
                // With a notice plate, the frame covers the text and the visible plate. Its left
                // edge is moved to the reported left edge, and the padding is applied only once.
                if (KitNativeMenus.NoticePlate(first.Text, out float plateLeft, out var plate))
                {
                    var plateImage = plate != null ? plate.GetComponent<UnityEngine.UI.Image>() : null;
                    if (plateImage != null && plateImage.sprite != null &&
                        plate.gameObject.activeInHierarchy && plateImage.canvasRenderer.GetAlpha() > 0.01f)
                    {
                        var corners = new Vector3[4];
                        plate.GetWorldCorners(corners);
                        for (int i = 0; i < 4; i++)
                        {
                            var point = (Vector2)frame.parent.InverseTransformPoint(corners[i]);
                            min = Vector2.Min(min, point);
                            max = Vector2.Max(max, point);
                        }
                        // Moves the frame behind the plate when the plate is an earlier sibling,
                        // so the card does not cover it.
                        if (plate.parent == frame.parent && plate.GetSiblingIndex() < frame.GetSiblingIndex())
                            frame.SetSiblingIndex(plate.GetSiblingIndex());
                    }
                    // Padding is applied here and then zeroed so the final size does not add it
                    // again; the left edge is then replaced by the reported plate edge, mapped
                    // from world space into the parent.
                    min -= padding;
                    max += padding;
                    min.x = frame.parent.InverseTransformPoint(
                        new Vector3(plateLeft, first.Text.transform.position.y,
                            first.Text.transform.position.z)).x;
                    padding = Vector2.zero;
                }
                else
                {
                    // Source order, not a screen centre, is the contract for fallback
                    // messages. Keep Crucible immediately behind the notice it represents.
                    int titleIndex = first.Text.transform.GetSiblingIndex();
                    int frameIndex = frame.GetSiblingIndex();
                    // Example: with the title at 5 and the frame at 2, setting 4 leaves the frame
                    // at 4 and the title at 5. With the title at 3 and the frame at 6, setting 3
                    // shifts the title to 4.
                    if (frameIndex != titleIndex - 1) frame.SetSiblingIndex(frameIndex < titleIndex ? titleIndex - 1 : titleIndex);
                }
                // With a centred pivot, this places the middle of the frame at the centre of the
                // union, at the title's depth.
                frame.localPosition = new Vector3((min.x + max.x) * 0.5f, (min.y + max.y) * 0.5f, first.Text.transform.localPosition.z);
                // Example: min (−100, −20) and max (100, 20) with padding (12, 8) give a size of
                // 224 × 56.
                frame.sizeDelta = (max - min) + padding * 2f;
            }

            /// <summary>
            /// Refreshes the mesh so textBounds match this frame's text. It then maps the four
            /// bound corners from text space through world space into the frame's parent; the first
            /// corner seeds min and max.
            /// </summary>
            private void Bounds(Label label, ref bool any, ref Vector2 min, ref Vector2 max)
            {
                var text = label.Text;
                if (!text.gameObject.activeInHierarchy || string.IsNullOrEmpty(text.text)) return;
                text.ForceMeshUpdate();
                var bounds = text.textBounds;
                var low = bounds.min;
                var high = bounds.max;
                for (int x = 0; x < 2; x++)
                {
                    for (int y = 0; y < 2; y++)
                    {
                        var local = (Vector2)frame.parent.InverseTransformPoint(text.transform.TransformPoint(
                            new Vector3(x == 0 ? low.x : high.x, y == 0 ? low.y : high.y, 0f)));
                        if (!any) { min = max = local; any = true; }
                        else { min = Vector2.Min(min, local); max = Vector2.Max(max, local); }
                    }
                }
            }

            /// <summary>
            /// Restores the labels and the box; the frame is deactivated first because Destroy only
            /// takes effect at the end of the frame.
            /// </summary>
            internal void Dispose()
            {
                first.Restore();
                second?.Restore();
                if (box != null) ShowBox(true);
                if (frame != null) { frame.gameObject.SetActive(false); UnityEngine.Object.Destroy(frame.gameObject); }
            }
        }

        /// <summary>Create the presentation controller. Headless builds do no UI work.</summary>
        public static void Initialize()
        {
            // Repeat calls do nothing, and headless builds never subscribe.
            if (initialized || !CyribexHeadless.AllowsUi) return;
            initialized = true;
            dirty = true;
            KitAppearance.Changed += Changed;
            SceneManager.activeSceneChanged += SceneChanged;
        }
        private static void Changed() => dirty = true;
        /// <summary>
        /// A scene change drops every surface and the host, so the next Tick retargets from
        /// scratch.
        /// </summary>
        private static void SceneChanged(Scene before, Scene after) { Clear(); host = null; dirty = true; }

        /// <summary>Retarget to the current <see cref="MessageHud"/> and refresh ordered notices.</summary>
        public static void Tick()
        {
            if (!initialized || !CyribexHeadless.AllowsUi) return;
            var current = MessageHud.instance;
            // Uses Unity equality, so a destroyed host compares equal to null and triggers a
            // clear.
            if (host != current)
            {
                Clear();
                host = current;
                if (host != null)
                {
                    // The flag selects the narrower side budget (false) or the wider centre budget
                    // (true).
                    if (host.m_messageText != null) wrapping.Add(new NoticeWrapping(host.m_messageText, false));
                    if (host.m_messageCenterText != null) wrapping.Add(new NoticeWrapping(host.m_messageCenterText, true));
                    Add(host.m_messageText);
                    Add(host.m_messageCenterText);
                }
            }
            if (host == null) return;
            foreach (var item in wrapping) item.Refresh();
            var unlocks = Native.Unlocks(host);
            for (int i = 0; i < unlocks.Count; i++)
            {
                var root = unlocks[i];
                // Each root is added only once, until Clear runs or its surface dies.
                if (root == null || Has(root)) continue;
                var title = root.transform.Find("UnlockMessage/UnlockTitle");
                var body = root.transform.Find("UnlockMessage/UnlockDescription");
                var box = root.transform.Find("UnlockMessage/bkg");
                // An unlock row needs both a title and a description; its background box is
                // optional.
                if (title != null && body != null)
                    Add(title.GetComponent<TMP_Text>(), body.GetComponent<TMP_Text>(), root,
                        box != null ? box.GetComponent<UnityEngine.UI.Image>() : null);
            }
            var biome = Native.Biome(host);
            if (biome != null && !Has(biome))
            {
                var title = Utils.FindChild(biome.transform, "Title");
                // The biome surface has no body and no box, so Fit sizes it from the text bounds
                // or the notice plate.
                if (title != null) Add(title.GetComponent<TMP_Text>(), null, biome);
            }
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = surfaces.Count - 1; i >= 0; i--)
            {
                var surface = surfaces[i];
                if (!surface.Alive) { surface.Dispose(); surfaces.RemoveAt(i); continue; }
                surface.Refresh(dirty);
            }
            // Cleared only after every surviving surface has received it.
            dirty = false;
        }
        /// <summary>Only for a message already proved to have entered the native pipeline.</summary>
        public static RectTransform FrameOf(TMP_Text text)
        {
            // Returns the first owning surface's frame, which is null until that surface has been
            // shown with a card sprite.
            for (int i = 0; i < surfaces.Count; i++)
                if (surfaces[i].Owns(text)) return surfaces[i].Frame;
            return null;
        }

        /// <summary>
        /// Adds screen rectangles to the caller's list without clearing it.
        /// </summary>
        internal static void AppendShownRects(List<Rect> into)
        {
            if (into == null) return;
            // Occupancy comes from the tracked surfaces first.
            for (int i = 0; i < surfaces.Count; i++)
            {
                var frame = surfaces[i].Frame;
                if (frame != null && frame.gameObject.activeInHierarchy &&
                    KitHudLayout.ScreenRect(frame, out var rect))
                    into.Add(rect);
            }
            // Shown native unlock rows that no frame tracks still reserve their rectangle.
            if (host == null) return;
            var unlocks = KitNativeNotices.Native.Unlocks(host);
            if (unlocks == null) return;
            for (int i = 0; i < unlocks.Count; i++)
            {
                var root = unlocks[i];
                // Rows whose frame is active were already added above, so skipping them avoids
                // counting a row twice.
                if (root == null || !root.activeInHierarchy || FrameFor(root) != null) continue;
                var rect = root.transform.Find("UnlockMessage/bkg") as RectTransform;
                // Falls back to the message container when the row has no background.
                if (rect == null) rect = root.transform.Find("UnlockMessage") as RectTransform;
                if (rect != null && KitHudLayout.ScreenRect(rect, out var screenRect))
                    into.Add(screenRect);
            }
        }
        /// <summary>
        /// Only an active frame counts, so rows with hidden frames are reported through their
        /// native rectangle instead.
        /// </summary>
        private static RectTransform FrameFor(GameObject root)
        {
            for (int i = 0; i < surfaces.Count; i++)
                if (surfaces[i].NativeRoot == root && surfaces[i].Frame != null &&
                    surfaces[i].Frame.gameObject.activeInHierarchy) return surfaces[i].Frame;
            return null;
        }
        private static bool Has(GameObject root)
        {
            for (int i = 0; i < surfaces.Count; i++) if (surfaces[i].NativeRoot == root) return true;
            return false;
        }
        private static void Add(TMP_Text title, TMP_Text body = null, GameObject root = null,
            UnityEngine.UI.Image box = null)
        {
            // A null title is ignored, so a missing text component adds nothing.
            if (title != null) surfaces.Add(new Surface(title, body, root, box));
        }
        private static void Clear()
        {
            for (int i = 0; i < surfaces.Count; i++) surfaces[i].Dispose();
            surfaces.Clear();
            for (int i = 0; i < wrapping.Count; i++) wrapping[i].Restore();
            wrapping.Clear();
        }
        /// <summary>Restore texts and vanished-native animation frames.</summary>
        public static void Shutdown()
        {
            // Reverses Initialize; removing a handler that was never added does nothing.
            KitAppearance.Changed -= Changed;
            SceneManager.activeSceneChanged -= SceneChanged;
            Clear(); host = null;
            initialized = dirty = false;
        }
    }
}
