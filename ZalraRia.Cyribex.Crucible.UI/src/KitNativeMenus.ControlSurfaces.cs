/*
 * Captures native game UI surfaces and repaints them through look objects: an expanded settings
 * dropdown list, copied menu entry buttons, the feedback panel, inventory action buttons, minimap
 * labels and the public-position toggle, held achievement popups and the split dialog. Each
 * wrapper records the native sprites, materials, fonts, graphics or bindings it found, checks them
 * again before painting, and refuses or yields (restoring what it painted) when they differ. The
 * wrappers share the owned set, the On flag, the dropdownGeneration and mapGeneration counters and
 * the registries read by the Harmony patches. For dropdowns, the Show prefix calls BeforeShow,
 * native Show builds the list, the postfix calls AfterShow to capture it, and Tick later keeps the
 * capture in step with the live popup and On state.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public static partial class KitNativeMenus
    {
        private sealed partial class SettingsDropdown : IDisposable
        {
            /// <summary>
            /// Runs from the Show postfix and adopts the popup that native Show just built.
            /// Painting happens only when every captured image and font matches the template
            /// baseline; otherwise the popup is kept unpainted and the reason is left in refusal.
            /// </summary>
            internal void AfterShow()
            {
                // The popup is read through dropdownPopup; with no Control the result is null,
                // which releases any earlier capture and stops.
                var current = Control != null ? dropdownPopup.GetValue(Control) as GameObject : null;
                // A repeated Show on the same popup is skipped so the same images and fonts are
                // not captured twice.
                if (current == Popup) return;
                // Releases the previous popup's looks before adopting a new one, so old looks are
                // disposed and appliedGeneration is reset.
                ReleasePopup();
                if (current == null) return;
                Popup = current;
                // Capture needs the BeforeShow verification, an untouched template and a popup
                // that passes Native under Root; if any check fails, the popup is tracked but left
                // unpainted.
                if (!showVerified || !TemplateUntouched || !Native(current.transform, Root))
                {
                    // An earlier, more specific refusal is kept; this message is only a fallback.
                    if (refusal.Length == 0) refusal = "Expanded list baseline or native ancestry unavailable";
                    return;
                }
                var window = current.GetComponent<Image>();
                // Only the window background passes protectOffState as true; rows, handle and
                // track use the default false.
                if (window != null) CaptureImage(window, KitSurfaceRole.Window, true);
                foreach (var toggle in current.GetComponentsInChildren<Toggle>(true))
                    if (Native(toggle.transform, Root))
                    {
                        // The row background is the toggle's target graphic. It is skipped when it
                        // is the same object as the checkmark graphic, so the check mark is never
                        // painted as a row.
                        var row = toggle.targetGraphic as Image;
                        if (row != null && row != toggle.graphic) CaptureImage(row, KitSurfaceRole.Row);
                    }
                foreach (var scroll in current.GetComponentsInChildren<Scrollbar>(true))
                    if (Native(scroll.transform, Root))
                    {
                        // The handle image comes from handleRect and is painted as Card; the
                        // scrollbar's own target graphic is the track and is painted as Field.
                        var handle = scroll.handleRect != null ? scroll.handleRect.GetComponent<Image>() : null;
                        if (handle != null) CaptureImage(handle, KitSurfaceRole.Card);
                        var track = scroll.targetGraphic as Image;
                        if (track != null) CaptureImage(track, KitSurfaceRole.Field);
                    }
                foreach (var font in current.GetComponentsInChildren<TMP_Text>(true))
                    if (Native(font.transform, Root))
                    {
                        // Each native text must match a template font by asset and shared
                        // material. One mismatch sets refusal, but the loop goes on, so the fonts
                        // that did match are still collected and then released below.
                        if (!templateFonts.Exists(original => original.Matches(font)))
                            refusal = "Expanded font differs from native template baseline";
                        else fonts.Add(new FontLook(font));
                    }
                // Any refusal, from here or from CaptureImage, drops all partial captures. Popup
                // is put back after ReleasePopup so Tick sees the same popup, finds no looks and
                // does not treat the list as new.
                if (refusal.Length != 0)
                {
                    var visible = Popup;
                    ReleasePopup();
                    Popup = visible;
                }
                else Apply();
            }

            /// <summary>
            /// Captures one native image for painting in the given role. It refuses when the image
            /// is already in owned or when no template image matches its sprite, material, type and
            /// pixels-per-unit multiplier.
            /// </summary>
            private void CaptureImage(Image image, KitSurfaceRole role, bool protectOffState = false)
            {
                if (image == null || !Native(image.transform, Root)) return;
                // An image reached twice, for example a scrollbar whose handle and track share one
                // Image, is skipped quietly rather than refused.
                if (capturedImages.Contains(image)) return;
                if (owned.Contains(image) || !templateImages.Exists(original => original.Matches(image)))
                {
                    refusal = "Expanded image differs from native template baseline or is already owned";
                    return;
                }
                // images keeps the looks in capture order for painting; capturedImages only exists
                // for the duplicate check above.
                images.Add(new ImageLook(image, role, protectOffState));
                capturedImages.Add(image);
            }

            /// <summary>
            /// Paints every captured look with the current On state, then records the generation
            /// and state so Tick repaints only when one of them changes.
            /// </summary>
            private void Apply()
            {
                foreach (var look in images) look.Apply(On);
                foreach (var look in fonts) look.Apply(On);
                appliedGeneration = dropdownGeneration;
                appliedOn = On;
            }

            /// <summary>
            /// Called outside the Show path. A popup that appears here without AfterShow is adopted
            /// but marked refused, so it is never painted.
            /// </summary>
            internal void Tick()
            {
                var current = Control != null ? dropdownPopup.GetValue(Control) as GameObject : null;
                // Under Unity equality a destroyed popup equals null, so current != Popup can be
                // false while looks are still held. The second clause releases those looks.
                if (current != Popup || (Popup == null && (images.Count != 0 || fonts.Count != 0)))
                {
                    ReleasePopup();
                    if (current != null)
                    {
                        Popup = current;
                        refusal = "Expanded list was not captured at native creation";
                    }
                }
                else if (Popup != null && images.Count + fonts.Count > 0 &&
                    (appliedOn != On || appliedGeneration != dropdownGeneration)) Apply();
            }

            /// <summary>
            /// Image looks are disposed, while font looks are only reset with Apply(false). Setting
            /// appliedGeneration to -1 marks that nothing is applied.
            /// </summary>
            private void ReleasePopup()
            {
                foreach (var look in images) look.Dispose();
                foreach (var look in fonts) look.Apply(false);
                images.Clear(); capturedImages.Clear(); fonts.Clear();
                Popup = null;
                appliedGeneration = -1;
            }

            /// <summary>
            /// Diagnostic snapshot as an anonymous object. Missing objects report instance ID 0 or
            /// an empty name, and Verified needs both a passed show check and an empty refusal.
            /// </summary>
            internal object Status
            {
                get
                {
                    return new
                    {
                        Root = Root != null ? Root.name : "",
                        Control = Control != null ? Control.GetInstanceID() : 0,
                        Template = Template != null ? Template.GetInstanceID() : 0,
                        Popup = Popup != null ? Popup.GetInstanceID() : 0,
                        Showing = Control != null && Control.IsExpanded,
                        Captured = images.Count + fonts.Count > 0,
                        Verified = showVerified && refusal.Length == 0,
                        TemplateUntouched,
                        Refusal = refusal,
                        Images = images.Count,
                        Fonts = fonts.Count
                    };
                }
            }

            /// <summary>
            /// Only the popup captures are released here.
            /// </summary>
            public void Dispose()
            {
                ReleasePopup();
            }
        }

        /// <summary>
        /// Snapshot of an image's sprite, material, type and pixels-per-unit multiplier. Current is
        /// false once the image is destroyed or any value changes. Matches compares another image
        /// with the snapshot using exact float equality, which lets CaptureImage accept popup
        /// images copied from the template.
        /// </summary>
        private sealed class TemplateImage
        {
            private readonly Image image;
            private readonly Sprite sprite;
            private readonly Material material;
            private readonly Image.Type type;
            private readonly float ppu;

            internal TemplateImage(Image image)
            {
                this.image = image;
                sprite = image.sprite; material = image.material; type = image.type;
                ppu = image.pixelsPerUnitMultiplier;
            }
            internal bool Current
            {
                get
                {
                    return image != null && image.sprite == sprite && image.material == material &&
                        image.type == type && image.pixelsPerUnitMultiplier == ppu;
                }
            }
            internal bool Matches(Image other)
            {
                return other != null && other.sprite == sprite && other.material == material &&
                    other.type == type && other.pixelsPerUnitMultiplier == ppu;
            }
        }

        /// <summary>
        /// Snapshot of a text's font asset and shared material. Current checks the recorded text
        /// and Matches checks any other text; AfterShow uses Matches to compare expanded fonts with
        /// the template.
        /// </summary>
        private sealed class TemplateFont
        {
            private readonly TMP_Text font;
            private readonly TMP_FontAsset asset;
            private readonly Material material;

            internal TemplateFont(TMP_Text font)
            {
                this.font = font; asset = font.font; material = font.fontSharedMaterial;
            }
            internal bool Current
            {
                get
                {
                    return font != null && font.font == asset && font.fontSharedMaterial == material;
                }
            }
            internal bool Matches(TMP_Text other)
            {
                return other != null && other.font == asset && other.fontSharedMaterial == material;
            }
        }
        /// <summary>
        /// Wraps TMP_Dropdown.Show for every dropdown, but only those registered in
        /// settingsDropdowns are touched. Both hooks return void, so native Show always runs
        /// between BeforeShow and AfterShow.
        /// </summary>
        [HarmonyPatch(typeof(TMP_Dropdown), "Show")]
        private static class NativeSettingsDropdownShow
        {
            private static void Prefix(TMP_Dropdown __instance)
            {
                SettingsDropdown native;
                if (settingsDropdowns.TryGetValue(__instance, out native)) native.BeforeShow();
            }
            private static void Postfix(TMP_Dropdown __instance)
            {
                SettingsDropdown native;
                if (settingsDropdowns.TryGetValue(__instance, out native)) native.AfterShow();
            }
        }

        /// <summary>
        /// Paints one copied menu button, either through an image-backed ButtonLook or a text-only
        /// TextButtonLook, with an optional FontLook for its label.
        /// </summary>
        internal sealed class EntryLook : IDisposable
        {
            private readonly Button button;
            private readonly ButtonLook image;
            private readonly TextButtonLook text;
            private readonly FontLook font;
            private bool applied;
            private bool on;

            private EntryLook(Button button, ButtonLook image, TextButtonLook text,
                FontLook font)
            {
                this.button = button; this.image = image; this.text = text; this.font = font;
            }

            /// <summary>
            /// Returns null whenever the copy cannot be painted: no copy, an owned source
            /// background, or a target graphic that is neither an Image nor text.
            /// </summary>
            internal static EntryLook Prepare(Button copy, Button source)
            {
                if (copy == null) return null;
                // The copy inherits the source's own text button labels and
                // markers. Destroy them first: otherwise the entry captures a
                // foreign label as its text button's label and repaints it.
                foreach (var existing in copy.GetComponentsInChildren<KitNativeMenuTextButton>(true))
                    if (existing != null && existing.gameObject != copy.gameObject)
                        UnityEngine.Object.DestroyImmediate(existing.gameObject);
                // The null check skips markers already destroyed along with an earlier parent in
                // this same pass; the array is a snapshot, so destroying during the loop is
                // allowed.
                foreach (var marker in copy.GetComponentsInChildren<Transform>(true))
                    if (marker != null && marker != copy.transform &&
                        marker.name.StartsWith("Crucible_native_", StringComparison.Ordinal))
                        UnityEngine.Object.DestroyImmediate(marker.gameObject);
                // Fonts are paired with the source by position only when both hierarchies hold the
                // same number of texts. Example: 2 against 3 leaves every copied font as it was. A
                // pair is also skipped when NativeFont returns false.
                var fonts = copy.GetComponentsInChildren<TMP_Text>(true);
                var nativeFonts = source != null ? source.GetComponentsInChildren<TMP_Text>(true)
                    : Array.Empty<TMP_Text>();
                if (fonts.Length == nativeFonts.Length)
                    for (var index = 0; index < fonts.Length; index++)
                    {
                        TMP_FontAsset asset; Material material;
                        if (NativeFont(nativeFonts[index], out asset, out material))
                        {
                            fonts[index].font = asset;
                            fonts[index].fontSharedMaterial = material;
                        }
                    }
                // The label is the target graphic when that is text; otherwise it is the only text
                // in the copy, and with two or more texts there is none.
                var graphic = copy.targetGraphic;
                var label = graphic as TMP_Text;
                if (label == null && fonts.Length == 1) label = fonts[0];
                var background = graphic as Image;
                if (background != null)
                {
                    // The copy is not painted when the source's background is already in owned.
                    if (source != null && source.targetGraphic is Image nativeImage && owned.Contains(nativeImage))
                        return null;
                    return new EntryLook(copy, new ButtonLook(copy, background),
                        null, label != null ? new FontLook(label) : null);
                }
                // The text path needs the target graphic to be missing or text, a label, and
                // TextButtonLook.Supported.
                if (graphic == null || graphic is TMP_Text)
                    if (label != null && TextButtonLook.Supported)
                        return new EntryLook(copy, null, new TextButtonLook(copy, label),
                            new FontLook(label));
                return null;
            }

            /// <summary>
            /// The text look is applied on every call, but the image and font only on the first
            /// call or when On has changed since the last one. Example: two calls with On true
            /// paint the image once.
            /// </summary>
            internal void Apply()
            {
                if (button == null) return;
                var state = On;
                if (text != null) text.Apply(state);
                if (applied && state == on) return;
                applied = true; on = state;
                if (image != null) image.Apply(state);
                if (font != null) font.Apply(state);
            }
            /// <summary>
            /// Fonts are restored with Apply(false) instead of being disposed.
            /// </summary>
            public void Dispose()
            {
                if (image != null) image.Dispose();
                if (text != null) text.Dispose();
                if (font != null) font.Apply(false);
            }
        }

        /// <summary>
        /// Paints the Feedback panel body through a Surface. It remembers the body's tint, sprite,
        /// material, type and multiplier and six selectable bindings, and yields for good once any
        /// of them drift.
        /// </summary>
        private sealed class FeedbackSurface : IDisposable
        {
            internal readonly global::Feedback Host;
            private readonly Image body;
            private readonly Surface look;
            private readonly UnityEngine.Color tint;
            private readonly Sprite original;
            private readonly Material material;
            private readonly Image.Type type;
            private readonly float ppu;
            private readonly Selectable[] bindings;
            /// <summary>
            /// The assigned fields hold the body values left by the last painted pass; they become
            /// the baseline while applied is true.
            /// </summary>
            private Sprite assigned;
            private Material assignedMaterial;
            private Image.Type assignedType;
            private float assignedPpu;
            private bool applied;
            private bool yielded;

            internal object Status
            {
                get
                {
                    return new
                    {
                        Alive = Host != null,
                        Activated = Host != null && Host.gameObject.activeInHierarchy,
                        Painted = applied,
                        Yielded = yielded,
                        Role = "panel",
                        Images = look.Images,
                        Buttons = look.Buttons,
                        Switches = look.Switches,
                        Labels = look.Labels,
                        Proof = "Native69 exact Feedback instance; root shade/content/callbacks unchanged"
                    };
                }
            }

            /// <summary>
            /// The binding order matters, because CurrentBindings compares the array with the host
            /// fields by index.
            /// </summary>
            internal FeedbackSurface(global::Feedback host, Image image)
            {
                Host = host;
                body = image;
                tint = image.color;
                original = image.sprite;
                material = image.material;
                type = image.type; ppu = image.pixelsPerUnitMultiplier;
                bindings = new Selectable[] { host.m_subject, host.m_text, host.m_sendButton,
                    host.m_catBug, host.m_catFeedback, host.m_catIdea };
                look = new Surface(host.gameObject);
            }

            private bool CurrentBindings()
            {
                return Host != null && bindings[0] == Host.m_subject && bindings[1] == Host.m_text &&
                    bindings[2] == Host.m_sendButton && bindings[3] == Host.m_catBug &&
                    bindings[4] == Host.m_catFeedback && bindings[5] == Host.m_catIdea;
            }

            /// <summary>
            /// Nothing in this class clears yielded, so one failed check stops all later painting
            /// of this host.
            /// </summary>
            internal void Apply(bool on)
            {
                if (yielded) return;
                // The body must still match a baseline: the values it assigned when it last
                // painted, or the original values while nothing is painted. The multiplier is
                // compared with Mathf.Approximately.
                if (NativeFeedback() != Host || !CurrentBindings() || FeedbackBody(Host) != body ||
                    !Native(body.transform, Host.gameObject) || body.color != tint ||
                    (applied && (body.sprite != assigned || body.material != assignedMaterial || body.type != assignedType ||
                    !Mathf.Approximately(body.pixelsPerUnitMultiplier, assignedPpu))) ||
                    (!applied && (body.sprite != original || body.material != material || body.type != type ||
                    !Mathf.Approximately(body.pixelsPerUnitMultiplier, ppu))))
                {
                    Dispose();
                    yielded = true;
                    return;
                }
                // dirty is passed through unchanged; the Surface decides what to repaint.
                look.Refresh(on, dirty);
                // The pass counts as painted only when on and the body now shows the non-null
                // Window sprite. An off pass leaves applied false, so the next check uses the
                // originals.
                applied = on && body.sprite == KitAppearance.Sprite(KitSurfaceRole.Window) && body.sprite != null;
                if (applied)
                {
                    assigned = body.sprite;
                    assignedMaterial = body.material;
                    assignedType = body.type;
                    assignedPpu = body.pixelsPerUnitMultiplier;
                }
            }

            /// <summary>
            /// Resets applied so the next Apply compares the body against its original values; it
            /// does not set yielded.
            /// </summary>
            public void Dispose()
            {
                look.Dispose();
                applied = false;
            }
        }

        /// <summary>
        /// Follows one inventory button, read from InventoryGui by its delegate. It captures each
        /// new button instance once and yields when that button's target graphic changes.
        /// </summary>
        private sealed class InventoryAction : IDisposable
        {
            internal readonly string Id;
            internal Button Button { get; private set; }
            private readonly Func<global::InventoryGui, Button> read;
            private Graphic originalGraphic;
            private ButtonLook imageLook;
            private TextButtonLook textLook;
            private FontLook fontLook;
            internal bool Captured { get { return imageLook != null || textLook != null; } }
            internal bool Yielded { get; private set; }
            internal int LabelCandidates { get; private set; }

            internal InventoryAction(string id, Func<global::InventoryGui, Button> read)
            {
                this.Id = id;
                this.read = read;
            }
            internal void Refresh(global::InventoryGui gui, bool on)
            {
                // ReferenceEquals bypasses Unity null, so replacing a destroyed button is still
                // noticed. The Dispose that follows clears Yielded, so a yield only lasts for one
                // button instance.
                var next = read(gui);
                if (!ReferenceEquals(next, Button))
                {
                    Dispose();
                    Button = next;
                    if (next != null) Capture(gui);
                }
                if (Button == null || Yielded || !Captured) return;
                // Once the target graphic differs from the one captured, the looks are released
                // and nothing is painted until read returns a different button.
                if (Button.targetGraphic != originalGraphic)
                {
                    Release();
                    Yielded = true;
                    return;
                }
                if (imageLook != null) imageLook.Apply(on);
                if (textLook != null) textLook.Apply(on);
                if (fontLook != null) fontLook.Apply(on);
            }
            /// <summary>
            /// Nothing is captured when the button fails Native for the gui, when another action
            /// has already captured the same button (the first one keeps it), or when the target
            /// graphic sits outside the button or fails Native.
            /// </summary>
            private void Capture(global::InventoryGui gui)
            {
                if (!Native(Button.transform, gui.gameObject)) return;
                foreach (var action in inventoryActions)
                    if (!ReferenceEquals(action, this) && action.Button == Button && action.Captured)
                        return;
                originalGraphic = Button.targetGraphic;
                if (originalGraphic != null && (!originalGraphic.transform.IsChildOf(Button.transform) ||
                    !Native(originalGraphic.transform, gui.gameObject)))
                    return;
                // A directly assigned target owns the label. A missing one is
                // accepted only when exactly one native label belongs directly
                // to the button, so an optional amount label cannot be guessed
                // and grandchildren from another button can never qualify.
                var label = originalGraphic as TMP_Text;
                if (label == null)
                {
                    // A candidate counts only when its nearest Button ancestor is this button.
                    // Example: one direct label plus an amount label gives 2, so label becomes
                    // null and the text path is skipped.
                    foreach (var candidate in Button.GetComponentsInChildren<TMP_Text>(true))
                        if (candidate.GetComponentInParent<Button>(true) == Button && Native(candidate.transform, gui.gameObject))
                        { label = candidate; LabelCandidates++; }
                    if (LabelCandidates != 1) label = null;
                }
                else LabelCandidates = 1;
                // A background in owned is refused, so this action captures nothing.
                var background = originalGraphic as Image;
                if (background != null)
                {
                    // Never take another component's nested background as this action.
                    if (owned.Contains(background)) return;
                    imageLook = new ButtonLook(Button, background);
                }
                else if (originalGraphic == null || originalGraphic is TMP_Text)
                {
                    if (label != null && TextButtonLook.Supported)
                        textLook = new TextButtonLook(Button, label);
                }
                // A font look is added only when an image or text look was captured.
                if (Captured && label != null) fontLook = new FontLook(label);
            }

            /// <summary>
            /// Clears the looks but keeps Button and Yielded, so a yielded action stays silent for
            /// the same button.
            /// </summary>
            private void Release()
            {
                if (imageLook != null) imageLook.Dispose();
                if (textLook != null) textLook.Dispose();
                if (fontLook != null) fontLook.Apply(false);
                imageLook = null; textLook = null; fontLook = null;
            }

            /// <summary>
            /// Clears identity as well, so the next Refresh captures again from scratch.
            /// </summary>
            public void Dispose()
            {
                Release();
                Button = null;
                originalGraphic = null;
                Yielded = false; LabelCandidates = 0;
            }
        }

        /// <summary>
        /// Paints the minimap biome label fonts and the public-position toggle. Each one is
        /// captured lazily, once it is active, and the fields read from the Minimap at construction
        /// define which objects belong to it.
        /// </summary>
        private sealed class MapControls : IDisposable
        {
            private readonly global::Minimap map;
            private readonly GameObject small;
            private readonly GameObject large;
            private readonly TMP_Text smallBiome;
            private readonly TMP_Text largeBiome;
            private readonly Toggle privacy;
            private readonly List<FontLook> fonts = new List<FontLook>();
            private readonly HashSet<TMP_Text> capturedBiomes = new HashSet<TMP_Text>();
            private SwitchLook privacyLook;
            private Graphic target;
            private Graphic check;
            private bool privacyAttempted;
            /// <summary>
            /// Reported by Status and replaced as the privacy capture succeeds, is refused or
            /// yields.
            /// </summary>
            private string privacyReason = "awaiting-visible-native-privacy-control";
            private int paintedGeneration = -1;
            private bool paintedOn;

            internal object Status
            {
                get
                {
                    return new
                    {
                        Small = small != null && small.activeInHierarchy,
                        Large = large != null && large.activeInHierarchy,
                        Fonts = fonts.Count,
                        Privacy = privacyLook != null,
                        PrivacyReason = privacyReason,
                        Painted = On,
                        Proof = "exact-biome-and-privacy-label-fonts/native-privacy-switch-only"
                    };
                }
            }

            internal MapControls(global::Minimap map)
            {
                this.map = map;
                small = map.m_smallRoot; large = map.m_largeRoot;
                smallBiome = map.m_biomeNameSmall; largeBiome = map.m_biomeNameLarge;
                privacy = map.m_publicPosition;
            }

            /// <summary>
            /// Reference checks that let a caller see whether the Minimap or any recorded field has
            /// been replaced.
            /// </summary>
            internal bool Matches(global::Minimap current)
            {
                return current != null && current == map && current.m_smallRoot == small &&
                    current.m_largeRoot == large && current.m_biomeNameSmall == smallBiome &&
                    current.m_biomeNameLarge == largeBiome && current.m_publicPosition == privacy;
            }

            /// <summary>
            /// Only active, enabled labels that pass MapNative under their root are captured, and
            /// each only once. Resetting paintedGeneration makes the next Apply repaint every font,
            /// including the new one.
            /// </summary>
            private void CaptureBiome(TMP_Text label, GameObject root)
            {
                if (label == null || !label.isActiveAndEnabled || capturedBiomes.Contains(label) ||
                    !MapNative(label.transform, root)) return;
                capturedBiomes.Add(label);
                fonts.Add(new FontLook(label));
                paintedGeneration = -1;
            }

            /// <summary>
            /// privacyAttempted is set before the checks, so a refused toggle is never retried by
            /// this instance; a hidden toggle only waits.
            /// </summary>
            private void CapturePrivacy()
            {
                if (privacyAttempted || privacy == null || !privacy.gameObject.activeInHierarchy) return;
                privacyAttempted = true;
                target = privacy.targetGraphic; check = privacy.graphic;
                Image targetImage, checkImage;
                if (!MapNative(privacy.transform, large) ||
                    (targetImage = target as Image) == null || (checkImage = check as Image) == null ||
                    !Native(target.transform, privacy.gameObject) || !Native(check.transform, privacy.gameObject))
                { privacyReason = "unknown-native-privacy-hierarchy-or-graphics"; return; }
                // Because of short-circuiting, GamePanelTheme.TryRelease runs only when no owner
                // check matched, and it runs on the check image only when that differs from the
                // target.
                if (owned.Contains(targetImage) || owned.Contains(checkImage) ||
                    KitSkin.Owns(targetImage) || KitSkin.Owns(checkImage) ||
                    KitNativeDialogs.Owns(targetImage) || KitNativeDialogs.Owns(checkImage) ||
                    !GamePanelTheme.TryRelease(targetImage) || (checkImage != targetImage && !GamePanelTheme.TryRelease(checkImage)))
                { privacyReason = "privacy-appearance-already-owned-or-foreign"; return; }
                privacyLook = new SwitchLook(privacy);
                // Only toggle labels that pass MapNative under the large root get fonts.
                foreach (var label in privacy.GetComponentsInChildren<TMP_Text>(true))
                    if (MapNative(label.transform, large)) fonts.Add(new FontLook(label));
                privacyReason = "exact-native-public-position-toggle";
                paintedGeneration = -1;
            }

            /// <summary>
            /// Capture is attempted on every call. The switch is applied every time, but fonts
            /// repaint only when mapGeneration or on has changed.
            /// </summary>
            internal void Apply(bool on)
            {
                CaptureBiome(smallBiome, small); CaptureBiome(largeBiome, large);
                CapturePrivacy();
                if (privacyLook != null)
                {
                    // If the toggle's graphics are swapped or destroyed after capture, the switch
                    // look is disposed and privacy painting stops for this instance.
                    if (target == null || check == null || privacy.targetGraphic != target || privacy.graphic != check)
                    { privacyLook.Dispose(); privacyLook = null; privacyReason = "privacy-binding-changed-yielded"; }
                }
                if (privacyLook != null) privacyLook.Apply(on);
                if (paintedGeneration != mapGeneration || paintedOn != on)
                {
                    foreach (var look in fonts) look.Apply(on);
                    paintedGeneration = mapGeneration;
                    paintedOn = on;
                }
            }

            /// <summary>
            /// Disposes the switch look and restores each captured font with Apply(false).
            /// </summary>
            public void Dispose()
            {
                if (privacyLook != null) privacyLook.Dispose();
                foreach (var font in fonts) font.Apply(false);
            }
        }

        /// <summary>
        /// Holds a popup's rect and offset together with its title's alignment, position and size.
        /// </summary>
        private sealed class Moved
        {
            internal RectTransform Rect;
            internal global::AchievementUnlockPopup Popup;
            internal Vector3 Offset;
            internal TMP_Text Title;
            internal TextAlignmentOptions TitleAlignment;
            internal Vector2 TitlePosition, TitleSize;
        }

        /// <summary>
        /// Prefix on AchievementUnlockPopup.Start. Every popup is added to livePopups once, and
        /// returning false skips native Start for a popup that has been taken over.
        /// </summary>
        [HarmonyPatch(typeof(global::AchievementUnlockPopup), "Start")]
        private static class PopupStarted
        {
            private static bool Prefix(global::AchievementUnlockPopup __instance)
            {
                if (__instance == null) return true;
                if (!livePopups.Contains(__instance)) livePopups.Add(__instance);
                // Native Start runs for startingPopup, or while not initialized or not On.
                if (ReferenceEquals(__instance, startingPopup) || !initialized || !On) return true;
                // Take control before native Start can run: the popup is
                // disabled, its root hidden, and it is queued to be held.
                var root = __instance.m_root;
                // Native Start also runs when there is no separate root or no popupStartMethod.
                if (root == null || root == __instance.transform || popupStartMethod == null) return true;
                __instance.enabled = false;
                root.gameObject.SetActive(false);
                // The frame count at which the popup was held is stored, and the popup is queued
                // in arrival order.
                heldSince[__instance] = UnityEngine.Time.frameCount;
                heldPopups.Enqueue(__instance);
                return false;
            }
        }
        private sealed partial class SplitSurface : IDisposable
        {
            /// <summary>
            /// Parts of the split dialog are kept in readonly fields. background stays assignable
            /// and is set only when a background image is bound.
            /// </summary>
            private readonly global::SplitDialog host;
            internal readonly GameObject Root;
            private readonly RectTransform panel;
            private readonly Button ok, cancel;
            private readonly Slider slider;
            private readonly Image icon;
            private readonly TMP_Text amount, iconName;
            private readonly Graphic sliderGraphic;
            private Image background;
            private string reason;
            private bool paintedOn;
            private bool yielded;

            /// <summary>
            /// Diagnostic snapshot: Bound reports whether a background has been found, and the
            /// image, button and font counts come from this surface's look lists.
            /// </summary>
            internal object Status
            {
                get
                {
                    return new
                    {
                        Exists = host != null,
                        Active = host != null && host.IsActive,
                        Bound = background != null,
                        Images = images.Count,
                        Buttons = buttons.Count,
                        Fonts = fonts.Count,
                        Panel = panel != null ? panel.name : "",
                        Background = background != null ? background.name : "",
                        Reason = reason,
                        Yielded = yielded,
                        Applied = On
                    };
                }
            }
        }
    }

}
