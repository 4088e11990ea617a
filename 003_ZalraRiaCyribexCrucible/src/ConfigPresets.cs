using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>The single reason a whole-settings request held still.</summary>
    public enum ConfigPresetFailure
    {
        Invalid,
        Stale,
        Locked,
        HostOnly,
        Write,
    }

    public enum ServerNoticePlacement
    {
        TopLeft,
        Center,
    }
}
