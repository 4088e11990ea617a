namespace ZalraRia.Cyribex.Crucible;

using System;

/// <summary>Tells the reading font family by name.</summary>
public static class KitFontRules
{
    /// <summary>The name prefix shared by the reading font family.</summary>
    public const string ReadingPrefix = "Valheim-AveriaSerif";

    /// <summary>True for names that start with the reading family's prefix.</summary>
    public static bool IsReading(string name)
        => name is not null && name.StartsWith(ReadingPrefix, StringComparison.Ordinal);
}
