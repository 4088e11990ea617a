/*
 * Blocked cells use alpha 0.55, and their cross is inset 8 units.
 */
namespace ZalraRia.Cyribex.Crucible;

public static class KitCells
{
    public const float BlockedAlpha = 0.55f;
    public const float CrossInset = 8f;
}
