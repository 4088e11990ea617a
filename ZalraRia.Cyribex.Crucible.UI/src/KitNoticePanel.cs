using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// Draws CyriBex notices in a stack of their own. The settings are local:
/// each player chooses whether that client stacks notices, where the stack
/// sits, how long a notice stays and how many show at once. A notice the
/// panel does not take is handed back to the caller unchanged.
/// </summary>
public static class KitNoticePanel
{
    public const string Section = "Notices";

    private const float CardWidth = 360f;
    private const float CardHeight = 46f;
    private const float Gap = 6f;
    private const float Margin = 8f;

    /// <summary>The card text size, shared by the wrap probe.</summary>
    private const float CardFontSize = 16f;

    /// <summary>Most lines a card draws.</summary>
    private const int MaximumLines = 2;

    /// <summary>Most cards the stack can ever show.</summary>
    private const int HardMaximum = 8;

    /// <summary>How often screen and layout state is checked, not every frame.</summary>
    private const float PlaceInterval = 0.5f;

    private static readonly KitNoticeStack stack = new();

    /// <summary>Icon by id, for the notices shown right now; kept out of the pure stack.</summary>
    private static readonly Dictionary<int, Sprite> icons = new();

    private static RectTransform root;
    private static readonly CardView[] views = new CardView[HardMaximum];

    /// <summary>
    /// Invisible text used to measure how a notice wraps; kept on the card
    /// font and size so it measures the lines the cards draw.
    /// </summary>
    private static TMP_Text probe;

    /// <summary>The font's own single-line height at <see cref="CardFontSize"/>; 0 until measured once.</summary>
    private static float oneLineHeight;

    /// <summary>True when something the stack shows has changed since the last layout pass.</summary>
    private static bool layoutDirty = true;

    /// <summary>Screen the cards were laid for; a resize re-lays them.</summary>
    private static int screenW;
    private static int screenH;

    /// <summary>Obstacle rects the stack was laid against; the stack re-lays when they move.</summary>
    private static readonly List<Rect> screenBlocks = new(16);
    private static readonly List<Rect> nativeRects = new(8);
    private static readonly List<KitRect> blocks = new(16);
    private static int obstacleSignature;

    /// <summary>The stack revision and maximum the last layout was run with.</summary>
    private static int appliedRevision = -1;
    private static int appliedMax = -1;

    /// <summary>
    /// What the current screen fits of the stack, from the last
    /// <see cref="Measure"/>: how many cards fit, the width every card draws at,
    /// and the vertical room they may take.
    /// </summary>
    private static int fitCards = HardMaximum;
    private static float fitWidth = CardWidth;
    private static float fitSlot = 10000f;

    /// <summary>Marks text that was cut short.</summary>
    private const string Dots = "...";

    private static int nativeSignature;
    private static float nextPlace;

    /// <summary>The language the last layout was wrapped for.</summary>
    private static string languageSeen = "";

    /// <summary>The hotbar, to lay the stack clear of its slots.</summary>
    private static global::HotkeyBar hotbar;

    /// <summary>True on the last frame a window or the minimap was open; tells a close from a steady state.</summary>
    private static bool heldLast;

    /// <summary>Whether CyriBex notices are drawn in the stack.</summary>
    public static ConfigEntry<bool> StackedNotices { get; private set; }

    /// <summary>The screen corner the stack sits in.</summary>
    public static ConfigEntry<KitNoticeCorner> Position { get; private set; }

    /// <summary>How long each notice stays, in seconds.</summary>
    public static ConfigEntry<float> DurationSetting { get; private set; }

    /// <summary>How many notices show at once.</summary>
    public static ConfigEntry<int> MaximumVisible { get; private set; }

    /// <summary>Binds the local notice settings once and redraws when one changes.</summary>
    internal static void Bind(ConfigFile config)
    {
        // A second Bind, or a null config, is ignored; the setting handlers are hooked only once.
        if (StackedNotices != null || config == null)
        {
            return;
        }

        StackedNotices = CyribexConfig.Bind<bool>(
            config,
            Section,
            "Stacked Notices",
            true,
            "Show CyriBex notices in a stack. Off uses the game's own message. Local to this player, drawn by Crucible UI, and the server does not override it. Takes effect at once. Crucible.UI owns this local player setting.",
            ConfigScope.Local,
            null);

        Position = CyribexConfig.Bind<KitNoticeCorner>(
            config,
            Section,
            "Position",
            KitNoticeCorner.TopLeft,
            "Corner of the screen for the CyriBex notice stack: TopLeft, TopRight, BottomLeft or BottomRight. The stack stays clear of the compass and the Active effects row. Local to this player. Takes effect at once. Crucible.UI owns this local player setting.",
            ConfigScope.Local,
            null);

        DurationSetting = CyribexConfig.Bind<float>(
            config,
            Section,
            "Duration",
            KitNoticeStack.DefaultDuration,
            new ConfigDescription(
                "How long each CyriBex notice stays, in seconds. The same notice again restarts this time and raises its count. Local to this player. Applies to the next notice. Crucible.UI owns this local player setting.",
                new AcceptableValueRange<float>(KitNoticeStack.MinDuration, KitNoticeStack.MaxDuration)));

        MaximumVisible = CyribexConfig.Bind<int>(
            config,
            Section,
            "Maximum Visible",
            KitNoticeStack.DefaultMaxVisible,
            new ConfigDescription(
                "How many CyriBex notices show at once. The newest sits at the top. Further notices wait until a space opens. Local to this player. Takes effect at once. Crucible.UI owns this local player setting.",
                new AcceptableValueRange<int>(KitNoticeStack.MinVisible, KitNoticeStack.MaxVisibleLimit)));

        StackedNotices.SettingChanged += SettingChanged;
        Position.SettingChanged += SettingChanged;
        DurationSetting.SettingChanged += SettingChanged;
        MaximumVisible.SettingChanged += SettingChanged;
    }

