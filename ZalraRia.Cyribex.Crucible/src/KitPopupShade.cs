namespace ZalraRia.Cyribex.Crucible;

/// <summary>Exact shade behind a required confirmation.</summary>
public static class KitPopupShade
{
    /// <summary>The uniform alpha of the shade.</summary>
    public const byte Alpha = 123;

    /// <summary>The shade itself.</summary>
    public static readonly KitColor Colour = KitColor.FromBytes(0, 0, 0, Alpha);
}
