using BepInEx.Logging;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Cyribex.Tests.Plugin;

[Collection(PluginCollection.Name)]
public sealed class CrucibleUiPluginTests
{
    [Fact]
    public void StartUp_BesideCrucible_IsActive_WritesItsSettings_AndTicksWithoutErrors()
    {
        using var host = new PluginHost();
        EngineLoop.RunFrames(50, 0.02f);
        Assert.True(CrucibleUiPlugin.Active);
        string cfg = host.ConfigText(CrucibleUiPlugin.Guid);
        Assert.Contains("[Look]", cfg);
        Assert.DoesNotContain(host.Log, e => (e.Level & (LogLevel.Error | LogLevel.Fatal | LogLevel.Warning)) != 0);
    }

    // The notice settings are bound once per process, so their section is checked in a start of its own.
    [Fact]
    public void StartUp_WritesTheNoticeSettings()
    {
        using var ui = Network.PeerProcess.Start(System.Array.Empty<string>());
        ui.WaitFor(l => l.Contains("Crucible.UI 0.3.25 ready"), 30);
        Assert.Contains("[Notices]", System.IO.File.ReadAllText(System.IO.Path.Combine(ui.Folder, "BepInEx", "config", CrucibleUiPlugin.Guid + ".cfg")));
    }

    // Headlessness is detected once per process, so this start runs the example in a process of its own.
    [Fact]
    public void Headless_StaysIdle()
    {
        using var headless = Network.PeerProcess.Start(new[] { "--headless" });
        headless.WaitFor(l => l.EndsWith("Crucible.UI idle: headless process, no UI is created."), 30);
        Assert.DoesNotContain("Crucible.UI 0.3.25 ready", headless.Output);
    }
}
