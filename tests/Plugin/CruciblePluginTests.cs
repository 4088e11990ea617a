/*
 * Boots the Crucible plugin inside PluginHost for each test and checks its start-up, its cyribex
 * console report and its log-level command. Each test reads what the host captured: Log entries,
 * the plugin's config text by Guid, and the lines a console command returns from Run. The
 * log-level tests read CyribexLogging.Policy directly and use Restart to show that a level written
 * to config is read back.
 */
using System.Linq;
using BepInEx.Logging;
using Xunit;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cyribex.Tests.Plugin;

[Collection(PluginCollection.Name)]
public sealed class CruciblePluginTests
{
    [Fact]
    public void StartUp_LogsTheReadyLineAndWritesTheConfigSections()
    {
        using var host = new PluginHost();
        Assert.True(ZalraRia.Cyribex.Crucible.Plugin.IsReady);
        Assert.Contains(host.Log, e => e.Level == LogLevel.Info && e.Data.ToString().EndsWith("network 1.0 ready"));
        // The level is tested as flags, so any entry with Error or Fatal set fails the test.
        Assert.DoesNotContain(host.Log, e => (e.Level & (LogLevel.Error | LogLevel.Fatal)) != 0);
        string cfg = host.ConfigText(ZalraRia.Cyribex.Crucible.Plugin.Guid);
        foreach (string section in new[] { "[Authority]", "[Logging]", "[Mischief]", "[Network]", "[Skills]" })
            Assert.Contains(section, cfg);
    }

    [Fact]
    public void Diagnostics_PrintHeaderAuthorityRequestsProductsCapabilitiesAndPlugins()
    {
        using var host = new PluginHost();
        var lines = host.Run("cyribex");
        // Header and session lines are checked by position; the other lines are searched anywhere.
        Assert.StartsWith("Crucible diagnostics | API 0.1 | protocol 1.0 | products 1", lines[0]);
        Assert.StartsWith("session Host | authority ready", lines[1]);
        Assert.Contains("Pending=0; Terminal=0; Recovering=0", lines);
        Assert.Contains(lines, l => l.StartsWith("product com.cyribex.crucible |"));
        Assert.Contains("cyribex.peers.kind 1.0 | com.cyribex.crucible", lines);
        // The loaded plugins must be exactly these three, in this order.
        Assert.Equal(new[] { "loaded: com.cyribex.crucible 0.3.40", "loaded: com.cyribex.crucible.ui 0.3.25", "loaded: com.jotunn.jotunn 2.30.2" },
            lines.Where(l => l.StartsWith("loaded: ")));
    }

    [Fact]
    public void LogVerbose_ChangesTheLevel_WritesItToTheConfig_AndSurvivesARestart()
    {
        using var host = new PluginHost();
        Assert.Equal(new[] { "Cyribex log level is now Verbose." }, host.Run("cyribex log verbose"));
        Assert.Equal(LogVerbosity.Verbose, CyribexLogging.Policy.Level);
        Assert.Contains("Level = Verbose", host.ConfigText(ZalraRia.Cyribex.Crucible.Plugin.Guid));
        host.Restart();
        Assert.Equal(LogVerbosity.Verbose, CyribexLogging.Policy.Level);
        Assert.Contains("Cyribex log level: Verbose", host.Run("cyribex log"));
    }

    [Fact]
    public void LogCommand_MistypedLevelIsRefusedAndChangesNothing()
    {
        using var host = new PluginHost();
        // Records the level first so the check holds whatever level an earlier test left.
        var before = CyribexLogging.Policy.Level;
        Assert.Equal(new[] { "Unknown log level 'nonsense'. Use quiet, normal, verbose or debug." }, host.Run("cyribex log nonsense"));
        Assert.Equal(before, CyribexLogging.Policy.Level);
    }
}