    /// <summary>
    /// Takes a notice into the stack when stacking is on and the notice is of a
    /// kind the stack draws; false leaves it to the caller.
    /// </summary>
    internal static bool TryShow(KitNotice notice)
    {
        if (notice == null || StackedNotices == null || !StackedNotices.Value || KitCanvas.Front == null)
        {
            return false;
        }

        if (notice.Kind != KitNoticeKind.TopLeft && notice.Kind != KitNoticeKind.Center)
        {
            return false;
        }

        // A notice without its own icon gets one looked up from its raw text, and may still end up
        // with none.
        Sprite icon = notice.Icon != null ? notice.Icon : KitNoticeIcons.Find(notice.RawText);

        // The stack is given whether an icon exists, not the sprite; sprites stay in the icons map
        // keyed by the returned id.
        int id = stack.Push(
            notice.Kind,
            notice.RawText,
            notice.Title,
            notice.Amount,
            icon != null,
            Duration,
            Maximum,
            notice.ShowWhenHidden);

        if (icon != null)
        {
            icons[id] = icon;
        }

        // Every new notice forces a measure on the next Tick, because its height can change what
        // fits.
        layoutDirty = true;

        return true;
    }

    /// <summary>
    /// Runs once a frame: advances the stack's clock, re-measures when the
    /// screen, the obstacles, the language or the notices changed, and draws,
    /// fades or hides the cards. The icons of retired notices are dropped
    /// before anything is drawn.
    /// </summary>
    public static void Tick()
    {
        if (!CrucibleUiPlugin.Active)
        {
            return;
        }

        // An idle stack with no panel showing costs nothing per frame; a visible panel still runs
        // once more so it can hide.
        if (stack.Idle && (root == null || !root.gameObject.activeSelf))
        {
            return;
        }

        bool held = Held();
        bool screenMoved = false;
        bool placeDue = false;
        // While held, the screen, timer and obstacle checks are skipped, so a change made behind a
        // window is picked up on the release frame.
        if (!held)
        {
            screenMoved = ScreenChanged();
            placeDue = PlaceDue();
        }

        // The first frame the panel may draw again after a window closed or the
        // minimap was dismissed.
        bool released = false;
        if (held)
        {
            heldLast = true;
        }
        else
        {
            // released is true on exactly one frame, the first one not held after a held frame.
            released = heldLast;
            heldLast = false;
        }

        // What the last measure returned, to tell whether this one changed it.
        int lastCards = fitCards;
        float lastWidth = fitWidth;
        float lastSlot = fitSlot;

        bool nativeMoved = false;
        if (!held)
        {
            nativeMoved = NativeNoticesMoved();
        }

        // Measuring is skipped while held because the panel is hidden then and obstacles such as
        // windows may cover the screen.
        if (!held && (layoutDirty || screenMoved || placeDue || released || nativeMoved))
        {
            Measure();
        }

        // A small float drift in the measured width or slot does not count as a change, so it does
        // not trigger a redraw.
        bool fitChanged =
            fitCards != lastCards ||
            Math.Abs(fitWidth - lastWidth) > 0.01f ||
            Math.Abs(fitSlot - lastSlot) > 0.5f;

        int maximum = Maximum;

        // The stack gets both the user maximum and the count that fits, so it can hold back
        // notices with no room; held is passed so the stack can account for the held state.
        bool changed = stack.Tick(Time.unscaledDeltaTime, held, maximum, fitCards);

        // Retired icons are dropped every frame, hidden or not, so the icon cache holds only live
        // notices.
        DropIcons();

        // Nothing to draw, stacking switched off, held behind a window, or no
        // room for a single card: the container is hidden, not destroyed, so it
        // can come back with its cards.
        if (stack.Idle || StackedNotices == null || !StackedNotices.Value || held || fitCards <= 0)
        {
            // When nothing fits and the frame is not held, the dirty flag is cleared so the same
            // empty measure does not repeat every frame.
            if (fitCards <= 0 && !held)
            {
                layoutDirty = false;
            }

            Hide();

            return;
        }

        if (!EnsureRoot())
        {
            return;
        }

        if (!root.gameObject.activeSelf)
        {
            root.gameObject.SetActive(true);
        }

        // A full Apply runs on any layout change; otherwise a fading stack only updates opacity,
        // which rebuilds no text.
        if (changed || layoutDirty || stack.Revision != appliedRevision ||
            maximum != appliedMax || screenMoved || placeDue || released || fitChanged || nativeMoved)
        {
            appliedRevision = stack.Revision;
            appliedMax = maximum;
            layoutDirty = false;

            Apply();
        }
        else if (stack.Fading)
        {
            Fade();
        }
    }

    /// <summary>Drops the held notices, the panel and the icon cache; session close leaves none behind.</summary>
    internal static void Reset()
    {
        // Resets every cached signature, fit and revision to its start value, so the first Tick of
        // the next session measures and draws from scratch.
        stack.Clear();
        icons.Clear();

        layoutDirty = true;
        appliedRevision = -1;
        appliedMax = -1;
        obstacleSignature = 0;
        nativeSignature = 0;
        languageSeen = "";
        heldLast = false;

        fitCards = HardMaximum;
        fitWidth = CardWidth;
        fitSlot = 10000f;

        hotbar = null;

        if (probe != null)
        {
            UnityEngine.Object.Destroy(probe.gameObject);
            probe = null;
        }

        oneLineHeight = 0f;

        if (root != null)
        {
            UnityEngine.Object.Destroy(root.gameObject);
        }

        root = null;

        // The card objects go with the root; the slots are cleared so View builds new cards under
        // the next root.
        for (int i = 0; i < views.Length; i++)
        {
            views[i] = null;
        }
    }

    /// <summary>
    /// Marks the layout for re-measuring after a setting changes, and drops the
    /// notices when stacking is switched off.
    /// </summary>
    private static void SettingChanged(object sender, EventArgs args)
    {
        layoutDirty = true;

        // A change to any other setting only re-lays the stack; switching stacking off also drops
        // every held notice and icon.
        if (StackedNotices == null || StackedNotices.Value)
        {
            return;
        }

        stack.Clear();
        icons.Clear();

        Hide();
    }

    /// <summary>
    /// True while the inventory, the menu, the minimap or a blocking window is
    /// open, or while the HUD is hidden and no notice asks to show anyway.
    /// </summary>
    private static bool Held()
    {
        bool shown =
            InventoryGui.IsVisible() ||
            Menu.IsVisible() ||
            Minimap.IsOpen() ||
            KitWindows.HudBlocked;

        // A hidden HUD holds the stack unless a held notice asks to be shown while hidden.
        return shown || (Hud.IsUserHidden() && !stack.ShownWhileHidden);
    }

