/*
 * Lays a themed look over existing UI components and can take it back later. Each look records the
 * component's own sprite, material, font, colors or transition when it is built. Apply(true)
 * writes themed values from KitAppearance, and Apply(false) or Dispose puts the recorded values
 * back. Each look also remembers what it wrote; on the next Apply, any mismatch means someone else
 * changed the component, so the look restores what is still its own, sets yielded, and leaves that
 * component alone from then on. Images the looks touch or create go into the shared owned set so
 * capture code can skip them.
 */
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GUIFramework;
namespace ZalraRia.Cyribex.Crucible.UI {
public static partial class KitNativeMenus {
    /// <summary>
    /// Themes one Image as a sliced sprite for its surface role; for the Window role it also keeps
    /// a child Image that draws the Frame sprite over the window plate.
    /// </summary>
    private sealed class ImageLook : IDisposable {
        internal readonly Image Image;
        private readonly Sprite original;
        private readonly Material material;
        private readonly Image.Type type;
        private readonly float ppu;
        private readonly KitSurfaceRole role;
        /// <summary>
        /// When true, an Image whose live state no longer matches the captured state before its
        /// first theming is yielded instead of themed.
        /// </summary>
        private readonly bool protectOffState;
        private Sprite assigned;
        private Material assignedMaterial;
        private float assignedPpu;
        private Image frame;
        /// <summary>
        /// applied means themed values are on the Image now; yielded means the Image was given up
        /// and every later Apply returns false.
        /// </summary>
        private bool applied, yielded;

        /// <summary>
        /// Captures the Image's state at construction, so the look must be built before anything
        /// else restyles the Image.
        /// </summary>
        internal ImageLook(Image image, KitSurfaceRole role, bool protectOffState = false) {
            Image = image; this.role = role; this.protectOffState = protectOffState;
            original = image.sprite; material = image.material; type = image.type;
            ppu = image.pixelsPerUnitMultiplier; owned.Add(image);
        }

        /// <summary>
        /// True only while every value this look wrote is still in place; Apply reads false as an
        /// outside edit.
        /// </summary>
        private bool Current => Image != null && Image.sprite == assigned
            && Image.material == assignedMaterial && Image.type == Image.Type.Sliced
            && Mathf.Approximately(Image.pixelsPerUnitMultiplier, assignedPpu);
        private bool OriginalCurrent => Image != null && Image.sprite == original
            && Image.material == material && Image.type == type
            && Mathf.Approximately(Image.pixelsPerUnitMultiplier, ppu);

        /// <summary>
        /// Returns true only when the themed sprite is on the Image after the call; ButtonLook
        /// relies on this to decide whether it may add its state sprites.
        /// </summary>
        internal bool Apply(bool on) {
            if (Image == null || yielded) return false;
            // Something else changed the Image since it was themed: give back only the values
            // still ours, then stop managing it.
            if (applied && !Current) { Restore(); yielded = true; return false; }
            if (!on) { Restore(); return false; }
            if (protectOffState && !applied && !OriginalCurrent) {
                yielded = true;
                return false;
            }
            Sprite sprite = KitAppearance.Sprite(role);
            // With no sprite for the role this returns false without restoring, so any earlier
            // themed state stays.
            if (sprite == null) return false;
            assigned = sprite;
            // The material is cleared and then read back, so assignedMaterial holds what the Image
            // reports for a cleared material and the checks in Current and Restore compare like
            // with like.
            Image.sprite = sprite; Image.material = null; assignedMaterial = Image.material;
            Image.type = Image.Type.Sliced;
            Fit(Image, KitAppearance.PixelsPerUnit(role));
            // The multiplier is read back after Fit, so the stored value is whatever Fit actually
            // set.
            assignedPpu = Image.pixelsPerUnitMultiplier; applied = true;
            Sprite edge = role == KitSurfaceRole.Window ? KitAppearance.Sprite(KitSurfaceRole.Frame) : null;
            // Hides an existing frame when no Frame sprite is available now, so a stale edge is
            // not left showing.
            if (frame != null) frame.gameObject.SetActive(edge != null);
            if (edge != null) {
                if (frame == null) {
                    GameObject go = new GameObject("Crucible_native_frame",
                        typeof(RectTransform), typeof(Image));
                    go.layer = Image.gameObject.layer;
                    RectTransform rect = (RectTransform) go.transform;
                    // Parented without keeping world position, then stretched to the full parent
                    // rect with zero offsets.
                    rect.SetParent(Image.transform, false);
                    rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
                    rect.offsetMin = rect.offsetMax = Vector2.zero;
                    // As first child, the frame draws above the window's own image but below all
                    // of the window's other children.
                    rect.SetAsFirstSibling();
                    frame = go.GetComponent<Image>();
                    // raycastTarget is off so the frame never intercepts clicks meant for the
                    // window.
                    frame.raycastTarget = false;
                    owned.Add(frame);
                }
                frame.sprite = edge; frame.type = Image.Type.Sliced;
                Fit(frame, KitAppearance.PixelsPerUnit(KitSurfaceRole.Frame));
                frame.gameObject.SetActive(true);
            }
            return true;
        }

