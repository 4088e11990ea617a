/*
 * Defines two placement choices for a server notice: top left or center.
 */
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public enum ServerNoticePlacement
    {
        TopLeft,
        Center,
    }
}