    private static float Duration => DurationSetting == null ? KitNoticeStack.DefaultDuration : DurationSetting.Value;

    private static int Maximum => MaximumVisible == null ? KitNoticeStack.DefaultMaxVisible : MaximumVisible.Value;

    private static KitNoticeCorner Corner => Position == null ? KitNoticeCorner.TopLeft : Position.Value;

    /// <summary>
    /// Lets go of the icons of the notices the stack retired.
    /// </summary>
    private static void DropIcons()
    {
        IReadOnlyList<int> removed = stack.Removed;
        for (int i = 0; i < removed.Count; i++)
        {
            icons.Remove(removed[i]);
        }
    }

    /// <summary>Switches the panel off without destroying it, so it can come back.</summary>
    private static void Hide()
    {
        if (root != null && root.gameObject.activeSelf)
        {
            root.gameObject.SetActive(false);
        }
    }

    /// <summary>Sees a monitor or resolution change, which is cheap to test every frame.</summary>
    private static bool ScreenChanged()
    {
        int width = Screen.width;
        int height = Screen.height;
        if (width == screenW && height == screenH)
        {
            return false;
        }

        screenW = width;
        screenH = height;

        return true;
    }

    /// <summary>True on the half second the language or the obstacles were found changed.</summary>
    private static bool PlaceDue()
    {
        if (Time.unscaledTime < nextPlace)
        {
            return false;
        }

        // The obstacle and language checks run at most once per PlaceInterval, half a second,
        // since collecting HUD rects each frame costs more.
        nextPlace = Time.unscaledTime + PlaceInterval;

        // A language change drops each card's cached body text, so the next
        // layout pushes the text again with the new word breaks.
        string language = CrucibleUiPlugin.Language ?? "";
        bool languageChanged = language != languageSeen;
        if (languageChanged)
        {
            languageSeen = language;
            for (int i = 0; i < views.Length; i++)
            {
                if (views[i] != null)
                {
                    // Clearing the cache makes Apply push the text again even when the string
                    // itself is unchanged.
                    views[i].BodyCache = "";
                }
            }
        }

        return languageChanged || ObstaclesChanged();
    }

    /// <summary>
    /// Builds the panel on first use, on the overlay canvas.
    /// </summary>
    private static bool EnsureRoot()
    {
        if (root != null)
        {
            return true;
        }

        RectTransform host = KitCanvas.Front as RectTransform;
        if (host == null)
        {
            return false;
        }

        GameObject child = new(
            "Crucible_NoticeStack",
            typeof(RectTransform))
        {
            layer = host.gameObject.layer
        };

        root = (RectTransform)child.transform;
        root.SetParent(host, false);

        // Anchored at the canvas' bottom-left with a top-left pivot; size and
        // screen position are applied in ``Apply``.
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.zero;
        root.pivot = new Vector2(0f, 1f);

        CanvasGroup group = child.AddComponent<CanvasGroup>();

        // A notice is information, not a control.
        group.blocksRaycasts = false;
        group.interactable = false;

        // Drawn above the HUD underneath.
        root.SetAsLastSibling();

        return true;
    }

    private static CardView View(int index)
    {
        if (views[index] != null)
        {
            return views[index];
        }

        // Cards are created once per slot and reused; a failed creation makes Apply stop drawing
        // at this slot.
        RectTransform card = KitPanel.Create(root, "Notice", new Vector2(CardWidth, CardHeight), false);
        if (card == null)
        {
            return null;
        }

        // Top-left anchored inside the stack, so cards stack downwards from its top.
        card.anchorMin = new Vector2(0f, 1f);
        card.anchorMax = new Vector2(0f, 1f);
        card.pivot = new Vector2(0f, 1f);

        Image background = KitPanel.Background(card);
        if (background != null)
        {
            background.raycastTarget = false;
        }

        CanvasGroup group = card.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;

        GameObject iconChild = new(
            "Icon",
            typeof(RectTransform),
            typeof(Image))
        {
            layer = card.gameObject.layer
        };

        iconChild.transform.SetParent(card, false);

        Image icon = iconChild.GetComponent<Image>();
        icon.raycastTarget = false;
        icon.preserveAspect = true;

        Move(icon.rectTransform, new Vector2(8f, -7f), new Vector2(32f, 32f));

        TMP_Text body = KitCanvas.Text(
            card,
            "Text",
            "",
            CardFontSize,
            KitUnity.Colour(KitPalette.SheetLabel),
            TextAlignmentOptions.MidlineLeft,
            true);

        // A notice wraps onto a second line; ``Apply`` sets the height each card
        // needs, so a notice too long even for two lines ellipsizes.
        body.overflowMode = TextOverflowModes.Ellipsis;
        body.maxVisibleLines = MaximumLines;

        TMP_Text count = KitCanvas.Text(
            card,
            "Count",
            "",
            CardFontSize,
            KitUnity.Colour(KitPalette.TabLitText),
            TextAlignmentOptions.MidlineRight,
            false);

        count.overflowMode = TextOverflowModes.Ellipsis;

        // Hidden until its notice has an icon.
        iconChild.SetActive(false);

        views[index] = new CardView
        {
            Root = card,
            Icon = icon,
            Body = body,
            Count = count,
            Fade = group
        };

        return views[index];
    }

