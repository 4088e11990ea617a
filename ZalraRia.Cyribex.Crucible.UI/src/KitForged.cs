/*
 * Dresses game and kit UI images and buttons in the Forged look, and keeps enough per-object
 * records to undo it. On first sight, entry points such as Window, Inset, SheetFill, Button and
 * SidePlate record an object's sprite, material, color, slice type and pixels-per-unit multiplier.
 * They then apply kit sprites from KitAppearance and register images with NightShade.Track. Most
 * entry points subscribe RefreshAll to KitLook.Changed once, so a toggle re-dresses or restores
 * recorded windows, insets, direct plates, fills and buttons from the same static collections.
 * Frame overlays are left alone once other code alters them, and Prune drops records whose Unity
 * objects were destroyed.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// The Forged Ledger. Painted frames ride over a panel's own background; the kit owns fills and buttons
/// outright; <c>NightShade.Track</c> carries every dressed image; and every dressing returns to the
/// game's own look when the kit look is toggled off.
/// </summary>
public static class KitForged
{
    /// <summary>
    /// How far an inlaid well sits past its fill, each way.
    /// </summary>
    public const float InsetPad = 6f;
    /// <summary>
    /// Child names that mark the kit's own overlays: Overlay and Inset reuse a child with the same
    /// name, and InWindow only counts a window whose name starts with WindowPrefix.
    /// </summary>
    private const string FrameName = "Crucible_ForgedFrame";
    private const string InsetName = "Crucible_ForgedInset";
    private const string WindowPrefix = "Crucible_window_";

    /// <summary>
    /// Keyed by the panel background; the value tracks the frame overlay laid over it and the look
    /// the kit last gave that overlay.
    /// </summary>
    private static readonly Dictionary<Image, FrameLook> frames = new();
    private static readonly List<Image> insets = new();
    /// <summary>
    /// Pre-kit look of each sheet fill, stored on the first SheetFill call and never overwritten,
    /// so untoggling returns the fill to that look.
    /// </summary>
    private static readonly Dictionary<Image, (Sprite Sprite, Material Material, Color Color, Image.Type Type, float Ppu)> sheetFills = new();
    /// <summary>
    /// Pre-kit look of each dressed button and its caption, recorded on first sight only.
    /// </summary>
    private static readonly Dictionary<Button, GameLook> buttons = new();
    /// <summary>
    /// Windows passed to Window; RefreshAll re-dresses their frames, and InWindow accepts only
    /// these.
    /// </summary>
    private static readonly HashSet<RectTransform> forgedWindows = new();
    private static readonly HashSet<Image> sidePlates = new();
    /// <summary>
    /// Original is the multiplier before dressing; Applied is the one the kit last set, which
    /// SkinSidePlate compares against to notice outside changes.
    /// </summary>
    private static readonly Dictionary<Image, (float Original, float Applied)> sidePlatePpus = new();
    /// <summary>
    /// Pre-kit look of images dressed through SidePlate(Image), restored when dressing fails or the
    /// look is off.
    /// </summary>
    private static readonly Dictionary<Image, (Sprite Sprite, Material Material, Color Color, Image.Type Type, float Ppu)> directPlates = new();
    /// <summary>
    /// Guards Hook so RefreshAll is subscribed at most once.
    /// </summary>
    private static bool hooked;

    /// <summary>The dressing toggle, as the kit's public conditional.</summary>
    public static bool On => KitLook.On;

    /// <summary>Frame a kit-painted window over its background.</summary>
    internal static void Window(RectTransform panel)
    {
        // A panel without a background Image gets no frame and no registration.
        Image back = KitPanel.Background(panel);
        if (panel == null || back == null)
        {
            return;
        }

        // Registering before dressing lets RefreshAll revisit this window on every later toggle.
        Hook();
        forgedWindows.Add(panel);
        TimberBackground.RegisterForged(back);
        KitPanel.Refresh(panel);
        // fitToPanel is false, so the frame keeps the role's own multiplier and its sibling order
        // is not changed here.
        DressFrame(back, On, fitToPanel: false);
    }

    /// <summary>Frame a vanilla dialog's own background panel, switching to let go again on untoggle.</summary>
    internal static void GamePanel(Image image, bool on)
    {
        // The release result is discarded on this path.
        if (!on)
        {
            TryReleaseGamePanel(image);
            return;
        }

        DressFrame(image, true, fitToPanel: true);
    }

    /// <summary>Release one framed game panel if it is still the exact object and look this kit touched.</summary>
    internal static bool TryReleaseGamePanel(Image image)
    {
        // Nothing to release counts as released.
        if (image == null)
        {
            return true;
        }

        // Without a record, success means no frame-named child exists.
        if (!frames.TryGetValue(image, out FrameLook look))
        {
            return image.transform.Find(FrameName) == null;
        }

        // The overlay was destroyed; the stale record goes, and success still requires that no
        // frame-named child remains.
        if (look.Image == null)
        {
            frames.Remove(image);
            return image.transform.Find(FrameName) == null;
        }

        // The overlay changed since the kit last touched it, so it is left as is and false reports
        // that it was not released.
        if (!look.Current)
        {
            return false;
        }

        // Hiding and then remembering keeps Current true, so a later GamePanel call can reuse the
        // same overlay.
        Show(look.Image, false);
        look.Remember();
        return true;
    }

    private static void DressFrame(Image back, bool on, bool fitToPanel)
    {
        if (back == null)
        {
            return;
        }

        // A record whose overlay no longer matches is dropped and never touched again: later calls
        // take the unrecorded path, which refuses an existing frame-named child.
        bool recorded = frames.TryGetValue(back, out FrameLook look);
        if (recorded && !look.Current)
        {
            frames.Remove(back);
            return;
        }

        // Dressing off and missing frame art both lead to hiding.
        Sprite sprite = on ? KitAppearance.Sprite(KitSurfaceRole.Frame) : null;
        if (sprite == null)
        {
            // Hidden overlays stay recorded and are remembered as hidden, so Current still holds
            // when they are shown again.
            if (recorded)
            {
                Show(look.Image, false);
                look.Remember();
            }

            return;
        }

        Image image;
        if (recorded)
        {
            image = look.Image;
        }
        else
        {
            // An unrecorded frame-named child is not adopted.
            if (back.transform.Find(FrameName) != null)
            {
                return;
            }

            image = Overlay(back.rectTransform, FrameName, KitSurfaceRole.Frame);
            if (image == null)
            {
                return;
            }

            // FrameLook captures the overlay's parent now; moving it under another parent later
            // makes it not Current.
            look = new FrameLook(image);
            frames.Add(back, look);
        }

        image.sprite = sprite;
        image.material = null;
        image.type = Image.Type.Sliced;
        image.color = Color.white;
        float ppu = KitAppearance.PixelsPerUnit(KitSurfaceRole.Frame);
        // The multiplier is raised to the larger border sum (left+right or bottom+top) divided by
        // the panel's shorter side. Example: borders of 24 on each side and a 300 by 40 panel give
        // sums of 48 and a span of 40, so 1.2 replaces a role value of 1.
        if (fitToPanel)
        {
            Vector2 panelSize = back.rectTransform.rect.size;
            float panelSpan = Mathf.Min(panelSize.x, panelSize.y);
            Vector4 border = sprite.border;
            if (panelSpan > 0f)
            {
                ppu = Mathf.Max(ppu, Mathf.Max(border.x + border.z, border.y + border.w) / panelSpan);
            }

            // The frame goes to index 0, then any timber child is moved ahead of it. Timber draws
            // first and the frame second, both behind the panel's other children.
            image.rectTransform.SetAsFirstSibling();
            Transform timber = back.transform.Find("Crucible_timberwood");
            if (timber != null)
            {
                timber.SetAsFirstSibling();
            }
        }

        // Remember runs last so the record matches exactly what was just applied.
        Fit(image, ppu);
        Show(image, true);
        look.Remember();
    }

    /// <summary>Whether a node hangs under one of this kit's own windows, framed or not.</summary>
    public static bool InWindow(Transform node)
    {
        // Walks from the node itself up through every ancestor. A match needs the prefix and
        // registration through Window, so a same-named object made elsewhere does not count.
        for (Transform current = node; current != null; current = current.parent)
        {
            if (current is RectTransform panel
                && current.name.StartsWith(WindowPrefix)
                && forgedWindows.Contains(panel))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Lay an inlaid well behind a fill, bleeding past it to either side.</summary>
    public static Image Inset(RectTransform area, float pad = InsetPad)
    {
        // Nothing is created without an area or while the plugin is inactive.
        if (area == null || !CrucibleUiPlugin.Active)
        {
            return null;
        }

        Hook();
        // An existing inset child is returned as is, without reapplying pad or registering it
        // again.
        Transform existing = area.Find(InsetName);
        if (existing != null)
        {
            return existing.GetComponent<Image>();
        }

        // createWithoutArt creates the child even without Inset art, so it exists hidden and
        // RefreshAll can show it once art and the toggle allow.
        Image image = Overlay(area, InsetName, KitSurfaceRole.Inset, createWithoutArt: true);
        if (image == null)
        {
            return null;
        }

        // Placed first so it draws behind the area's content. The offsets widen the stretched rect
        // by pad on every side: with the default 6, a 100 by 40 area gets a 112 by 52 well.
        image.rectTransform.SetAsFirstSibling();
        image.rectTransform.offsetMin = new Vector2(-pad, -pad);
        image.rectTransform.offsetMax = new Vector2(pad, pad);
        insets.Add(image);
        // Shown only when the look is on and Inset art exists.
        DressOverlay(image, KitSurfaceRole.Inset);
        return image;
    }

    /// <summary>Dress a fill as a parchment sheet; untoggling restores its original look.</summary>
    internal static void SheetFill(Image fill)
    {
        if (fill == null)
        {
            return;
        }

        Hook();
        // Recording only on the first call keeps an already dressed look from being stored as the
        // original.
        if (!sheetFills.ContainsKey(fill))
        {
            sheetFills[fill] = (fill.sprite, fill.material, fill.color, fill.type, fill.pixelsPerUnitMultiplier);
        }

        DressSheet(fill, On);
    }

    /// <summary>Convert a button's target graphic; it returns to the game's own look on untoggle.</summary>
    public static void Button(Button button)
    {
        if (button == null)
        {
            return;
        }

        // The target graphic is used when it is an Image; otherwise the button's own Image is
        // used, if any.
        Image image = button.targetGraphic as Image ?? button.GetComponent<Image>();
        if (image == null)
        {
            return;
        }

        Hook();
        if (!buttons.ContainsKey(button))
        {
            // Includes inactive children; the first caption found is the one whose font is
            // swapped.
            TMP_Text caption = button.GetComponentInChildren<TMP_Text>(true);
            buttons[button] = new GameLook
            {
                Sprite = image.sprite,
                Material = image.material,
                Type = image.type,
                Ppu = image.pixelsPerUnitMultiplier,
                Transition = button.transition,
                State = button.spriteState,
                Caption = caption,
                Font = caption != null ? caption.font : null,
                FontMaterial = caption != null ? caption.fontSharedMaterial : null,
            };
        }

        DressButton(button, image, On);
    }

    /// <summary>A darkened picture in a drawn frame, for a panel with nothing in it.</summary>
    public static KitEmptyState EmptyState(RectTransform area, string name, Sprite picture, string headline,
        string hint, float pictureWidth = 200f)
    {
        // Returns null without an area or while the plugin is inactive.
        if (area == null || !CrucibleUiPlugin.Active)
        {
            return null;
        }

        return new KitEmptyState(area, name, picture, headline, hint, pictureWidth);
    }

    /// <summary>Dress a <c>WindowKit.Plate</c> side panel as surfaced smithing stock, toggle-reversible.</summary>
    public static void SidePlate(RectTransform panel)
    {
        Image back = KitPanel.Background(panel);
        if (back == null)
        {
            return;
        }

        Hook();
        // Destroyed backs are cleared before adding.
        sidePlates.RemoveWhere(known => known == null);
        sidePlates.Add(back);
        // Both values start at the current multiplier, so SkinSidePlate's change check passes the
        // first time.
        if (!sidePlatePpus.ContainsKey(back))
        {
            sidePlatePpus.Add(back, (back.pixelsPerUnitMultiplier, back.pixelsPerUnitMultiplier));
        }

        KitPanel.Refresh(panel);
    }

    /// <summary>Re-apply a plate's chosen skin after the kit has resolved its seamless sides.</summary>
    internal static void SkinSidePlate(Image back)
    {
        // Only backs registered through SidePlate(RectTransform) are handled.
        if (back == null || !sidePlates.Contains(back) || !sidePlatePpus.TryGetValue(back, out var look))
        {
            return;
        }

        // An exact mismatch means other code set the multiplier after the kit did, so the plate is
        // left alone.
        if (back.pixelsPerUnitMultiplier != look.Applied)
        {
            return;
        }

        // When off, only the multiplier is restored; it is stored as both values so later calls
        // still pass the check.
        if (!On)
        {
            back.pixelsPerUnitMultiplier = look.Original;
            sidePlatePpus[back] = (look.Original, look.Original);
            return;
        }

        TimberBackground.Apply(back, false);
        // On success, the multiplier Fit produced becomes the new Applied value.
        if (DressPlate(back))
        {
            sidePlatePpus[back] = (look.Original, back.pixelsPerUnitMultiplier);
            return;
        }

        // Without Card art the plate falls back to the kit panel skin at its original multiplier.
        KitSkin.Panel(back, false);
        back.pixelsPerUnitMultiplier = look.Original;
        sidePlatePpus[back] = (look.Original, look.Original);
    }

    /// <summary>Dress one image panel as surfaced smithing stock, with a plate sprite riding night tint.</summary>
    public static bool SidePlate(Image image)
    {
        if (image == null)
        {
            return false;
        }

        Hook();
        if (!directPlates.ContainsKey(image))
        {
            directPlates[image] = (image.sprite, image.material, image.color, image.type, image.pixelsPerUnitMultiplier);
        }

        // RefreshAll calls this for every recorded image, so the restore below is how untoggling
        // returns a plate to its pre-kit look.
        if (DressPlate(image))
        {
            return true;
        }

        var look = directPlates[image];
        image.sprite = look.Sprite;
        image.material = look.Material;
        image.color = look.Color;
        image.type = look.Type;
        image.pixelsPerUnitMultiplier = look.Ppu;
        return false;
    }

    private static bool DressPlate(Image image)
    {
        // Changes nothing when the look is off or Card art is missing; callers restore from their
        // own records.
        Sprite sprite = KitAppearance.Sprite(KitSurfaceRole.Card);
        if (!On || sprite == null)
        {
            return false;
        }

        image.sprite = sprite;
        image.material = null;
        image.type = Image.Type.Sliced;
        image.color = Color.white;
        Fit(image, KitAppearance.PixelsPerUnit(KitSurfaceRole.Card));
        NightShade.Track(image);
        return true;
    }

    /// <summary>Shape an image as one complete foundry dial ring in the Forged skin.</summary>
    public static bool DialFrame(Image image)
    {
        // Keeps no record of the prior look and joins no collection, so RefreshAll does not
        // revisit it.
        Sprite sprite = KitForgedArt.DialFrame;
        if (image == null || sprite == null)
        {
            return false;
        }

        image.sprite = sprite;
        image.material = null;
        // Simple type with preserveAspect keeps the ring's proportions instead of slicing it.
        image.type = Image.Type.Simple;
        image.preserveAspect = true;
        image.color = Color.white;
        NightShade.Track(image);
        return true;
    }

    private static Image Overlay(RectTransform parent, string name, KitSurfaceRole role,
        bool createWithoutArt = false)
    {
        Sprite sprite = KitAppearance.Sprite(role);
        if (parent == null || (sprite == null && !createWithoutArt))
        {
            return null;
        }

        // A same-named child is reused as it stands; otherwise a new object is made with a
        // RectTransform and an Image.
        Transform existing = parent.Find(name);
        GameObject go = existing != null ? existing.gameObject : new GameObject(name,
            typeof(RectTransform), typeof(Image));
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
        // Anchors and offsets stretch the overlay to fill its parent exactly.
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;

        Image image = go.GetComponent<Image>();
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        // Off so the overlay does not catch clicks; FrameLook.Current also requires it to be off.
        image.raycastTarget = false;
        image.color = Color.white;
        // With createWithoutArt the sprite may be null here; the image is still fitted and
        // tracked.
        Fit(image, KitAppearance.PixelsPerUnit(role));
        NightShade.Track(image);
        return image;
    }

    private static void Fit(Image image, float pixelsPerUnit) => KitAppearance.Fit(image, pixelsPerUnit);


    private static void Show(Image image, bool on)
    {
        if (image != null && image.gameObject.activeSelf != on)
        {
            image.gameObject.SetActive(on);
        }
    }

    private static void DressOverlay(Image image, KitSurfaceRole role)
    {
        // Without art the old sprite is kept and the overlay is only hidden.
        Sprite sprite = KitAppearance.Sprite(role);
        if (On && sprite != null)
        {
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.color = Color.white;
            Fit(image, KitAppearance.PixelsPerUnit(role));
        }
        Show(image, On && sprite != null);
    }

    private static void DressSheet(Image fill, bool on)
    {
        // Fills never passed to SheetFill are ignored.
        if (!sheetFills.TryGetValue(fill, out var orig))
        {
            return;
        }

        // Parchment reuses the Inset role's sprite and multiplier.
        Sprite parchment = on ? KitAppearance.Sprite(KitSurfaceRole.Inset) : null;
        if (parchment != null)
        {
            fill.sprite = parchment;
            fill.material = null;
            fill.type = Image.Type.Sliced;
            fill.color = Color.white;
            Fit(fill, KitAppearance.PixelsPerUnit(KitSurfaceRole.Inset));
            NightShade.Track(fill);
        }
        else
        {
            // Restores all five recorded fields.
            fill.sprite = orig.Sprite;
            fill.material = orig.Material;
            fill.type = orig.Type;
            fill.color = orig.Color;
            fill.pixelsPerUnitMultiplier = orig.Ppu;
        }
    }

    private static void DressButton(Button button, Image image, bool on)
    {
        GameLook look = buttons[button];
        Sprite normal = on ? KitAppearance.Sprite(KitSurfaceRole.Button) : null;
        Sprite hover = on ? KitAppearance.Sprite(KitSurfaceRole.ButtonHover) : null;
        Sprite pressed = on ? KitAppearance.Sprite(KitSurfaceRole.ButtonPressed) : null;
        Sprite disabled = on ? KitAppearance.Sprite(KitSurfaceRole.ButtonDisabled) : null;
        // All four state sprites are required; if any is missing, the game look is restored rather
        // than a partial set shown.
        on = on && normal != null && hover != null && pressed != null && disabled != null;
        if (look.Caption != null)
        {
            // The Body font is used when present, else the recorded font. The shared font material
            // is only put back on the off path.
            look.Caption.font = on ? KitAppearance.Font(KitFontRole.Body) ?? look.Font : look.Font;
            if (!on)
            {
                look.Caption.fontSharedMaterial = look.FontMaterial;
            }
        }

        if (!on)
        {
            image.sprite = look.Sprite;
            image.material = look.Material;
            image.type = look.Type;
            image.pixelsPerUnitMultiplier = look.Ppu;
            button.transition = look.Transition;
            button.spriteState = look.State;
            return;
        }

        // Fit the fullest state sprite's border so a taller or wider source sprite can never be squeezed
        // against this button's fixed edge slices.
        image.sprite = normal;
        image.material = null;
        image.type = Image.Type.Sliced;
        Vector2 buttonSize = ((RectTransform)button.transform).rect.size;
        float buttonPpu = ButtonPpu(normal, KitSurfaceRole.Button, buttonSize);
        buttonPpu = Mathf.Max(buttonPpu, ButtonPpu(hover, KitSurfaceRole.ButtonHover, buttonSize));
        buttonPpu = Mathf.Max(buttonPpu, ButtonPpu(pressed, KitSurfaceRole.ButtonPressed, buttonSize));
        buttonPpu = Mathf.Max(buttonPpu, ButtonPpu(disabled, KitSurfaceRole.ButtonDisabled, buttonSize));
        Fit(image, buttonPpu);
        // Sprite swap drives the states from the sprites below, and selected reuses the hover
        // sprite.
        button.transition = Selectable.Transition.SpriteSwap;
        button.spriteState = new SpriteState
        {
            highlightedSprite = hover,
            selectedSprite = hover,
            pressedSprite = pressed,
            disabledSprite = disabled,
        };
    }

    private static float ButtonPpu(Sprite sprite, KitSurfaceRole role, Vector2 size)
    {
        // Raises the role's multiplier so the horizontal borders fit the width less 4 and the
        // vertical ones fit the height less 2, each floored at 8. Example: at 120 by 30 with
        // left+right 40 and bottom+top 56, 40/116 ≈ 0.34 and 56/28 = 2, so a role value of 1
        // becomes 2. A non-positive size skips its axis.
        float ppu = KitAppearance.PixelsPerUnit(role);
        Vector4 border = sprite.border;
        if (size.x > 0f)
        {
            ppu = Mathf.Max(ppu, (border.x + border.z) / Mathf.Max(8f, size.x - 4f));
        }

        if (size.y > 0f)
        {
            ppu = Mathf.Max(ppu, (border.y + border.w) / Mathf.Max(8f, size.y - 2f));
        }

        return ppu;
    }

    internal static void Prune()
    {
        // Drops records whose Unity objects were destroyed, since Unity's == null is true for
        // them. Dead keys are collected first because a dictionary cannot change while it is
        // enumerated.
        var deadFrames = new List<Image>();
        foreach (var pair in frames)
        {
            // A frame record also goes when only its overlay was destroyed.
            if (pair.Key == null || pair.Value.Image == null)
            {
                deadFrames.Add(pair.Key);
            }
        }

        foreach (Image image in deadFrames)
        {
            frames.Remove(image);
        }

        sidePlates.RemoveWhere(image => image == null);

        var deadPpus = new List<Image>();
        foreach (var image in sidePlatePpus.Keys)
        {
            if (image == null)
            {
                deadPpus.Add(image);
            }
        }

        foreach (Image image in deadPpus)
        {
            sidePlatePpus.Remove(image);
        }

        var deadPlates = new List<Image>();
        foreach (var image in directPlates.Keys)
        {
            if (image == null)
            {
                deadPlates.Add(image);
            }
        }

        foreach (Image image in deadPlates)
        {
            directPlates.Remove(image);
        }

        insets.RemoveAll(image => image == null);
        forgedWindows.RemoveWhere(panel => panel == null);

        var deadFills = new List<Image>();
        foreach (var image in sheetFills.Keys)
        {
            if (image == null)
            {
                deadFills.Add(image);
            }
        }

        foreach (Image image in deadFills)
        {
            sheetFills.Remove(image);
        }

        var deadButtons = new List<Button>();
        foreach (var button in buttons.Keys)
        {
            if (button == null)
            {
                deadButtons.Add(button);
            }
        }

        foreach (Button button in deadButtons)
        {
            buttons.Remove(button);
        }
    }

    private static void RefreshAll()
    {
        // Pruning first keeps the loops from dressing destroyed objects.
        Prune();
        // The toggle is read once, so every object in this pass sees the same state.
        bool on = On;
        // Only kit windows' frames are revisited; frames dressed through GamePanel and backs
        // registered by SidePlate(RectTransform) are not in these loops.
        foreach (RectTransform panel in forgedWindows)
        {
            DressFrame(KitPanel.Background(panel), on, fitToPanel: false);
        }

        foreach (Image image in insets)
        {
            DressOverlay(image, KitSurfaceRole.Inset);
        }

        // Copies of the keys let the loop bodies run without enumerating the live collections.
        foreach (Image image in new List<Image>(directPlates.Keys))
        {
            SidePlate(image);
        }

        foreach (Image fill in new List<Image>(sheetFills.Keys))
        {
            DressSheet(fill, on);
        }

        foreach (Button button in new List<Button>(buttons.Keys))
        {
            Image image = button.targetGraphic as Image ?? button.GetComponent<Image>();
            if (image != null)
            {
                DressButton(button, image, on);
            }
        }
    }

    /// <summary>
    /// Everything DressButton needs to put a button back: image fields, transition and sprite
    /// states, and the caption with its font and shared font material.
    /// </summary>
    private sealed class GameLook
    {
        public Sprite Sprite;
        public Material Material;
        public Image.Type Type;
        public float Ppu;
        public Selectable.Transition Transition;
        public SpriteState State;
        public TMP_Text Caption;
        public TMP_FontAsset Font;
        public Material FontMaterial;
    }

    /// <summary>
    /// Snapshot of the look the kit last gave a frame overlay, compared against the live image to
    /// detect outside changes.
    /// </summary>
    private sealed class FrameLook
    {
        internal readonly Image Image;
        private readonly Transform parent;
        private Sprite sprite;
        private Material material;
        private Color color;
        private Image.Type type;
        private float ppu;
        private bool visible;

        internal FrameLook(Image image)
        {
            Image = image;
            parent = image.transform.parent;
            Remember();
        }

        /// <summary>
        /// True only while the parent, every remembered field and the active state match and
        /// raycastTarget is off; a destroyed overlay is never current.
        /// </summary>
        internal bool Current => Image != null
            && Image.transform.parent == parent
            && Image.sprite == sprite
            && Image.material == material
            && Image.color == color
            && Image.type == type
            && Mathf.Approximately(Image.pixelsPerUnitMultiplier, ppu)
            && Image.gameObject.activeSelf == visible
            && !Image.raycastTarget;

        /// <summary>
        /// The parent is fixed at construction and is not refreshed here.
        /// </summary>
        internal void Remember()
        {
            sprite = Image.sprite;
            material = Image.material;
            color = Image.color;
            type = Image.type;
            ppu = Image.pixelsPerUnitMultiplier;
            visible = Image.gameObject.activeSelf;
        }
    }

    public const float DialRing = 0.08203125f;

    /// <summary>
    /// Entry points call this before registering so later toggles reach the new record. The flag
    /// prevents a second subscription, which would run RefreshAll twice per change.
    /// </summary>
    private static void Hook()
    {
        if (hooked)
        {
            return;
        }

        hooked = true;
        KitLook.Changed += RefreshAll;
    }
}
