namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// Where a notice goes: the game's top-left message row or its centre line, an unlock message, or
/// the biome-found banner.
/// </summary>
public enum KitNoticeKind { TopLeft, Center, Unlock, Biome }
