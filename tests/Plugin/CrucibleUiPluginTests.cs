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
        Assert.Contains("[Notices]", cfg);
        Assert.DoesNotContain(host.Log, e => (e.Level & (LogLevel.Error | LogLevel.Fatal | LogLevel.Warning)) != 0);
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