    /// <summary>
    /// Works out how many of the held cards fit in the chosen corner clear of
    /// the obstacles, the width they draw at and the room they may take.
    /// </summary>
    /// <remarks>
    /// Heights are measured in canvas units and compared in screen pixels
    /// through the canvas scale, so a non-1:1 UI scale still measures right.
    /// </remarks>
    private static void Measure()
    {
        // Scale is read from the root once it exists, or else from the front canvas, so the first
        // measure also works before the panel is built.
        float scale = Scale();
        int maximum = KitNoticeStack.ClampVisible(Maximum);

        // A window under 2 pixels is taken as minimised. Keeping the full fit stops the stack from
        // counting zero room and hiding every card.
        if (Screen.width < 2 || Screen.height < 2)
        {
            // The window is minimised; keep the full fit until it has a size.
            fitCards = maximum;
            fitWidth = CardWidth;
            fitSlot = 10000f;

            return;
        }

        // Only the notices that can show at once are measured; with none held the fit is reset to
        // the full default.
        int wanted = Math.Min(maximum, stack.HeldCount);
        if (wanted < 1)
        {
            fitCards = maximum;
            fitWidth = CardWidth;
            fitSlot = 10000f;

            return;
        }

        float[] heights = new float[wanted];
        Fill(wanted, CardWidth, heights);

        Collect(blocks);

        // Places a stack first at full card width; the width of the space the corner leaves
        // decides whether the cards must narrow.
        KitRect placed = PlaceHeights(scale, CardWidth, heights);

        // A corner narrower than a card narrows the cards.
        float fit = placed.Width / scale;
        // A corner wider than a card, or a bad width, keeps the full card width; the width never
        // drops below one unit.
        if (float.IsNaN(fit) || float.IsInfinity(fit) || fit > CardWidth)
        {
            fit = CardWidth;
        }
        if (fit < 1f)
        {
            fit = 1f;
        }

        // A narrower width can change how the text wraps, so re-wrap and
        // re-place before the heights are final.
        if (fit < CardWidth - 0.5f)
        {
            // The heights are refilled at the narrower width and the stack placed again, so
            // fitCards is counted from the heights the cards will draw at.
            Fill(wanted, fit, heights);

            placed = PlaceHeights(scale, fit, heights);
        }

        float[] pixelHeights = new float[wanted];
        for (int i = 0; i < wanted; i++)
        {
            // Heights are scaled to screen pixels to match the placed rect. At scale 1.5, a
            // 60-unit card counts as 90 pixels.
            pixelHeights[i] = heights[i] * scale;
        }

        // fitCards is the number of leading cards, newest first, whose heights plus gaps fit in
        // the placed height.
        fitCards = KitNoticePlacement.PrefixThatFits(placed.Height, pixelHeights, Gap * scale);
        // The slot is kept in canvas units, since Apply compares it with unscaled heights.
        fitSlot = placed.Height / scale;
        if (float.IsNaN(fitSlot) || fitSlot < 0f)
        {
            fitSlot = 0f;
        }

        fitWidth = fit;
    }

    /// <summary>
    /// Places a stack of the given card heights at ``width`` in the chosen
    /// corner, clear of the obstacles, in screen pixels.
    /// </summary>
    private static KitRect PlaceHeights(float scale, float width, float[] heights)
    {
        // The stack height is the summed heights and gaps in canvas units, scaled to pixels for
        // the placement.
        float stackHeight = KitNoticePlacement.StackHeight(heights, heights.Length, Gap) * scale;

        return KitNoticePlacement.Place(
            Corner,
            Screen.width,
            Screen.height,
            width * scale,
            stackHeight,
            blocks,
            Margin);
    }

    /// <summary>The scale the stack lives at on the overlay canvas.</summary>
    private static float Scale()
    {
        Transform at = root != null ? root : KitCanvas.Front;
        if (at == null)
        {
            return 1f;
        }

        float scale = at.lossyScale.x;

        return scale < 0.01f ? 1f : scale;
    }

    /// <summary>
    /// Draws the cards the stack shows, at the fitted width with text wrapped
    /// to match, with their counts, icons and opacity, and places the stack.
    /// </summary>
    private static void Apply()
    {
        int shown = stack.ShownCount;
        float width = fitWidth;

        if (width > CardWidth)
        {
            width = CardWidth;
        }

        if (width < 1f)
        {
            width = 1f;
        }

        float[] heights = new float[shown];
        string[] lines = new string[shown];

        Fill(shown, width, heights, lines);

        // Only as many cards as fit in the measured room are drawn.
        int drawCount = KitNoticePlacement.PrefixThatFits(
            fitSlot,
            heights,
            Gap);

        float used = 0f;

        for (int i = 0; i < drawCount; i++)
        {
            // Built on demand and cached (``View``).
            CardView view = View(i);
            // When a card cannot be built, drawing stops here and the root keeps its old size and
            // place.
            if (view == null)
            {
                return;
            }

            if (!view.Root.gameObject.activeSelf)
            {
                view.Root.gameObject.SetActive(true);
            }

            Vector2 rootPosition = new(0f, -used);
            if (view.Root.anchoredPosition != rootPosition)
            {
                view.Root.anchoredPosition = rootPosition;
            }

            float height = heights[i];
            Vector2 rootSize = new(width, height);
            if (view.Root.sizeDelta != rootSize)
            {
                view.Root.sizeDelta = rootSize;
            }

            TMP_FontAsset font = KitCanvas.Font;
            if (font != null && view.Body.font != font)
            {
                view.Body.font = font;
            }

            // Reassigned only when the text actually changed, so a frame
            // that only fades opacity does not rebuild the text mesh.
            string wrapped = lines[i] ?? "";
            if (view.BodyCache != wrapped)
            {
                view.BodyCache = wrapped;
                view.Body.text = wrapped;
            }

            // A two-line card aligns its text to the top; a one-line card keeps
            // it in the middle.
            int wantedLines =
                height > CardHeight + 0.5f || wrapped.IndexOf('\n') >= 0
                    ? MaximumLines
                    : 1;

            TextAlignmentOptions alignment =
                wantedLines > 1
                    ? TextAlignmentOptions.TopLeft
                    : TextAlignmentOptions.MidlineLeft;

            if (view.Body.alignment != alignment)
            {
                view.Body.alignment = alignment;
            }

            // A count of 1 reads as the plain notice; only a repeat shows it.
            int badge = stack.BadgeAt(i);
            string countText =
                badge > 1
                    ? "×" + badge.ToString(CultureInfo.InvariantCulture)
                    : "";

            if (view.CountCache != countText)
            {
                view.CountCache = countText;
                view.Count.text = countText;
            }

            Sprite sprite = icons.TryGetValue(stack.IdAt(i), out Sprite found) ? found : null;
            bool hasIcon = sprite != null;

            if (view.Icon.sprite != sprite)
            {
                view.Icon.sprite = sprite;
            }

            if (view.Icon.gameObject.activeSelf != hasIcon)
            {
                view.Icon.gameObject.SetActive(hasIcon);
            }

            // The text starts after the icon, or at a small indent without one.
            float iconSpace = hasIcon ? CardHeight : 12f;

            // The text box is the card less 7 units at top and bottom; a card too short for that
            // falls back to the standard box height.
            float boxHeight = height - KitNoticeText.VerticalPad;
            if (boxHeight < 1f)
            {
                boxHeight = KitNoticeText.TextBoxHeight(wantedLines);
            }

            Move(
                view.Body.rectTransform,
                new Vector2(iconSpace, -7f),
                new Vector2(TextWidth(width, hasIcon), boxHeight));

            // The badge box is 56 wide and starts 68 units from the right edge, leaving 12 units
            // of margin; it never starts left of one unit.
            float countWidth = width - 68f;
            if (countWidth < 1f)
            {
                countWidth = 1f;
            }

            Move(
                view.Count.rectTransform,
                new Vector2(countWidth, -7f),
                new Vector2(56f, 32f));

            float opacity = stack.OpacityAt(i);
            if (!Mathf.Approximately(view.Alpha, opacity))
            {
                view.Alpha = opacity;
                view.Fade.alpha = opacity;
            }

            used += height + Gap;
        }

        // Hides the cards past the ones drawn.
        for (int i = drawCount; i < views.Length; i++)
        {
            if (views[i] != null && views[i].Root != null && views[i].Root.gameObject.activeSelf)
            {
                views[i].Root.gameObject.SetActive(false);
            }
        }

        // Height is the drawn cards and the gaps between them, without a trailing gap. Three
        // 46-unit cards with 6-unit gaps give 150.
        float rootHeight = drawCount == 0 ? 0f : used - Gap;
        Vector2 rootSizeAll = new(width, rootHeight);
        if (root.sizeDelta != rootSizeAll)
        {
            root.sizeDelta = rootSizeAll;
        }

        PlaceRoot();
    }

