/*
 * Checks the test mod's world setting stored in the world's global keys. Setting it stores the
 * normalised text and lists the key. The setkey console command must not change a key owned by a
 * registered setting. Clearing it removes the key.
 */
using BepInEx.Bootstrap;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

[Collection(PluginCollection.Name)]
public sealed class WorldSettingTests
{
    [Fact]
    public void WorldSetting_SetReadBackAndClearedInTheGlobalKeys_SetkeyRefusedForTheRegisteredKey()
    {
        using var host = new PluginHost();
        var mod = Chainloader.LoadPlugin<CrucibleLocalTestPlugin>();
        string key = CrucibleLocalTestPlugin.WorldKey;

        // The surrounding spaces and the capital letter are normalised away by the mod's
        // registration, so the stored text is "storm".
        Assert.Equal(WorldSettingWriteStatus.Applied, mod.Weather.Set(" Storm ").Status);
        Assert.Equal("storm", mod.Weather.WorldText);
        // Each global-key line in listkeys is indented two spaces, and this key's entry starts
        // with "cs4v1:".
        Assert.Contains(host.Run("listkeys"), l => l.StartsWith("  " + key + " cs4v1:"));

        // Dev commands are switched on so that setkey runs at all.
        host.Run("devcommands");
        // setkey prints its usual message, yet the setting still reads "storm", so the write was
        // refused for this key.
        Assert.Equal(new[] { "Setting global key " + key }, host.Run("setkey " + key + " calm"));
        Assert.Equal("storm", mod.Weather.WorldText);

        Assert.Equal(WorldSettingWriteStatus.Applied, mod.Weather.Clear().Status);
        Assert.Null(mod.Weather.WorldText);
        Assert.DoesNotContain(host.Run("listkeys"), l => l.Contains(key));
    }
}