        /// <summary>
        /// Each property reverts only if it still holds the value this look wrote, so an outside
        /// edit to one property survives while the others go back; the frame is hidden even when
        /// nothing was applied.
        /// </summary>
        private void Restore() {
            if (frame != null) frame.gameObject.SetActive(false);
            if (Image == null || !applied) return;
            if (Image.sprite == assigned) Image.sprite = original;
            if (Image.material == assignedMaterial) Image.material = material;
            // Compares against Sliced because Apply always writes that type.
            if (Image.type == Image.Type.Sliced) Image.type = type;
            if (Mathf.Approximately(Image.pixelsPerUnitMultiplier, assignedPpu))
                Image.pixelsPerUnitMultiplier = ppu;
            applied = false;
        }

        /// <summary>
        /// The Image itself is kept and only restored and released from owned; the generated frame
        /// object is destroyed.
        /// </summary>
        public void Dispose() {
            Restore(); owned.Remove(Image);
            if (frame != null) {
                owned.Remove(frame);
                UnityEngine.Object.Destroy(frame.gameObject);
            }
        }
    }

    /// <summary>
    /// Themes a Button by pairing an ImageLook on its target Image with a SpriteSwap transition
    /// whose hover, selected, pressed and disabled sprites come from the button roles.
    /// </summary>
    private sealed class ButtonLook : IDisposable {
        private readonly Button button;
        private readonly ImageLook image;
        private readonly Selectable.Transition transition;
        private readonly SpriteState sprites;
        private bool applied, yielded;
        private SpriteState assigned;
        internal ButtonLook(Button button, Image image) {
            this.button = button; this.image = new ImageLook(image, KitSurfaceRole.Button);
            transition = button.transition; sprites = button.spriteState;
        }
        internal void Apply(bool on) {
            if (button == null || yielded) return;
            // If the transition or sprite state was changed from outside, both the base image and
            // the transition are handed back and the button is yielded.
            if (applied && (button.transition != Selectable.Transition.SpriteSwap
                || !button.spriteState.Equals(assigned))) {
                image.Apply(false); Restore(); yielded = true; return;
            }
            if (!on) { image.Apply(false); Restore(); return; }
            // Without a base Button sprite, the button is fully restored rather than given only
            // its state sprites.
            if (KitAppearance.Sprite(KitSurfaceRole.Button) == null) { image.Apply(false); Restore(); return; }
            // The Image look yields to client-owned art; in that case assigning
            // its state/pointer swaps would still leave the button yielded.
            if (!image.Apply(true)) { Restore(); yielded = true; return; }
            // The hover sprite serves for both the highlighted and the selected state.
            assigned = new SpriteState {
                highlightedSprite = KitAppearance.Sprite(KitSurfaceRole.ButtonHover),
                selectedSprite = KitAppearance.Sprite(KitSurfaceRole.ButtonHover),
                pressedSprite = KitAppearance.Sprite(KitSurfaceRole.ButtonPressed),
                disabledSprite = KitAppearance.Sprite(KitSurfaceRole.ButtonDisabled)
            };
            button.transition = Selectable.Transition.SpriteSwap; button.spriteState = assigned;
            applied = true;
        }
        private void Restore() {
            if (button == null || !applied) return;
            // Only values still matching what this look assigned are reverted; a transition that
            // was already SpriteSwap before theming stays SpriteSwap.
            if (button.spriteState.Equals(assigned)) button.spriteState = sprites;
            if (button.transition == Selectable.Transition.SpriteSwap)
                button.transition = transition;
            applied = false;
        }
        public void Dispose() { Restore(); image.Dispose(); }
    }