    /// <summary>
    /// Wraps each notice at the width it will draw, fills the card heights into
    /// ``heights``, and the wrapped text into ``lines`` when asked.
    /// </summary>
    private static void Fill(
        int count,
        float width,
        float[] heights,
        string[] lines = null)
    {
        for (int i = 0; i < count; i++)
        {
            string line = Line(
                stack.TitleHeld(i),
                KitNotices.Localize(stack.RawHeld(i)));

            bool hasIcon = stack.IconHeld(i);
            LaidNotice laid = Lay(line, TextWidth(width, hasIcon));

            // A card is its text box plus 14 units, 7 above and 7 below the text.
            heights[i] = KitNoticeText.VerticalPad + laid.Box;

            if (lines != null)
            {
                lines[i] = laid.Text;
            }
        }
    }

    /// <summary>
    /// The width of a card's text: the card less its icon space (or, with no
    /// icon, only the left indent) and the count badge's room on the right,
    /// kept at one unit at least.
    /// </summary>
    private static float TextWidth(float cardWidth, bool icon)
    {
        float iconSpace = icon ? CardHeight : 12f;

        // 72 units are kept on the right for the count badge. A 360-wide card with an icon leaves
        // 360 - 46 - 72 = 242 for text.
        float width = cardWidth - iconSpace - 72f;

        return width < 1f ? 1f : width;
    }

    /// <summary>
    /// Anchors a rect at its parent's top-left and sets its position and size,
    /// touching only what changed.
    /// </summary>
    private static void Move(RectTransform rect, Vector2 position, Vector2 size)
    {
        if (rect == null)
        {
            return;
        }

        Vector2 anchor = new(0f, 1f);

        if (rect.anchorMin != anchor)
        {
            rect.anchorMin = anchor;
        }

        if (rect.anchorMax != anchor)
        {
            rect.anchorMax = anchor;
        }

        if (rect.pivot != anchor)
        {
            rect.pivot = anchor;
        }

        if (rect.anchoredPosition != position)
        {
            rect.anchoredPosition = position;
        }

        if (rect.sizeDelta != size)
        {
            rect.sizeDelta = size;
        }
    }

    /// <summary>
    /// A notice's text as wrapped for its card, its line count and the box
    /// height the text needs.
    /// </summary>
    private readonly struct LaidNotice
    {
        public string Text { get; }

        public int Lines { get; }

        /// <summary>The body box the text fills; the card grows to fit it.</summary>
        public float Box { get; }

        public LaidNotice(string text, int lines, float box)
        {
            Text = text ?? "";
            Lines = lines < 1 ? 1 : lines;
            Box = box < 1f ? KitNoticeText.TextBoxHeight(Lines) : box;
        }
    }

    /// <summary>
    /// Wraps up to two lines at the width, measured with the card font; without
    /// a probe, falls back to ``KitNoticeText.Fit``'s estimate.
    /// </summary>
    private static LaidNotice Lay(string text, float width)
    {
        TMP_Text fontProbe = Probe();

        if (fontProbe == null)
        {
            KitNoticeLineFit fit = KitNoticeText.Fit(
                text,
                width,
                CardFontSize,
                FallbackWidth);

            return new LaidNotice(
                fit.Text,
                fit.Lines,
                KitNoticeText.TextBoxHeight(fit.Lines));
        }

        return FitMeasured(fontProbe, text, width);
    }

    /// <summary>One font-size unit per character, the estimate when the text cannot be measured.</summary>
    private static float FallbackWidth(string text)
    {
        // The fallback sizes each character at the full font size, a wide estimate that wraps
        // early rather than late.
        return string.IsNullOrEmpty(text) ? 0f : text.Length * CardFontSize;
    }

    /// <summary>
    /// The wrap probe, built on first use and kept on the card font and size.
    /// </summary>
    private static TMP_Text Probe()
    {
        TMP_FontAsset font = KitCanvas.Font;

        if (probe != null)
        {
            if (font != null && probe.font != font)
            {
                probe.font = font;

                // A new font has its own line height; measure it again.
                oneLineHeight = 0f;
            }

            // The size is set on each use, so the probe always measures at the card size.
            probe.fontSize = CardFontSize;

            return probe;
        }

        RectTransform host = KitCanvas.Front as RectTransform;
        if (host == null)
        {
            return null;
        }

        probe = KitCanvas.Text(
            host,
            "NoticeMeasure",
            "",
            CardFontSize,
            Color.white,
            TextAlignmentOptions.TopLeft,
            true);

        if (probe == null)
        {
            return null;
        }

        probe.overflowMode = TextOverflowModes.Overflow;
        // The probe must draw every line so the line count is true; only the cards cap at two.
        probe.maxVisibleLines = 64;
        probe.raycastTarget = false;

        CanvasGroup group = probe.gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        group.blocksRaycasts = false;
        group.interactable = false;

        RectTransform rect = probe.rectTransform;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        // Kept far off screen and fully transparent so it never shows.
        rect.anchoredPosition = new Vector2(-10000f, -10000f);

        if (font != null)
        {
            probe.font = font;
        }

        return probe;
    }

