/*
 * Stepper geometry: minus button 44 wide, gap 6, field 62 wide at x 50, gap 6, plus button at x
 * 118. Adding 44+6+62+6+44 gives the total Width of 162.
 */
namespace ZalraRia.Cyribex.Crucible;

public static class KitStepperLayout
{
    public const float ButtonWidth = 44f;
    public const float FieldWidth = 62f;
    public const float Between = 6f;
    public const float Width = 162f;
    public const float FieldX = 50f;
    public const float PlusX = 118f;
    public const float CraftGap = 6f;
    public const float CaptionSize = 26f;
}
