/*
 * Holds the server's admission preference and reports the resulting policy, and exposes peer
 * counts and peer kinds to other products as capabilities. The decision is made by AdmissionPolicy
 * from the stored mode alone, and a summary is logged only when its text changes. Peer figures
 * come only while native peer-join tracking is installed and this instance is the server.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cyribex.Crucible;

internal static class CyribexAdmission
{
    internal const double AnswerTimeoutSeconds = 60;
    internal const double FormerAnswerTimeoutSeconds = 30;

    private static ConfigEntry<AdmissionMode>? mode;
    private static string? lastSummary;

    internal static void Bind(ConfigFile config)
    {
        lastSummary = null;
        // The entry is hidden and defaults to Strict; each change re-reports, and a failure only
        // logs a warning with the exception type.
        mode = CyribexConfig.BindHidden(config, "Network", "AdmissionMode", AdmissionMode.Strict,
            "Retained legacy preference. Strict always applies: every client must run Cyribex. " +
            "AllowVanilla is no longer supported; its saved value is preserved.", ConfigScope.ServerAuthoritative, null);
        mode.SettingChanged += (_, _) =>
        {
            try { Report(); }
            catch (Exception e) { Plugin.Log?.LogWarning("Admission mode check failed: " + e.GetType().Name); }
        };
    }

    internal static void Register(ProductRegistration crucible)
    {
        crucible.AddCapability<Func<int>>("cyribex.admission.vanillasupport", AdmissionPolicy.CapabilityVersion,
            () => 1);
        crucible.AddCapability<Func<int>>("cyribex.peers.vanillacount", AdmissionPolicy.CapabilityVersion,
            () => VanillaCount());
        crucible.AddCapability<Func<long, int>>("cyribex.peers.kind", AdmissionPolicy.CapabilityVersion, KindOf);
    }

    private static bool Tracking => NativePeerJoin.Installed && ZNet.instance != null && ZNet.instance.IsServer();

    private static int VanillaCount()
    {
        // -1 tells callers that no count is available, which is the case on clients and when
        // peer-join tracking is not installed.
        if (!Tracking) return -1;
        // Counts only peers that are non-null and ready, by their uid.
        return Peers.NotCrucibleCount(ZNet.instance.GetPeers().Where(p => p != null && p.IsReady()).Select(p => p.m_uid));
    }

    private static int KindOf(long peerId) => Tracking ? (int)Peers.KindOf(peerId) : 0;

    /// <summary>
    /// A missing binding falls back to Strict, and the decision is made with empty product and
    /// identifier lists.
    /// </summary>
    internal static AdmissionDecision Current() => AdmissionPolicy.Decide(mode?.Value ?? AdmissionMode.Strict,
        Array.Empty<AdmissionProduct>(), Array.Empty<string>());

    internal static AdmissionDecision Report()
    {
        AdmissionDecision decision = Current();
        // The summary is logged only when its text differs from the last one, and as a warning
        // when the requested mode differs from the effective one.
        if (decision.Summary != lastSummary)
        {
            lastSummary = decision.Summary;
            if (decision.Requested != decision.Effective) Plugin.Log?.LogWarning(decision.Summary);
            else Plugin.Log?.LogInfo(decision.Summary);
        }
        return decision;
    }

    internal static void Reset() => Peers.Reset();

    internal static PeerPresenceTracker Peers { get; } = new(AnswerTimeoutSeconds, 300);
}
