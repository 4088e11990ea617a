/*
 * Maps two host flags to a surface kind and gates UI, input and notice routing on that surface.
 * Every check other than Detect first rejects surface values the enum does not define.
 */
namespace ZalraRia.Cyribex.Crucible;

using System;

public static class HeadlessGuard
{
    /// <summary>
    /// Either flag alone is enough to make the host Headless. For example, a real graphics device
    /// running in batch mode is still headless.
    /// </summary>
    public static HostSurface Detect(bool nullGraphicsDevice, bool batchMode) => nullGraphicsDevice||batchMode ? HostSurface.Headless : HostSurface.Graphical;
    public static bool AllowsUi(HostSurface surface) => Known(surface)==HostSurface.Graphical;
    public static bool AllowsInput(HostSurface surface) => Known(surface)==HostSurface.Graphical;
    /// <summary>
    /// The HUD is used only when the surface is graphical and the HUD reports ready. Every other
    /// combination falls back to Log.
    /// </summary>
    public static NoticeChannel Channel(HostSurface surface,bool hudReady) => AllowsUi(surface)&&hudReady ? NoticeChannel.Hud : NoticeChannel.Log;
    public static string Refusal(string feature) { if(string.IsNullOrWhiteSpace(feature)) throw new ArgumentException("Expected a feature name.",nameof(feature)); return feature+" needs a graphical client; this process is headless."; }
    /// <summary>
    /// Throws on integers cast to HostSurface that name no member, instead of letting them compare
    /// unequal to Graphical.
    /// </summary>
    private static HostSurface Known(HostSurface surface) { if(!Enum.IsDefined(typeof(HostSurface),surface)) throw new ArgumentException("Unknown host surface.",nameof(surface)); return surface; }
}
