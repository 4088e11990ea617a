/*
 * Maps colour roles to palette colours and surface roles to pixels-per-unit values, and turns
 * those values into a scale multiplier. Colours come mostly from KitPalette and KitPopupShade,
 * with fixed values for Good and Bad. Any role value outside the enums throws
 * ArgumentOutOfRangeException.
 */
namespace ZalraRia.Cyribex.Crucible.UI;

public enum KitColorRole { Text, Muted, Accent, Good, Bad, Warning, OnPrimary, Shade, Heading }
public enum KitSurfaceRole { Field, Inset, Cell, Row, Window, Frame, Card, Button, ButtonHover, ButtonPressed, ButtonDisabled, Tab }

public static class KitAppearanceRules
{
    public const float ForgedPixelsPerUnit = 2f;
    public const float DefaultReferencePixelsPerUnit = 100f;

    public static KitColor Color(KitColorRole role) => role switch
    {
        KitColorRole.Text => KitPalette.SheetLabel,
        KitColorRole.Muted => KitPalette.TabDimText,
        KitColorRole.Accent => KitPalette.SheetValue,
        KitColorRole.Good => new KitColor(0.55f, 0.85f, 0.45f, 1f),
        KitColorRole.Bad => new KitColor(1f, 0.45f, 0.38f, 1f),
        KitColorRole.Warning => KitPalette.TabLitText,
        KitColorRole.OnPrimary => KitPalette.TabLitText,
        KitColorRole.Shade => KitPopupShade.Colour,
        KitColorRole.Heading => KitPalette.SheetHeading,
        _ => throw new System.ArgumentOutOfRangeException(nameof(role)),
    };

    /// <summary>
    /// Field, Cell and Row always get 1 and Window, Frame and Card always get 2, while insets, tabs
    /// and buttons in every state get 2 only when timber is true and 1 otherwise.
    /// </summary>
    public static float PixelsPerUnit(KitSurfaceRole role, bool timber) => role switch
    {
        KitSurfaceRole.Field or KitSurfaceRole.Cell or KitSurfaceRole.Row => 1f,
        KitSurfaceRole.Window or KitSurfaceRole.Frame or KitSurfaceRole.Card => ForgedPixelsPerUnit,
        KitSurfaceRole.Inset or KitSurfaceRole.Button or KitSurfaceRole.ButtonHover
        or KitSurfaceRole.ButtonPressed or KitSurfaceRole.ButtonDisabled or KitSurfaceRole.Tab =>
            timber ? ForgedPixelsPerUnit : 1f,
        _ => throw new System.ArgumentOutOfRangeException(nameof(role)),
    };

    /// <summary>
    /// A zero or negative canvas reference or sprite value falls back to 100, so the division never
    /// divides by zero. For example, pixelsPerUnit 2 with canvas reference 0 and sprite 50 gives 2
    /// * 100 / 50 = 4. The result is clamped to at least 0.01.
    /// </summary>
    public static float Multiplier(float pixelsPerUnit, float canvasReference, float spritePixelsPerUnit)
    {
        var reference = canvasReference > 0f ? canvasReference : DefaultReferencePixelsPerUnit;
        var sprite = spritePixelsPerUnit > 0f ? spritePixelsPerUnit : DefaultReferencePixelsPerUnit;
        return System.Math.Max(0.01f, pixelsPerUnit * reference / sprite);
    }
}