    /// <summary>
    /// Swaps a TextMeshPro label's font and shared material for a themed font; the role is fixed at
    /// construction from the size, so a 24-point label uses Body and a 26-point one uses Display.
    /// </summary>
    private sealed class FontLook {
        private readonly TMP_Text label;
        private readonly TMP_FontAsset font;
        private readonly Material material;
        private readonly KitFontRole role;
        private TMP_FontAsset assigned;
        private Material assignedMaterial;
        private bool applied, yielded;
        internal FontLook(TMP_Text label) {
            this.label = label; font = label.font;
            material = label.fontSharedMaterial;
            role = label.fontSize >= 26f ? KitFontRole.Display : KitFontRole.Body;
        }
        /// <summary>
        /// Always hands out the captured native font and material, but returns true only when other
        /// is this same label.
        /// </summary>
        internal bool Describes(TMP_Text other, out TMP_FontAsset nativeFont,
            out Material nativeMaterial) {
            nativeFont = font; nativeMaterial = material;
            return other != null && other == label;
        }
        internal void Apply(bool on) {
            if (label == null || yielded) return;
            // The font or material was changed from outside since theming, so the look restores
            // and yields.
            if (applied && (label.font != assigned || label.fontSharedMaterial != assignedMaterial)) {
                Restore(); yielded = true; return;
            }
            if (!on) { Restore(); return; }
            TMP_FontAsset asset = KitAppearance.Font(role);
            // With no themed font, the label is left as it is, including any font this look
            // applied earlier.
            if (asset == null) return;
            assigned = asset; assignedMaterial = asset.material;
            label.font = asset; label.fontSharedMaterial = assignedMaterial; applied = true;
        }
        private void Restore() {
            if (label == null || !applied) return;
            // The material is read before the font is reassigned, and the choice on the next lines
            // is made on that earlier value.
            Material current = label.fontSharedMaterial;
            if (label.font == assigned) label.font = font;
            // A material the label picked up elsewhere is written back unchanged; only the themed
            // material is replaced with the captured one.
            label.fontSharedMaterial = current == assignedMaterial ? material : current;
            applied = false;
        }
    }

    /// <summary>
    /// Replaces a Toggle's checkbox with a generated switch. The native check and target graphics
    /// are hidden through zero-alpha colors and a ColorTint block, and a track Image with a child
    /// knob Image is placed inside the target.
    /// </summary>
    private sealed class SwitchLook : IDisposable {
        private readonly Toggle toggle;
        private readonly Graphic check, target;
        private readonly bool checkEnabled;
        private readonly Selectable.Transition transition;
        private readonly ColorBlock colors;
        private readonly Color targetColor;
        private readonly RectTransform root, thumb;
        private readonly Image track, knob;
        private bool applied, yielded;
        private ColorBlock assignedColors;
        private Color assignedColor;

        internal SwitchLook(Toggle toggle) {
            this.toggle = toggle; check = toggle.graphic; target = toggle.targetGraphic;
            checkEnabled = check.enabled; targetColor = target.color;
            transition = toggle.transition; colors = toggle.colors;
            // The native graphics go into owned so capture code does not theme them as well.
            if (check is Image) owned.Add((Image) check);
            if (target is Image) owned.Add((Image) target);

            GameObject go = new GameObject("Crucible_native_switch",
                typeof(RectTransform), typeof(Image));
            go.layer = target.gameObject.layer;
            root = (RectTransform) go.transform;
            root.SetParent(target.transform, false);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
            // The track is 36 by 18, so its half-width is 18; the knob's ±9 offset in Apply puts
            // its centre halfway between the track centre and each end.
            root.sizeDelta = new Vector2(36f, 18f);
            track = go.GetComponent<Image>(); track.raycastTarget = false;
            track.type = Image.Type.Sliced; owned.Add(track);

            GameObject child = new GameObject("Thumb",
                typeof(RectTransform), typeof(Image));
            child.layer = go.layer;
            thumb = (RectTransform) child.transform;
            thumb.SetParent(root, false);
            thumb.anchorMin = thumb.anchorMax = thumb.pivot = new Vector2(0.5f, 0.5f);
            thumb.sizeDelta = new Vector2(PlatePadX, PlatePadX);
            knob = child.GetComponent<Image>(); knob.raycastTarget = false;
            knob.type = Image.Type.Sliced; owned.Add(knob);
            // The switch stays hidden until the first Apply(true).
            root.gameObject.SetActive(false);
        }

