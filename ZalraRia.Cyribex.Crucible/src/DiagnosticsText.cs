using System;
using System.Globalization;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// The lines of the 'cyribex' console command that describe the registry, the session's authority
/// and each product. Plain text, one line each, with no secrets.
/// </summary>
internal static class DiagnosticsText
{
    /// <summary>API, protocol and what the registry holds: products, capabilities and UI entries.</summary>
    internal static string Header(DiagnosticSnapshot snap, string protocolVersion)
    {
        if (snap == null) throw new ArgumentNullException(nameof(snap));
        return "Crucible diagnostics | API " + ProductRegistry.ApiVersion + " | protocol " + protocolVersion +
            " | products " + Count(snap.Products?.Count) + " | capabilities " + Count(snap.Capabilities?.Count) +
            " | ui " + Count(snap.Ui?.Count);
    }

    /// <summary>The session role, the authority flags and the server-presence timer.</summary>
    internal static string Authority(SessionRole role, bool authorityReady, bool isAdmin, ServerCrucible server,
        bool timerWaiting, double timeoutSeconds) =>
        "session " + role + " | authority " + (authorityReady ? "ready" : "pending") + " | admin " + YesNo(isAdmin) +
        " | server Crucible " + server + " | presence timer " + (timerWaiting ? "waiting" : "idle") + ", timeout " +
        timeoutSeconds.ToString("0.##", CultureInfo.InvariantCulture) + " s";

    /// <summary>One product: id, name, version, class, family and whether it is in force for this session.</summary>
    internal static string Product(ProductMetadata product, AuthorityFacts facts)
    {
        if (product == null) throw new ArgumentNullException(nameof(product));
        if (facts == null) throw new ArgumentNullException(nameof(facts));
        bool active = AuthorityGate.ProductActive(facts, out ConfigBlockReason reason);
        return "product " + product.Id + " | " + product.Name + " " + product.Version +
            " | API " + product.MinimumApi + "-" + product.MaximumApi + " | " + product.Multiplayer +
            " | " + product.Family + " | server product " + facts.ServerProduct +
            " | " + (active ? "active" : "inactive: " + reason);
    }

    private static string Count(int? count) => (count ?? 0).ToString(CultureInfo.InvariantCulture);

    private static string YesNo(bool value) => value ? "yes" : "no";
}
