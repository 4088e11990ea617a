/*
 * Adds a console command, "cyribex", that either passes "log" subcommands on to CyribexLogging or
 * prints a read-only status report. The report covers, in order: the header and authority state,
 * admission and peers (on a server only), request and mischief summaries, and per-product details.
 * It then prints the logging policy, build hashes, registered capabilities, and every loaded
 * plugin sorted by GUID. Every line is printed through Console.instance?, so nothing appears while
 * no console instance exists.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Read-only Crucible and loaded-plugin inventory. It exposes no secrets.</summary>
public sealed class DiagnosticsCommand : Jotunn.Entities.ConsoleCommand
{
    public override string Name => "cyribex";
    public override string Help =>
        "Cyribex diagnostics (read-only); 'cyribex log <level> [product]' and 'cyribex log filter ...' set logging.";
    public override void Run(string[] args)
    {
        // 'cyribex log …' shapes operator logging.
        if (args != null && args.Length > 0 && string.Equals(args[0], "log", StringComparison.OrdinalIgnoreCase))
        {
            // The arguments after "log" are forwarded, and this happens before the readiness
            // check, so logging can still be adjusted while Crucible is unavailable.
            foreach (var line in CyribexLogging.Command(args.Skip(1).ToArray())) Console.instance?.Print(line);
            return;
        }
        // All of the report below needs the plugin's services and session, so it is skipped until
        // the plugin reports ready.
        if (!Plugin.IsReady) { Console.instance?.Print("Crucible is unavailable."); return; }
        var snap = Plugin.Services.Diagnostics();
        var session = Plugin.Session;
        var timer = Plugin.ServerPresence;
        Console.instance?.Print(DiagnosticsText.Header(snap, PeerProtocol.Version.ToString()) + " | plugin 0.3.40");
        Console.instance?.Print(DiagnosticsText.Authority(session.Role, session.AuthorityReady, session.IsAdmin,
            CyribexAuthority.Server, timer.Waiting, timer.TimeoutSeconds) +
            " | peer-class handshake " + (Plugin.PeerClassHandshake ? "on" : "off"));
        // Admission and peer details are printed only where ZNet reports that this instance is the
        // server.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            var admission = CyribexAdmission.Current();
            Console.instance?.Print(admission.Summary + " | peers: " + CyribexAdmission.Peers.Describe());
        }
        Console.instance?.Print(snap.Requests.ToString());
        Console.instance?.Print(CyribexMischief.Diagnostics());
        foreach (var product in snap.Products)
        {
            Console.instance?.Print(DiagnosticsText.Product(product, CyribexAuthority.Facts(product.Id)));
            var step = CyribexStepAside.Decide(product.Id);
            // When a product yields, this lists the names of the modules present that caused it to
            // step aside.
            if (step.Yield) Console.instance?.Print("  steps aside: " +
                string.Join(", ", step.Present.Select(module => module.Name)));
            // Module-level step-asides are listed separately, each with its module id and the name
            // of its source.
            foreach (var module in Plugin.Services.StepAside.Modules(product.Id))
                Console.instance?.Print("  module " + module.ModuleId + " steps aside: " + module.Source.Name);
            Func<System.Collections.Generic.IReadOnlyList<string>> lines = null;
            // A product may register "cyribex.diagnostics.<id>" at version 1.0. Its output is
            // capped at 64 lines.
            if (Plugin.Services.Capabilities.TryResolve("cyribex.diagnostics." + product.Id, new Version(1, 0), out lines))
                try { foreach (var line in lines().Take(64)) Console.instance?.Print("  " + line); }
                catch (Exception exception) { Console.instance?.Print("  product diagnostics unavailable: " + exception.GetType().Name); }
        }
        Console.instance?.Print("log level " + CyribexLogging.Policy.Level +
            (CyribexLogging.Policy.Overrides.Count > 0 ? " | overrides " + CyribexLogging.Policy.FormatOverrides() : "") +
            " | console filter " + (CyribexLogging.ConsoleFilter.Enabled ? "on" : "off"));
        foreach (var line in CyribexBuildHashes.Describe()) Console.instance?.Print(line);
        foreach (var capability in snap.Capabilities)
            Console.instance?.Print(capability.Id + " " + capability.Version + " | " + capability.Owner);
        // Sorting by GUID with ordinal comparison keeps the plugin list in the same order between
        // runs.
        foreach (var plugin in Chainloader.PluginInfos.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal))
            Console.instance?.Print("loaded: " + plugin.Metadata.GUID + " " + plugin.Metadata.Version);
    }
}