        internal void Apply(bool on) {
            if (toggle == null || root == null || yielded) return;
            // Any swapped graphic, changed transition, changed color block or recolored target
            // counts as an outside edit and makes the look yield.
            if (applied && (toggle.targetGraphic != target || toggle.graphic != check
                || toggle.transition != Selectable.Transition.ColorTint
                || !toggle.colors.Equals(assignedColors)
                || target.color != assignedColor)) {
                Restore(); yielded = true; return;
            }
            if (!on) { Restore(); return; }
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
            // Built once per applied period from the captured colors, keeping their RGB with alpha
            // zero; fadeDuration 0 makes tint changes snap rather than animate.
            if (!applied) {
                assignedColors = colors;
                assignedColors.normalColor = Clear(colors.normalColor);
                assignedColors.highlightedColor = Clear(colors.highlightedColor);
                assignedColors.pressedColor = Clear(colors.pressedColor);
                assignedColors.selectedColor = Clear(colors.selectedColor);
                assignedColors.disabledColor = Clear(colors.disabledColor);
                assignedColors.fadeDuration = 0f;
                toggle.colors = assignedColors;
                toggle.transition = Selectable.Transition.ColorTint;
                assignedColor = Clear(targetColor); target.color = assignedColor;
                // When check and target are one graphic it stays enabled and is hidden by its zero
                // alpha alone.
                if (check != target) check.enabled = false;
                applied = true;
            }
            // Reassert every frame so native rebuilds cannot reveal client plates.
            Sprite plate = KitAppearance.Sprite(KitSurfaceRole.Field);
            if (track.sprite != plate) track.sprite = plate;
            Fit(track, KitAppearance.PixelsPerUnit(KitSurfaceRole.Field));
            Sprite knobSprite = KitAppearance.Sprite(KitSurfaceRole.Card);
            if (knob.sprite != knobSprite) knob.sprite = knobSprite;
            Fit(knob, KitAppearance.PixelsPerUnit(KitSurfaceRole.Card));
            // A non-interactable toggle draws both the track and the knob at 0.4 alpha.
            float fade = toggle.IsInteractable() ? 1f : 0.4f;
            // The track uses the Accent color when on and Shade when off; the knob below uses the
            // Text color.
            Color color = KitAppearance.Color(toggle.isOn
                ? KitColorRole.Accent : KitColorRole.Shade);
            color.a = fade;
            if (track.color != color) track.color = color;
            color = KitAppearance.Color(KitColorRole.Text);
            color.a = fade;
            if (knob.color != color) knob.color = color;
            Vector2 knobPos = new Vector2(toggle.isOn ? 9f : -9f, 0f);
            if (thumb.anchoredPosition != knobPos) thumb.anchoredPosition = knobPos;
            // The root is anchored at the target's centre, so half the width is subtracted from
            // BoxCenter, which is measured from the left edge: a 40-wide rect with centre 20 gives
            // offset 0.
            Vector2 rootPos = new Vector2(BoxCenter() - target.rectTransform.rect.width * 0.5f, 0f);
            if (root.anchoredPosition != rootPos) root.anchoredPosition = rootPos;
        }

        /// <summary>
        /// Returns the horizontal centre of the area the target actually draws, measured from its
        /// left edge. For a preserve-aspect Simple image, the drawn width shrinks to the sprite's
        /// aspect and is placed along the pivot. Example: a 100×20 rect, a square sprite and pivot
        /// 0 give width 20 and centre 10.
        /// </summary>
        private float BoxCenter() {
            Rect rect = target.rectTransform.rect;
            Image image = target as Image;
            if (image != null && image.preserveAspect && image.sprite != null
                && image.type == Image.Type.Simple && rect.height > 0f) {
                if (image.sprite.rect.height > 0f) {
                    float width = Mathf.Min(rect.width,
                        rect.height * image.sprite.rect.width / image.sprite.rect.height);
                    return (rect.width - width)
                        * target.rectTransform.pivot.x + width * 0.5f;
                }
            }
            return rect.width * 0.5f;
        }

