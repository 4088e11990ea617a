/*
 * Each Tick looks up the game's current UnifiedPopup singleton, read through reflection, and the
 * TextInput instance. Once either dialog's root is active, Tick wraps that root in a Surface and
 * registers the images, buttons and labels inside it. A Surface snapshots every original sprite,
 * material, colour and font before changing them, so Refresh can switch between the forged look
 * and the originals, and Dispose can put them all back. The shared `owned` set records which
 * images a Surface controls and is exposed through Owns. KitLook.Changed marks the state dirty so
 * the next Tick reapplies the look to both dialogs. Initialize must run first, and Shutdown
 * restores everything and allows Initialize to run again.
 */
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// Gives the game's two reusable dialog components, the unified popup and the text input, the appearance
/// of the current game-panel choice without replacing the game objects, so their own lifecycles remain intact.
/// </summary>
public static class KitNativeDialogs
{
    /// <summary>
    /// These are the host instances seen on the last Tick. When the game's instance changes, the
    /// surface built for the old one is disposed.
    /// </summary>
    private static UnifiedPopup popupHost;
    private static TextInput textHost;
    private static Surface popup;
    private static Surface textInput;
    private static bool initialized;
    /// <summary>
    /// Initialize and theme changes set this flag. The next Tick consumes it by forcing both
    /// surfaces to reapply and then clears it.
    /// </summary>
    private static bool dirty;
    /// <summary>
    /// Images currently snapshotted by some Surface. An image leaves the set when its surface is
    /// disposed, and the whole set is emptied on Shutdown.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<Image> owned = new();

    internal static bool Owns(Image image) => image != null && owned.Contains(image);

    /// <summary>
    /// Accessors to UnifiedPopup's private fields. They are built once, on first use of this class.
    /// Instance reads a private static field, hence the NonPublic and Static binding flags.
    /// </summary>
    private static class Native
    {
        internal static readonly AccessTools.FieldRef<UnifiedPopup> Instance =
            AccessTools.StaticFieldRefAccess<UnifiedPopup>(typeof(UnifiedPopup)
                .GetField("instance", System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static));
        internal static readonly AccessTools.FieldRef<UnifiedPopup, GameObject> Root =
            AccessTools.FieldRefAccess<UnifiedPopup, GameObject>("popupUIParent");
        internal static readonly AccessTools.FieldRef<UnifiedPopup, GameObject> Cover =
            AccessTools.FieldRefAccess<UnifiedPopup, GameObject>("fullScreenBackgroundCover");
        internal static readonly AccessTools.FieldRef<UnifiedPopup, Button> Left =
            AccessTools.FieldRefAccess<UnifiedPopup, Button>("buttonLeft");
        internal static readonly AccessTools.FieldRef<UnifiedPopup, Button> Center =
            AccessTools.FieldRefAccess<UnifiedPopup, Button>("buttonCenter");
        internal static readonly AccessTools.FieldRef<UnifiedPopup, Button> Right =
            AccessTools.FieldRefAccess<UnifiedPopup, Button>("buttonRight");
        internal static readonly AccessTools.FieldRef<UnifiedPopup, Button> Confirm =
            AccessTools.FieldRefAccess<UnifiedPopup, Button>("buttonConfirm");
        internal static readonly AccessTools.FieldRef<UnifiedPopup, TMP_Text> Body =
            AccessTools.FieldRefAccess<UnifiedPopup, TMP_Text>("bodyText");
        internal static readonly AccessTools.FieldRef<UnifiedPopup, GuiInputField> Input =
            AccessTools.FieldRefAccess<UnifiedPopup, GuiInputField>("textEntryField");
    }

    private sealed class Surface
    {
        internal readonly GameObject Root;
        private Image panel;
        private bool visible;
        /// <summary>
        /// The first Refresh call always applies, even when nothing has changed and the root is
        /// hidden.
        /// </summary>
        private bool fresh = true;
        private readonly System.Collections.Generic.List<ImageLook> images = new();
        private readonly System.Collections.Generic.List<ButtonLook> buttons = new();
        private readonly System.Collections.Generic.Dictionary<TMP_Text, FontLook> fonts = new();

        internal Surface(GameObject root)
        {
            Root = root;
            Protect(root.GetComponent<Image>());
        }

        /// <summary>
        /// Images already in `owned` are skipped, including those held by the other surface. Each
        /// image is switched to its plain look before it is snapshotted, so Restore later returns
        /// it to the plain look.
        /// </summary>
        internal void Protect(Image image)
        {
            if (image == null || owned.Contains(image)) return;
            TimberBackground.Apply(image, false);
            KitForged.GamePanel(image, false);
            images.Add(new ImageLook(image));
            owned.Add(image);
        }

        /// <summary>
        /// Refresh only switches the image marked as the panel between the plain and forged looks.
        /// Other protected images keep their plain look until they are restored.
        /// </summary>
        internal void Panel(Image image)
        {
            if (image == null) return;
            Protect(image);
            panel = image;
        }