    /// <summary>
    /// Picks the card's lines from the engine's own wrap: one or two as the
    /// notice needs, otherwise two lines cut short with ``Dots``.
    /// </summary>
    private static LaidNotice FitMeasured(
        TMP_Text fontProbe,
        string text,
        float width)
    {
        int neededLines = CountLines(fontProbe, text, width);

        string value;
        int lines;

        if (neededLines > MaximumLines)
        {
            value = Ellipsize(fontProbe, text, width);
            // The cut text is counted again because the ellipsis itself can change the wrap; the
            // count is still capped at two below.
            lines = CountLines(fontProbe, value, width);

            // Never more than two card lines.
            if (lines > MaximumLines)
            {
                lines = MaximumLines;
            }
        }
        else if (neededLines > 1)
        {
            // The probe still holds the text and mesh from the CountLines call above, and
            // JoinMeasured reads them; no other measure may run in between.
            string joined = JoinMeasured(fontProbe, neededLines);

            // When the rejoin finds no break, the text is kept as given rather than a single
            // sliced line, so nothing is dropped.
            value = joined.IndexOf('\n') < 0 ? text ?? "" : joined;
            lines = MaximumLines;
        }
        else
        {
            value = text ?? "";
            lines = 1;
        }

        // Measured at the final text, so a cut or rejoined notice gets the box its own lines need.
        float preferred = fontProbe.GetPreferredValues(value, width, 0f).y;

        return new LaidNotice(value, lines, BoxHeight(lines, preferred));
    }

    /// <summary>
    /// The box ``lines`` notice lines need: the engine's preferred height when it
    /// is taller than the ``KitNoticeText.TextBoxHeight`` floor and not above
    /// 64 units a line, the floor otherwise.
    /// </summary>
    private static float BoxHeight(int lines, float preferred)
    {
        // The preferred height is used only between the floor and 64 units a line; outside that
        // range, or when it is not a number, the floor is used.
        float floor = KitNoticeText.TextBoxHeight(lines);
        float ceiling = 64f * lines;

        if (float.IsNaN(preferred) || float.IsInfinity(preferred) ||
            preferred <= floor || preferred > ceiling)
        {
            return floor;
        }

        return preferred;
    }