        private static Color Clear(Color color) { color.a = 0f; return color; }

        /// <summary>
        /// Hides the switch even when not applied; native settings revert only where they still
        /// hold the assigned values.
        /// </summary>
        private void Restore() {
            if (root != null) root.gameObject.SetActive(false);
            if (!applied) return;
            if (toggle != null) {
                if (toggle.colors.Equals(assignedColors)) toggle.colors = colors;
                if (toggle.transition == Selectable.Transition.ColorTint)
                    toggle.transition = transition;
            }
            // The check is re-enabled to its captured state only while it is still disabled.
            if (check != null && check != target && !check.enabled) check.enabled = checkEnabled;
            if (target != null && target.color == assignedColor) target.color = targetColor;
            applied = false;
        }

        /// <summary>
        /// Destroying the root also removes its child knob; the native graphics are restored and
        /// released from owned.
        /// </summary>
        public void Dispose() {
            Restore();
            owned.Remove(track); owned.Remove(knob);
            if (check is Image) owned.Remove((Image) check);
            if (target is Image) owned.Remove((Image) target);
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
        }
    }

    private sealed partial class TextButtonLook : IDisposable {
        /// <summary>
        /// True only when all three static Selectable getter delegates are available; Surface
        /// creates text button looks only in that case.
        /// </summary>
        internal static bool Supported {
            get {
                return pointerInside != null && pointerDown != null && selected != null;
            }
        }

        /// <summary>
        /// Finds a non-public instance property of Selectable by name and binds its getter as an
        /// open-instance delegate; a missing property or a getter that cannot bind gives null
        /// instead of an exception.
        /// </summary>
        private static Func<Selectable, bool> Getter(string name) {
            MethodInfo method = typeof(Selectable).GetProperty(name,
                BindingFlags.Instance | BindingFlags.NonPublic)?.GetGetMethod(true);
            try { return method == null ? null : (Func<Selectable, bool>)Delegate.CreateDelegate(
                typeof(Func<Selectable, bool>), method); }
            catch (Exception) { return null; }
        }

        private readonly Button button;
        private readonly Graphic originalGraphic;
        private readonly TMP_Text target;
        private readonly RectTransform source, rect;
        private readonly Image background;
        private readonly KitNativeMenuTextButton refresh;
        /// <summary>
        /// True when the label sits on the button's own object, in which case the background is
        /// placed beside the button rather than inside it.
        /// </summary>
        private readonly bool sibling;
        private bool on, yielded, disposed;

        internal TextButtonLook(Button button, TMP_Text target) {
            this.button = button; originalGraphic = button.targetGraphic; this.target = target;
            source = (RectTransform) button.transform;
            sibling = target.transform == source;
            GameObject go = new GameObject("Crucible_native_text_button_" + button.name,
                typeof(RectTransform), typeof(LayoutElement), typeof(Image));
            go.layer = button.gameObject.layer;
            // ignoreLayout keeps layout groups from giving the background a slot of its own.
            go.GetComponent<LayoutElement>().ignoreLayout = true;
            rect = (RectTransform) go.transform;
            rect.SetParent(sibling ? source.parent : source, false);
            // Only the child case is stretched here to fill the button and set as first child, so
            // it draws behind the button's content.
            if (!sibling) {
                rect.SetAsFirstSibling();
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
            }
            background = go.GetComponent<Image>(); background.raycastTarget = false;
            background.type = Image.Type.Sliced; owned.Add(background);
            refresh = go.AddComponent<KitNativeMenuTextButton>();
            // The component on the background object calls Draw through this callback.
            refresh.Refresh = Draw;
            go.SetActive(false);
        }

        /// <summary>
        /// Stores the requested state and redraws at once.
        /// </summary>
        internal void Apply(bool enabled) { on = enabled; Draw(); }
    }
}
}