        /// <summary>
        /// Only labels under this root are recorded, and a label already recorded is ignored, so
        /// its first snapshot is kept.
        /// </summary>
        internal void Add(TMP_Text label)
        {
            if (label != null && label.transform.IsChildOf(Root.transform) && !fonts.ContainsKey(label))
                fonts.Add(label, new FontLook(label));
        }

        internal void Add(GuiInputField input)
        {
            if (input == null || !input.transform.IsChildOf(Root.transform)) return;
            Add(input.textComponent);
            // A placeholder that is not a TMP_Text becomes null and is ignored.
            Add(input.placeholder as TMP_Text);
        }

        internal void Add(Button button)
        {
            if (button == null || !button.transform.IsChildOf(Root.transform)) return;
            // The image comes from the button's target graphic, or else from an Image on the
            // button itself. A button with neither still has its label recorded.
            Image image = button.targetGraphic as Image ?? button.GetComponent<Image>();
            if (image != null)
            {
                ImageLook look = new ImageLook(image);
                images.Add(look);
                owned.Add(image);
                buttons.Add(new ButtonLook(button, look));
            }
            Add(button.GetComponentInChildren<TMP_Text>(true));
        }

        /// <summary>
        /// The look is reapplied on the first call, after a theme change, or when the root has
        /// become visible since the last call. For example, a popup that was hidden on the previous
        /// Tick and is now open has shown true and visible false, so it reapplies. The visible flag
        /// is updated on every call.
        /// </summary>
        internal void Refresh(bool changed)
        {
            bool shown = Root != null && Root.activeInHierarchy;
            if (fresh || changed || (shown && !visible))
            {
                // The forged look needs both the global look and game-panel theming switched on.
                bool forged = KitLook.On && KitLook.ThemeGamePanels;
                if (panel != null)
                {
                    if (forged) TimberBackground.RegisterForged(panel);
                    TimberBackground.Apply(panel, forged);
                    KitForged.GamePanel(panel, forged);
                }
                foreach (ButtonLook look in buttons) look.Apply(forged);
                // When forging is off, or no kit font is available, every recorded label gets its
                // original font and material back.
                TMP_FontAsset font = forged ? KitCanvas.Font : null;
                foreach (System.Collections.Generic.KeyValuePair<TMP_Text, FontLook> entry in fonts)
                {
                    if (forged && font != null && entry.Key != null) entry.Key.font = font;
                    else entry.Value.Restore();
                }
                fresh = false;
            }
            visible = shown;
        }

        /// <summary>
        /// The forged panel and buttons are first switched back to the plain look. Then every image
        /// snapshot is restored and released from `owned`, and the fonts are restored.
        /// </summary>
        internal void Dispose()
        {
            if (panel != null)
            {
                TimberBackground.Apply(panel, false);
                KitForged.GamePanel(panel, false);
            }
            foreach (ButtonLook look in buttons) look.Apply(false);
            foreach (ImageLook look in images)
            {
                look.Restore();
                owned.Remove(look.Image);
            }
            foreach (FontLook look in fonts.Values) look.Restore();
        }
    }

    /// <summary>
    /// Snapshot of an image's sprite, material, colour, fill type and pixels-per-unit multiplier,
    /// taken when the ImageLook is built.
    /// </summary>
    private sealed class ImageLook
    {
        internal readonly Image Image;
        private readonly Sprite sprite;
        private readonly Material material;
        private readonly Color color;
        private readonly Image.Type type;
        private readonly float ppu;

        internal ImageLook(Image image)
        {
            Image = image;
            sprite = image.sprite;
            material = image.material;
            color = image.color;
            type = image.type;
            ppu = image.pixelsPerUnitMultiplier;
        }

        internal void Restore()
        {
            if (Image == null) return;
            Image.sprite = sprite;
            Image.material = material;
            Image.color = color;
            Image.type = type;
            Image.pixelsPerUnitMultiplier = ppu;
        }
    }

    private sealed class ButtonLook
    {
        private readonly Button button;
        private readonly ImageLook image;
        private readonly Selectable.Transition transition;
        private readonly SpriteState state;

        internal ButtonLook(Button button, ImageLook image)
        {
            this.button = button;
            this.image = image;
            transition = button.transition;
            state = button.spriteState;
        }

        /// <summary>
        /// This falls back to the original image, transition and sprite state when forging is off
        /// or the forged button art is missing. Otherwise it uses the sliced forged sprite with
        /// sprite-swap states.
        /// </summary>
        internal void Apply(bool on)
        {
            if (button == null || image.Image == null) return;
            if (!on || KitForgedArt.Button == null)
            {
                image.Restore();
                button.transition = transition;
                button.spriteState = state;
                return;
            }
            image.Image.sprite = KitForgedArt.Button;
            image.Image.material = null;
            image.Image.type = Image.Type.Sliced;
            KitNativeDialogs.Fit(image.Image, KitAppearanceRules.ForgedPixelsPerUnit);
            button.transition = Selectable.Transition.SpriteSwap;
            button.spriteState = new SpriteState
            {
                highlightedSprite = KitForgedArt.ButtonHover,
                selectedSprite = KitForgedArt.ButtonHover,
                pressedSprite = KitForgedArt.ButtonPressed,
                disabledSprite = KitForgedArt.ButtonDisabled ?? KitForgedArt.Button
            };
        }
    }