    /// <summary>
    /// Forces the probe to build its mesh at ``width`` and reports how many
    /// lines of ``text`` it drew.
    /// </summary>
    /// <remarks>
    /// ``KitCanvas.HangulWordBreaks`` is applied before the text is set. A
    /// trailing empty line is not counted, and an empty string still counts as
    /// one line. When the mesh reports one line but the preferred height is
    /// clearly taller than one line, the count is taken from the height. The
    /// probe is left holding the measured text.
    /// </remarks>
    private static int CountLines(TMP_Text fontProbe, string text, float width)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 1;
        }

        KitCanvas.HangulWordBreaks();

        RectTransform rect = fontProbe.rectTransform;
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width < 1f ? 1f : width);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 800f);

        fontProbe.textWrappingMode = TextWrappingModes.Normal;
        fontProbe.overflowMode = TextOverflowModes.Overflow;
        fontProbe.maxVisibleLines = 64;

        fontProbe.text = text;
        fontProbe.ForceMeshUpdate(true, false);

        TMP_TextInfo info = fontProbe.textInfo;

        int lines = info == null ? 1 : info.lineCount;

        // A line the mesh reports with no characters is a trailing empty line; dropping it keeps a
        // text ending in a break from counting one line too many.
        while (lines > 1 && info.lineInfo[lines - 1].characterCount <= 0)
        {
            lines--;
        }

        if (lines < 1)
        {
            lines = 1;
        }

        // OneLine switches the probe to no-wrap while it measures, so wrapping is set back to
        // normal before the preferred height is read.
        float singleLine = OneLine(fontProbe);

        fontProbe.textWrappingMode = TextWrappingModes.Normal;

        float preferred = fontProbe.GetPreferredValues(text, width, 0f).y;

        // The mesh can report a single line while the preferred height says more; a height over
        // 1.25 single lines is read as a line count. With a 20-unit line and a preferred height of
        // 41, the count becomes round(2.05) = 2.
        if (lines == 1 && singleLine > 1f &&
            !float.IsNaN(preferred) && !float.IsInfinity(preferred) &&
            preferred > singleLine * 1.25f)
        {
            int fromHeight = Mathf.RoundToInt(preferred / singleLine);

            // A height-derived count is taken only from 2 to 8, so a stray height neither lowers
            // the count to one nor raises it past eight.
            if (fromHeight >= MaximumLines && fromHeight <= 8)
            {
                lines = fromHeight;
            }
        }

        // The probe is left holding the measured text with a fresh mesh, because JoinMeasured
        // reads the probe's text and textInfo straight after this call.
        fontProbe.textWrappingMode = TextWrappingModes.Normal;
        fontProbe.text = text;
        fontProbe.ForceMeshUpdate(true, false);

        return lines;
    }

    /// <summary>
    /// Remembers the single-line height of this font once, for the
    /// ``CountLines`` comparison above; the taller of a latin and a CJK sample.
    /// </summary>
    private static float OneLine(TMP_Text fontProbe)
    {
        if (oneLineHeight > 1f)
        {
            return oneLineHeight;
        }

        // Measured with no wrap so each sample is exactly one line.
        fontProbe.textWrappingMode = TextWrappingModes.NoWrap;

        float latin = fontProbe.GetPreferredValues("Ag").y;
        float cjk = fontProbe.GetPreferredValues("木").y;
        float height = latin > cjk ? latin : cjk;

        if (float.IsNaN(height) || float.IsInfinity(height) || height < 1f)
        {
            return 0f;
        }

        oneLineHeight = height;

        return height;
    }

    /// <summary>
    /// The longest prefix of ``text`` ending in ``Dots`` that the probe still
    /// wraps inside two lines, found by binary search.
    /// </summary>
    /// <remarks>
    /// The cut moves back to a word boundary when the word after it fits on a
    /// line of its own, so a word it could keep is not split.
    /// </remarks>
    private static string Ellipsize(TMP_Text fontProbe, string text, float width)
    {
        int low = 0;
        int high = text.Length;
        int fit = 0;

        // Binary search over the prefix length, on the rule that a longer prefix never wraps into
        // fewer lines. Each step lays out the whole candidate, so this costs about log2(length)
        // mesh builds.
        while (low <= high)
        {
            int count = (low + high) / 2;

            // Candidate returns the whole text once count reaches the end, so the top of the range
            // tests the full notice without an ellipsis.
            if (CountLines(fontProbe, Candidate(text, count), width) <= MaximumLines)
            {
                fit = count;
                low = count + 1;
            }
            else
            {
                high = count - 1;
            }
        }

        int boundary = WordBoundary(text, fit);

        // The cut moves back to the word start only when the word after it fits on one line by
        // itself; a longer word is split where it fits rather than wrapped whole.
        if (boundary < fit &&
            CountLines(fontProbe, WordAfter(text, boundary), width) <= MaximumLines - 1)
        {
            fit = boundary;
        }

        string clamped = Candidate(text, fit);
        int lines = CountLines(fontProbe, clamped, width);

        if (lines > MaximumLines)
        {
            lines = MaximumLines;
        }

        if (lines <= 1)
        {
            return clamped;
        }

        // The final count leaves the probe holding this candidate's mesh, which JoinMeasured then
        // splits into the two measured lines.
        return JoinMeasured(fontProbe, lines);
    }

    /// <summary>The first whole word after a boundary, without the whitespace before it.</summary>
    private static string WordAfter(string text, int boundary)
    {
        int start = boundary;
        while (start < text.Length && char.IsWhiteSpace(text[start]))
        {
            start++;
        }

        int end = start;
        while (end < text.Length && !char.IsWhiteSpace(text[end]))
        {
            end++;
        }

        return start >= text.Length ? "" : text.Substring(start, end - start);
    }

    /// <summary>A position ``count`` characters into the text, moved back to the last whitespace when it falls inside a word.</summary>
    private static int WordBoundary(string text, int count)
    {
        if (count <= 0 || count >= text.Length)
        {
            return count;
        }

        if (char.IsWhiteSpace(text[count - 1]))
        {
            return count;
        }

        // The search stops before index 0, so a text with no earlier whitespace keeps the cut
        // where it was.
        for (int i = count - 1; i > 0; i--)
        {
            if (char.IsWhiteSpace(text[i]))
            {
                return i;
            }
        }

        return count;
    }

    /// <summary>The first ``count`` characters of the text followed by ``Dots``, or the whole text when ``count`` reaches its end.</summary>
    private static string Candidate(string text, int count)
    {
        if (count <= 0)
        {
            return Dots;
        }

        if (count > text.Length)
        {
            count = text.Length;
        }

        if (count == text.Length)
        {
            return text;
        }

        // Trailing whitespace is trimmed so the ellipsis sits right after the last word; a head of
        // only whitespace becomes the bare ellipsis.
        string head = text.Substring(0, count).TrimEnd();

        return head.Length == 0 ? Dots : head + Dots;
    }

    /// <summary>
    /// Rejoins the engine's own wrap of up to two lines with an explicit break
    /// between them, so the card draws exactly the layout that was measured.
    /// </summary>
    private static string JoinMeasured(TMP_Text fontProbe, int lines)
    {
        TMP_TextInfo info = fontProbe.textInfo;
        string full = fontProbe.text ?? "";

        if (info == null || lines <= 1 || full.Length == 0)
        {
            return full;
        }

        // Never more lines than the mesh holds, and never more than two card lines.
        int count = lines < info.lineCount ? lines : info.lineCount;
        if (count > MaximumLines)
        {
            count = MaximumLines;
        }

        string first = Slice(info, full, 0);

        // An empty slice never blanks the whole notice.
        if (count < MaximumLines)
        {
            return first.Length > 0 ? first : full;
        }

        string second = Slice(info, full, 1);

        if (second.Length == 0)
        {
            return first.Length > 0 ? first : full;
        }

        // If the first slice is empty, the second is returned alone rather than with a leading
        // break.
        if (first.Length == 0)
        {
            return second;
        }

        return first + "\n" + second;
    }

    /// <summary>
    /// The source text of one engine line, read through its character indices,
    /// with trailing whitespace and line breaks trimmed.
    /// </summary>
    private static string Slice(TMP_TextInfo info, string raw, int lineIndex)
    {
        if (info == null || lineIndex < 0 || lineIndex >= info.lineCount)
        {
            return "";
        }

        TMP_LineInfo line = info.lineInfo[lineIndex];
        if (line.characterCount <= 0)
        {
            return "";
        }

        int first = line.firstCharacterIndex;
        int last = line.lastCharacterIndex;
        if (first < 0 || last < first || last >= info.characterCount)
        {
            return "";
        }

        // Line indices point into characterInfo, and characterInfo's index points back into the
        // source string, so tags or substituted glyphs still slice the right source characters.
        int start = info.characterInfo[first].index;
        int end = info.characterInfo[last].index;

        if (start < 0 || end < start || start >= raw.Length)
        {
            return "";
        }

        // The end index is clamped to the source length so Substring cannot run past it.
        if (end >= raw.Length)
        {
            end = raw.Length - 1;
        }

        return raw.Substring(start, end - start + 1).TrimEnd(' ', '\t', '\r', '\n');
    }

    /// <summary>Pushes each shown card's opacity from the stack.</summary>
    private static void Fade()
    {
        int shown = stack.ShownCount;

        for (int i = 0; i < shown; i++)
        {
            CardView view = views[i];
            if (view == null || view.Fade == null)
            {
                continue;
            }

            float opacity = stack.OpacityAt(i);
            if (!Mathf.Approximately(view.Alpha, opacity))
            {
                view.Alpha = opacity;
                view.Fade.alpha = opacity;
            }
        }
    }

    /// <summary>
    /// Places the stack in the chosen corner of the screen, clear of the
    /// obstacles around it.
    /// </summary>
    private static void PlaceRoot()
    {
        RectTransform parent = root.parent as RectTransform;
        if (parent == null)
        {
            return;
        }

        // The stack's size is in canvas units; the placement works in pixels.
        float scale = root.lossyScale.x;
        if (scale < 0.01f)
        {
            scale = 1f;
        }

        float rootWidth = root.rect.width * scale;
        float rootHeight = root.rect.height * scale;

        // A stack with no size yet is placed as one card.
        if (rootWidth < 1f)
        {
            rootWidth = CardWidth * scale;
        }

        if (rootHeight < 1f)
        {
            rootHeight = CardHeight * scale;
        }

        Collect(blocks);

        KitRect placed = KitNoticePlacement.Place(
            Corner,
            Screen.width,
            Screen.height,
            rootWidth,
            rootHeight,
            blocks,
            Margin);

        // The placed rect's top-left in screen pixels is converted into the
        // parent's local space, and measured from the parent's rect minimum,
        // the point the root's bottom-left anchors sit on.
        Canvas canvas = parent.GetComponentInParent<Canvas>();

        // An overlay canvas converts with no camera; other render modes use the root canvas'
        // camera.
        Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.rootCanvas.worldCamera
            : null;

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent,
                new Vector2(placed.X, placed.Y + placed.Height),
                camera,
                out Vector2 local))
        {
            return;
        }

        // The root anchors at the parent's bottom-left, so its position is measured from the
        // parent's rect minimum.
        Vector2 position = local - parent.rect.min;
        if (root.anchoredPosition != position)
        {
            root.anchoredPosition = position;
        }
    }

    /// <summary>True once any obstacle rect has moved or changed since the last check.</summary>
    private static bool ObstaclesChanged()
    {
        Collect(blocks);

        int signature = blocks.Count;
        for (int i = 0; i < blocks.Count; i++)
        {
            KitRect rect = blocks[i];
            // The signature is a cheap rolling hash; a collision only delays a re-lay until the
            // next check.
            signature =
                signature * 31 +
                rect.X.GetHashCode() +
                rect.Y.GetHashCode() +
                rect.Width.GetHashCode() +
                rect.Height.GetHashCode();
        }

        if (signature == obstacleSignature)
        {
            return false;
        }

        obstacleSignature = signature;

        return true;
    }

    /// <summary>
    /// The HUD elements shown, the status effect list and its icons, the hotbar
    /// slots and the game's own shown notices, all in screen pixels.
    /// </summary>
    private static void Collect(List<KitRect> into)
    {
        screenBlocks.Clear();
        into.Clear();

        KitHudLayout.ShownScreenRects(screenBlocks);

        Hud hud = Hud.instance;
        RectTransform list = hud != null ? hud.m_statusEffectListRoot : null;

        // The status effect list and each of its icons.
        if (list != null && list.gameObject.activeInHierarchy)
        {
            if (KitHudLayout.ScreenRect(list, out Rect rect))
            {
                screenBlocks.Add(rect);
            }

            for (int i = 0; i < list.childCount; i++)
            {
                // Inactive or non-rect children are skipped, so hidden icons never push the stack.
                if (list.GetChild(i) is not RectTransform icon || !icon.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (KitHudLayout.ScreenRect(icon, out Rect iconRect))
                {
                    screenBlocks.Add(iconRect);
                }
            }
        }

        // The hotbar's slots; the hotbar is looked up once and kept.
        if (hotbar == null && hud != null)
        {
            // The lookup includes inactive objects, so a hotbar hidden at first is still found.
            hotbar = hud.GetComponentInChildren<HotkeyBar>(true);
        }

        if (hotbar != null)
        {
            Transform bar = hotbar.transform;

            for (int i = 0; i < bar.childCount; i++)
            {
                if (bar.GetChild(i) is not RectTransform slot || !slot.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (KitHudLayout.ScreenRect(slot, out Rect rect))
                {
                    screenBlocks.Add(rect);
                }
            }
        }

        // The game's own shown notices count as obstacles too, so the two kinds of notice do not
        // overlap.
        KitNativeNotices.AppendShownRects(screenBlocks);

        for (int i = 0; i < screenBlocks.Count; i++)
        {
            into.Add(KitUnity.Rect(screenBlocks[i]));
        }
    }

    /// <summary>
    /// True once the game's own shown notices moved or changed since the last check.
    /// </summary>
    private static bool NativeNoticesMoved()
    {
        nativeRects.Clear();

        KitNativeNotices.AppendShownRects(nativeRects);

        int signature = nativeRects.Count;
        for (int i = 0; i < nativeRects.Count; i++)
        {
            Rect rect = nativeRects[i];
            signature =
                signature * 31 +
                rect.x.GetHashCode() +
                rect.y.GetHashCode() +
                rect.width.GetHashCode() +
                rect.height.GetHashCode();
        }

        if (signature == nativeSignature)
        {
            return false;
        }

        nativeSignature = signature;

        return true;
    }

    /// <summary>One notice's text, with its title and a colon in front when it has one.</summary>
    private static string Line(string title, string text)
    {
        if (string.IsNullOrEmpty(title))
        {
            return text ?? "";
        }

        return string.IsNullOrEmpty(text) ? title : title + ": " + text;
    }

    private sealed class CardView
    {
        /// <summary>The card itself.</summary>
        internal RectTransform Root;

        /// <summary>The card's own icon image, hidden while the notice has none.</summary>
        internal Image Icon;

        /// <summary>The card's own text component.</summary>
        internal TMP_Text Body;

        /// <summary>The card's own repeat-count badge, empty for a first notice.</summary>
        internal TMP_Text Count;

        /// <summary>The card's own fader, so it fades independently of every other card.</summary>
        internal CanvasGroup Fade;

        /// <summary>The body text last pushed, so an unchanged frame is not a mesh rebuild.</summary>
        internal string BodyCache = "";

        /// <summary>The badge text last pushed, under the same rule as ``BodyCache``.</summary>
        internal string CountCache = "";

        /// <summary>The card's last opacity, pushed to ``Fade`` only when it changes.</summary>
        internal float Alpha = -1f;
    }
}
