/*
 * Checks that setting tiers embedded in a product's assembly are read when the product loads. A
 * valid entry keeps its tier, while an invalid one is skipped with a warning and falls back to the
 * tier its pattern gives.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

/// <summary>A CyriBex product whose assembly embeds its setting tiers (tests/Crucible/settings-tiers.json).</summary>
[BepInPlugin(Guid, "Setting tiers test mod", "1.0.0")]
public sealed class TieredMod : BaseUnityPlugin
{
    /// <summary>
    /// The Guid is the key the tier table is looked up by, so it must match the product named in
    /// the embedded table.
    /// </summary>
    public const string Guid = "com.cyribex.tests.tiers";
}

[Collection(PluginCollection.Name)]
public sealed class SettingTierTests
{
    [Fact]
    public void SettingTiers_ProductTableIsRead_ABadTierFallsBackToItsPattern()
    {
        using var host = new PluginHost();
        Chainloader.LoadPlugin(typeof(TieredMod));

        Assert.Equal(SettingTier.Essential, SettingTiers.Tier(TieredMod.Guid, "General", "Range"));
        // Radius has an invalid tier in the table, so it gets FileOnly from its pattern.
        Assert.Equal(SettingTier.FileOnly, SettingTiers.Tier(TieredMod.Guid, "General", "Radius"));
        Assert.Contains(host.Log, e => e.Level == LogLevel.Warning &&
            (string)e.Data == "Tiers Test: tier for 'General/Radius' must be Essential, Advanced or FileOnly; skipped.");
    }
}