    /// <summary>
    /// Snapshot of a label's font and shared material, so forged fonts can be undone.
    /// </summary>
    private sealed class FontLook
    {
        private readonly TMP_Text text;
        private readonly TMP_FontAsset font;
        private readonly Material material;

        internal FontLook(TMP_Text text)
        {
            this.text = text;
            font = text.font;
            material = text.fontSharedMaterial;
        }

        internal void Restore()
        {
            if (text == null) return;
            text.font = font;
            text.fontSharedMaterial = material;
        }
    }

    private static void Fit(Image image, float pixelsPerUnit) => KitAppearance.Fit(image, pixelsPerUnit);

    public static void Initialize()
    {
        // A repeated call does nothing, and so does a call when headless mode disallows UI. Each
        // of these checks is also repeated in Tick.
        if (initialized || !CyribexHeadless.AllowsUi) return;
        initialized = true;
        dirty = true;
        KitLook.Changed += Changed;
    }

    private static void Changed() => dirty = true;

    public static void Tick()
    {
        if (!initialized || !CrucibleUiPlugin.Active || !CyribexHeadless.AllowsUi) return;
        UnifiedPopup current = Native.Instance();
        TextInput input = TextInput.instance;
        // A new popup instance invalidates the old surface. A fresh surface is then built from the
        // new instance's root.
        if (popupHost != current)
        {
            popup?.Dispose();
            popup = null;
            popupHost = current;
        }
        if (textHost != input)
        {
            textInput?.Dispose();
            textInput = null;
            textHost = input;
        }

        GameObject popupRoot = popupHost != null ? Native.Root(popupHost) : null;
        GameObject inputRoot = textHost != null ? textHost.m_panel : null;
        // The host can also swap its root object while staying the same instance. That case gets
        // the same rebuild.
        if (popup != null && popup.Root != popupRoot) { popup.Dispose(); popup = null; }
        if (textInput != null && textInput.Root != inputRoot) { textInput.Dispose(); textInput = null; }

        // A surface is only built while its root is active, so its snapshots are taken from the
        // dialog as the game has set it up.
        if (popup == null && popupRoot != null && popupRoot.activeInHierarchy)
        {
            popup = new Surface(popupRoot);
            GameObject cover = Native.Cover(popupHost);
            if (cover != null) popup.Protect(cover.GetComponent<Image>());
            Transform contents = popupRoot.transform.Find("Popup");
            Image sheet = contents != null ? contents.Find("bkg")?.GetComponent<Image>() : null;
            TMP_Text body = Native.Body(popupHost);
            Button close = Native.Right(popupHost);
            // The "Popup/bkg" image counts as the panel only when the body text and right button
            // sit under the same "Popup" object, which confirms the expected layout. Otherwise no
            // panel is themed.
            if (sheet != null && body != null && close != null && body.transform.IsChildOf(contents) &&
                close.transform.IsChildOf(contents))
                popup.Panel(sheet);
            popup.Add(Native.Left(popupHost));
            popup.Add(Native.Center(popupHost));
            popup.Add(Native.Right(popupHost));
            popup.Add(Native.Confirm(popupHost));
            popup.Add(Native.Body(popupHost));
            popup.Add(Native.Input(popupHost));
        }
        if (textInput == null && inputRoot != null && inputRoot.activeInHierarchy)
        {
            textInput = new Surface(inputRoot);
            textInput.Panel(inputRoot.GetComponent<Image>());
            textInput.Add(textHost.m_topic);
            textInput.Add(textHost.m_inputField);
            // Add only the buttons persistently bound to TextInput's own input, enter and cancel
            // handlers; unrelated sibling buttons are left alone.
            foreach (Button button in inputRoot.GetComponentsInChildren<Button>(true))
            {
                int count = button.onClick.GetPersistentEventCount();
                for (int i = 0; i < count; i++)
                {
                    // Only persistent listeners whose target is this TextInput count. A button is
                    // added on its first matching method, and the break stops further checks for
                    // that button.
                    if (button.onClick.GetPersistentTarget(i) != textHost) continue;
                    string method = button.onClick.GetPersistentMethodName(i);
                    if (method == "OnInput" || method == "OnEnter" || method == "OnCancel")
                    { textInput.Add(button); break; }
                }
            }
        }
        popup?.Refresh(dirty);
        textInput?.Refresh(dirty);
        // The flag is cleared only after both surfaces have had the chance to reapply.
        dirty = false;
    }

    public static void Shutdown()
    {
        // Unsubscribing first stops theme changes from marking the state dirty while teardown
        // runs. The later resets let Initialize subscribe again.
        KitLook.Changed -= Changed;
        popup?.Dispose();
        textInput?.Dispose();
        textInput = null;
        popup = null;
        popupHost = null;
        textHost = null;
        owned.Clear();
        initialized = dirty = false;
    }
}
