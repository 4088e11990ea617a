namespace ZalraRia.Cyribex.Crucible;


/// <summary>Safe-area insets for a framed list and the cursor-floating card's clamped top-left, kept out of the UI types.</summary>
public static class KitCardLayout
{
    /// <summary>Where one list's pieces start and end relative to its frame's own rect: the overhang insets the pieces’ box
    /// on every side, so every complete one fits inside. (Zero, zero) for no overhang.</summary>
    public static (KitVector min, KitVector max) FaceInset(float overhang)
    {
        // NaN, infinities and negative overhangs give no inset rather than a broken rect.
        var safe = KitMapRules.Finite(overhang) && overhang > 0f ? overhang : 0f;
        return (new KitVector(safe, safe), new KitVector(-safe, -safe));
    }

    /// <summary>Pointer-follow clamping for the synced offer card. Falls back to the bounds' top-left corner
    /// when no pointer is available, and clamps the card plus its frame equally inside the panel.</summary>
    public static KitVector FloatTopLeft(KitVector pointer, KitVector size, KitRect bounds, float overhang)
    {
        // Same overhang rule as FaceInset, so the card and its frame use the same margin.
        var safe = KitMapRules.Finite(overhang) && overhang > 0f ? overhang : 0f;
        var width = KitMapRules.Finite(size.X) ? KitMath.Max(0f, size.X) : 0f;
        var height = KitMapRules.Finite(size.Y) ? KitMath.Max(0f, size.Y) : 0f;
        // Without a finite pointer the card anchors at the top-left, since the Y axis grows upward
        // (YMax is the top).
        if (!KitMapRules.Finite(pointer)) { pointer = new KitVector(bounds.XMin, bounds.YMax); }
        var x = pointer.X + FloatOffset;
        var y = pointer.Y - FloatOffset;
        // Flips to the pointer's left when the right side would spill past the bounds.
        if (x + width + safe > bounds.XMax) { x = pointer.X - FloatOffset - width; }
        // Flips above the pointer when the card would hang below the bottom edge.
        if (y - height - safe < bounds.YMin) { y = pointer.Y + FloatOffset + height; }
        // Final clamp; if the card is wider than the bounds the left edge wins, since Max is
        // applied last.
        x = KitMath.Max(bounds.XMin + safe, KitMath.Min(x, bounds.XMax - safe - width));
        // Likewise the top edge wins when the card is taller than the bounds.
        y = KitMath.Min(bounds.YMax - safe, KitMath.Max(y, bounds.YMin + safe + height));
        return new KitVector(x, y);
    }

    /// <summary>Moderate internal margin for drawn rows; readable without bitmap width measurements.</summary>
    public const float Padding = 8f;

    /// <summary>A restrained separator/frame thickness.</summary>
    public const float DividerThickness = 2f;

    /// <summary>Pointer offset for the synced temporary card; a fixed fallback anchor is used without a pointer.</summary>
    public const float FloatOffset = 16f;

    /// <summary>Fixed card width: large enough for human titles, description and icon at game text sizes.</summary>
    public const float FloatWidth = 320f;

    /// <summary>The neutral palette colour used for drawn separators and list frames.</summary>
    public static readonly KitColor DividerColour = KitPalette.Divider;
}
