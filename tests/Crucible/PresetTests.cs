/*
 * Checks config presets against Crucible's own config file. Capture compares the wanted values
 * with the current ones into preview rows, and Apply writes them. A value outside its allowed
 * range makes Capture throw, so nothing is written.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

[Collection(PluginCollection.Name)]
public sealed class PresetTests
{
    /// <summary>
    /// Reads the config of the running Crucible instance, so the presets act on the file the host
    /// writes.
    /// </summary>
    private static ConfigFile CrucibleConfig => Chainloader.PluginInfos[CruciblePlugin.Guid].Instance.Config;

    [Fact]
    public void Preset_PreviewShowsTheChange_ApplySavesItToTheConfigFile()
    {
        using var host = new PluginHost();
        var preview = ConfigPresetPreview.Capture(CruciblePlugin.Guid, ConfigScope.Local, CrucibleConfig, new Dictionary<ConfigDefinition, object>
        {
            [new ConfigDefinition("Logging", "RepeatWindowSeconds")] = 30f,
            [new ConfigDefinition("Authority", "VanillaServerTimeoutSeconds")] = 20f,
        });
        // The rows follow the order of the dictionary. Each before-value is the current setting,
        // here the defaults 60 and 10, and each after-value is the preset's value.
        Assert.Equal(new[] { ("60", "30"), ("10", "20") }, preview.Rows.Select(r => (r.Before, r.After)));

        var result = preview.Apply();

        // Apply must report the file saved, read back as written, and synchronised before the file
        // text is checked.
        Assert.True(result.Saved && result.Verified && result.Synchronized);
        string cfg = host.ConfigText(CruciblePlugin.Guid);
        Assert.Contains("RepeatWindowSeconds = 30", cfg);
        Assert.Contains("VanillaServerTimeoutSeconds = 20", cfg);
    }

    [Fact]
    public void Preset_WithAnOutOfRangeValueIsRefusedAndChangesNothing()
    {
        using var host = new PluginHost();

        // A timeout of 500 is outside the setting's range, so Capture throws as the preset is
        // built, and no preview exists to apply.
        var refused = Assert.Throws<ConfigPresetException>(() => ConfigPresetPreview.Capture(CruciblePlugin.Guid, ConfigScope.Local, CrucibleConfig,
            new Dictionary<ConfigDefinition, object> { [new ConfigDefinition("Authority", "VanillaServerTimeoutSeconds")] = 500f }));

        Assert.Equal(ConfigPresetFailure.Invalid, refused.Failure);
        // The file still holds the default of 10, so a refused preset leaves the config untouched.
        Assert.Contains("VanillaServerTimeoutSeconds = 10", host.ConfigText(CruciblePlugin.Guid));
    }
}
