/*
 * Checks step-aside. The test mod declares Local Source as the mod it yields to. It must not yield
 * while only it is loaded, must yield once Local Source loads, must log one warning naming both,
 * and the cyribex console listing must show the reason.
 */
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

[Collection(PluginCollection.Name)]
public sealed class StepAsideTests
{
    [Fact]
    public void Product_YieldsOnceItsSourceModIsLoaded_AndCyribexNamesIt()
    {
        using var host = new PluginHost();
        Chainloader.LoadPlugin<CrucibleLocalTestPlugin>();
        Assert.False(CyribexStepAside.ShouldYield(CrucibleLocalTestPlugin.Guid));

        Chainloader.LoadPlugin<CrucibleLocalSourcePlugin>();
        // Loading the source mod afterwards is enough to change the answer, so the check is not
        // fixed at the test mod's load.
        Assert.True(CyribexStepAside.ShouldYield(CrucibleLocalTestPlugin.Guid));
        Assert.Single(host.Log, e => e.Level == LogLevel.Warning &&
            e.Data.ToString().Contains("Local Test steps aside because Local Source is installed."));

        var lines = host.Run("cyribex");
        // The product's own line starts with "product", its Guid and " |". The step-aside line
        // must come right after it, indented by two spaces.
        int product = lines.FindIndex(l => l.StartsWith("product " + CrucibleLocalTestPlugin.Guid + " |"));
        Assert.True(product >= 0, string.Join("\n", lines));
        Assert.Equal("  steps aside: Local Source", lines[product + 1]);
    }
}
