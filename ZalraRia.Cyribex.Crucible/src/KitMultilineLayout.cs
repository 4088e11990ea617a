namespace ZalraRia.Cyribex.Crucible;

/// <summary>Safe-area metrics for optional line numbers in multiline text without measuring rendered glyphs.</summary>
public static class KitMultilineLayout
{
    /// <summary>Reserved line-number gutter width.</summary>
    public const float Gutter = 36f;

    /// <summary>Distance from the gutter to text.</summary>
    public const float Gap = 6f;

    /// <summary>Text inset from the left edge, before any line-number gutter.</summary>
    public const float GutterLeft = 8f;

    /// <summary>Left edge of the editable text area.</summary>
    public static float TextLeft(bool lineNumbers) => GutterLeft + (lineNumbers ? Gutter + Gap : 0f);
}
