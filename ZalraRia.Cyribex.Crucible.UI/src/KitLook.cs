using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// The user's preferences for how CyriBex panels look. One owner, one bind,
/// one ConfigurationManager entry.
/// </summary>
public static class KitLook
{
    public const string Section = "Look";

    public static ConfigEntry<bool> Styled { get; private set; }

    public static ConfigEntry<KitThemeKind> PanelTheme { get; private set; }

    /// <summary>How thick the Timber edge of CyriBex panels is, in
    /// authored design pixels.</summary>
    public static ConfigEntry<float> FrameWidth { get; private set; }

    /// <summary>How roughly the Timber edge is cut.</summary>
    public static ConfigEntry<float> FrameJaggedness { get; private set; }

    /// <summary>The night shade slider value: 1 leaves panels as bright as
    /// day, lower values darken them at night.</summary>
    public static ConfigEntry<float> NightShadeSetting { get; private set; }

    public static ConfigEntry<KitGamePanels> GamePanels { get; private set; }

    public static ConfigEntry<bool> MapFrames { get; private set; }

    public static ConfigEntry<bool> ScreenLayout { get; private set; }

    /// <summary>Whether the screen lays itself out in CyriBex regions.</summary>
    public static bool ScreenLayoutOn => ScreenLayout?.Value ?? true;

    /// <summary>Whether CyriBex wood frames are drawn over the game's maps.</summary>
    public static bool MapFramesOn => MapFrames?.Value ?? false;

    /// <summary>Fires when any look setting changes, so open panels can
    /// restyle themselves without watching each entry.</summary>
    public static event Action Changed;

    /// <summary>Whether CyriBex panels use the artwork at all. Off, they open
    /// exactly as they did before Crucible.UI existed.</summary>
    public static bool On => Styled?.Value ?? true;

    /// <summary>Whether the Timber surface is live right now.</summary>
    public static bool Timber =>
        KitThemeRules.Timber(On, PanelTheme?.Value ?? KitThemeKind.Timber);

    /// <summary>The frame's border width.</summary>
    public static float Width => FrameWidth?.Value ?? 5.5f;

    /// <summary>The jagged edge amplitude the frame is built with.</summary>
    public static float Jaggedness => FrameJaggedness?.Value ?? 1.5f;

    /// <summary>The darkest a panel gets: the night shade slider's value.</summary>
    public static float Night => NightShadeSetting?.Value ?? NightShadeCurve.Default;

    /// <summary>True when the game's own wood panels should merge with ours.</summary>
    public static bool ThemeGamePanels =>
        KitThemeRules.ThemeGamePanels(GamePanels?.Value ?? KitGamePanels.Auto,
            gamePanelRequests.Count > 0);

    /// <summary>
    /// Screens that asked for the game's panels to be themed, keyed by owner object. A set, so a
    /// second request from the same owner is ignored and one release clears it.
    /// </summary>
    static readonly HashSet<object> gamePanelRequests = new();

    /// <summary>A screen asks for the game's own panels to be themed while it
    /// is open.</summary>
    public static void RequestGamePanels(object owner)
    {
        // Changed fires only when the set actually grows. A repeated request from the same owner,
        // or a null one, stays silent.
        if (owner != null && gamePanelRequests.Add(owner)) Changed?.Invoke();
    }

    public static void ReleaseGamePanels(object owner)
    {
        // Releasing an owner that never asked does nothing and fires nothing. An owner that is
        // never released keeps ThemeGamePanels true under Auto.
        if (owner != null && gamePanelRequests.Remove(owner)) Changed?.Invoke();
    }

