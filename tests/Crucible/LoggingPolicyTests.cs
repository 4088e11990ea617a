/*
 * Checks Crucible's logging configuration through a restarted host. Per-product levels must let
 * one product's debug line through and hide another's info line. The console filter must keep a
 * hidden line out of the disk log only while that option is on.
 */
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

[Collection(PluginCollection.Name)]
public sealed class LoggingPolicyTests
{
    [Fact]
    public void ProductOverrides_ShowOneProductsDebugLine_AndHideAnothersInfo()
    {
        using var install = new InstallHost();
        // Overrides are comma-separated Product=Level pairs. Debug admits Wildroot's debug line
        // and Quiet hides Burrow's info line.
        install.SetConfig(CruciblePlugin.Guid, "Logging", "ProductOverrides", "Wildroot=Debug,Burrow=Quiet");
        // The restart makes Crucible read the configuration written just before.
        install.Host.Restart();
        using var source = BepInEx.Logging.Logger.CreateLogSource("Products");

        CyribexLog.For(source, "Wildroot").Debug("roots spread");
        CyribexLog.For(source, "Burrow").Info("tunnel dug");

        // Lines written through CyribexLog carry a "[Cyribex:Product]" prefix.
        Assert.Contains(install.Host.Log, e => (string)e.Data == "[Cyribex:Wildroot] roots spread");
        Assert.DoesNotContain(install.Host.Log, e => e.Data.ToString().Contains("tunnel dug"));
    }

    [Fact]
    public void ConsoleFilter_KeepsAHiddenLineOutOfLogOutput_OnlyWhileItAppliesToTheDiskLog()
    {
        using var install = new InstallHost();
        install.SetConfig(CruciblePlugin.Guid, "Logging", "ConsoleFilterEnabled", "true");
        // The rule lets Probe's lines through only from Warning up, so its first info line is
        // filtered and the warning passes.
        install.SetConfig(CruciblePlugin.Guid, "Logging", "ConsoleFilterRules", "Probe=Warning");
        install.SetConfig(CruciblePlugin.Guid, "Logging", "ConsoleFilterAppliesToDiskLog", "true");
        install.StartWithLogFile();
        using var probe = BepInEx.Logging.Logger.CreateLogSource("Probe");

        probe.LogInfo("kept out of the file");
        probe.LogWarning("a warning passes");
        // Switching disk filtering off at run time lets the next info line reach the file even
        // though the console rule still hides it.
        CyribexLogging.SetFilterDisk(false);
        probe.LogInfo("left in the file");

        string file = install.LogFileText();
        Assert.DoesNotContain("kept out of the file", file);
        Assert.Contains("[Warning:Probe] a warning passes", file);
        Assert.Contains("[Info:Probe] left in the file", file);
    }
}
