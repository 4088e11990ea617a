/*
 * Strip height 30 and button height 26, leaving 4 units of the strip around each button.
 */
namespace ZalraRia.Cyribex.Crucible;

public static class KitButtonRow
{
    public const float StripHeight = 30f;
    public const float ButtonHeight = 26f;
}
