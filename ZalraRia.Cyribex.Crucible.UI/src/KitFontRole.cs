namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// Which of the kit's fonts a label wants: Title for headings, Display for the large captions of
/// the game's own screens, Body for everything else. <see cref="KitAppearance.Font"/> picks the asset.
/// </summary>
public enum KitFontRole { Title, Body, Display }
