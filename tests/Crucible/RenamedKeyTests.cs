/*
 * Checks config migrations at startup. A mod whose key was renamed moves the old file value to the
 * new key and removes the old one. A Crucible config from before schema numbering is stamped with
 * the current schema, keeps its values, and leaves a backup of the old file.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

/// <summary>A mod whose setting [General] Radius was renamed to Range: its start carries the old value over.</summary>
[BepInPlugin(Guid, "Renamed keys test mod", "2.0.0")]
public sealed class RenamedKeysMod : BaseUnityPlugin
{
    public const string Guid = "cyribex.tests.renames";
    internal ConfigEntry<int> Range;

    /// <summary>
    /// CarryRenamed runs before Bind and supplies Range's default. That is the old Radius value
    /// when the file has one, or 10 otherwise, so the carried value is used for a key the file
    /// lacks.
    /// </summary>
    private void Awake() => Range = Config.Bind("General", "Range",
        CyribexConversion.CarryRenamed(Config, new RenamedKey("General", "Radius", "Range"), 10), "How far the mod reaches, in metres.");
}

[Collection(PluginCollection.Name)]
public sealed class RenamedKeyTests
{
    [Fact]
    public void RenamedKey_OldConfigFileValueIsCarriedToTheNewKeyAtStart()
    {
        using var host = new PluginHost();
        string path = Path.Combine(Paths.ConfigPath, RenamedKeysMod.Guid + ".cfg");
        // The file is written before the mod loads, so the old key is present when Awake runs.
        File.WriteAllText(path, "[General]\n\nRadius = 25\n");

        var mod = (RenamedKeysMod)Chainloader.LoadPlugin(typeof(RenamedKeysMod));

        Assert.Equal(25, mod.Range.Value);
        string cfg = File.ReadAllText(path);
        Assert.Contains("Range = 25", cfg);
        // No "Radius" may remain anywhere in the file after the carry-over.
        Assert.DoesNotContain("Radius", cfg);
    }

    [Fact]
    public void Schema_AnOldCrucibleConfigGetsTheSchemaNumberAndABackup()
    {
        using var host = new PluginHost();
        // The file has no SchemaVersion line, and the backup below shows it was treated as schema
        // 0.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, CruciblePlugin.Guid + ".cfg"), "[Logging]\n\nLevel = Verbose\n");

        host.Restart();

        string cfg = host.ConfigText(CruciblePlugin.Guid);
        Assert.Contains("SchemaVersion = 1", cfg);
        Assert.Contains("Level = Verbose", cfg);
        // Exactly one backup, named after the config with a ".schema-" part and ".bak" ending,
        // must hold the pre-migration text.
        string backup = Assert.Single(Directory.GetFiles(Paths.ConfigPath, CruciblePlugin.Guid + ".cfg.schema-*.bak"));
        string saved = File.ReadAllText(backup);
        Assert.Contains("Level = Verbose", saved);
        Assert.Contains("SchemaVersion = 0", saved);
    }
}