    /// <summary>
    /// Every property above falls back to its own default while its entry is null, so code that
    /// reads them before Bind runs still gets the defaults listed here.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Styled = CyribexConfig.Bind(config, Section, "Styled Panels", true,
            "The brown framed look of CyriBex panels, their cells and buttons. Off: " +
            "the game's wood. Crucible.UI owns this local player setting.");

        PanelTheme = CyribexConfig.Bind(config, Section, "Panel Theme", KitThemeKind.Timber,
            "Timber: shared warm wallpaper with softly chopped, beveled wood edges. " +
            "Brown: the original brown artwork. Styled Panels off restores the game's panels. " +
            "Cosmetic, local to this player. Crucible.UI owns this local player setting.");

        // The range limits the value to 3 to 8 as shown to the player. Width still returns 5.5
        // until Bind has run.
        FrameWidth = CyribexConfig.Bind(config, Section, "Timber Border Width",
            5.5f,
            new ConfigDescription("How thick the wooden edge of CyriBex panels is. " +
                "Crucible.UI owns this local player setting.",
                new AcceptableValueRange<float>(3f, 8f),
                new ConfigurationManagerAttributes { IsAdvanced = true }));
        FrameJaggedness = CyribexConfig.Bind(config, Section, "Timber Border Jaggedness",
            1.5f,
            new ConfigDescription("How roughly the wooden edge of CyriBex panels is cut. " +
                "Crucible.UI owns this local player setting.",
                new AcceptableValueRange<float>(0f, 2.5f),
                new ConfigurationManagerAttributes { IsAdvanced = true }));
        // No SettingChanged hook is attached to this entry, so readers pick up the value through
        // Night each time they ask.
        NightShadeSetting = CyribexConfig.Bind(config, Section, "Night Shade",
                NightShadeCurve.Default,
            new ConfigDescription(
                "How dark CyriBex panels get at night, as the game's own wooden " +
                "panels darken with the light around you (dark weather shades them " +
                "too). 1 keeps them as bright as day; 0.65 at midnight in clear " +
                "weather. Gray only, never the weather's color. Cells never change. " +
                "Crucible.UI owns this local player setting.",
                new AcceptableValueRange<float>(NightShadeCurve.Min, NightShadeCurve.Max)));

        GamePanels = CyribexConfig.Bind(config, Section, "Theme Game Panels", KitGamePanels.Auto,
            "Dress the game's own wood panels (crafting, character dialogs, settings) in the " +
            "Timber look. Auto: when a CyriBex product that lays out the inventory asks for " +
            "it. Always or Never override. Crucible.UI owns this local player setting.");
        // MapFrames needs no handler, because KitMapFrames.Update reads MapFramesOn on every
        // half-second tick.
        MapFrames = CyribexConfig.Bind(config, Section, "Cyribex Map Frames", false,
            "Draw CyriBex wood-and-bronze frames over the game's minimap and large map. The map " +
            "itself (terrain, pins, fog) is the game's own and stays untouched. Off: the game's " +
            "maps exactly as they were. Cosmetic, local to this player. " +
            "Crucible.UI owns this local player setting.");
        ScreenLayout = CyribexConfig.Bind(config, Section, "Cyribex Screen Layout", true,
            "Lay the inventory screen out in named regions: the grid at the top left, the equipment " +
            "panel beside it, the character header and the crafting panel in a column at the right, " +
            "and a dock for product panels under the equipment panel. Off: the game's own placement. " +
            "Local to this player. Crucible.UI owns this local player setting.");

        // Theme, style and game-panel changes restyle open panels through Changed.
        Styled.SettingChanged += (_, _) => Changed?.Invoke();
        PanelTheme.SettingChanged += (_, _) => Changed?.Invoke();
        GamePanels.SettingChanged += (_, _) => Changed?.Invoke();
        // Width and jaggedness only rebuild the timber frame art, so they do not raise Changed.
        FrameWidth.SettingChanged += (_, _) => TimberFrame.Invalidate();
        FrameJaggedness.SettingChanged += (_, _) => TimberFrame.Invalidate();
    }

    /// <summary>
    /// A local type whose IsAdvanced field is passed inside the ConfigDescription tags.
    /// </summary>
    private sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdvanced = true;
    }
}
