/*
 * Tests how setting tiers are read from a product's JSON table and looked up.
 * SettingTierTable.Parse validates the table and skips bad entries with warnings. It resolves a
 * Section/Key to a tier by exact name first, then by the longest matching pattern, then by the
 * table default. SettingTiers wraps one installed reader that supplies a table per plugin GUID. It
 * keeps tables that were read and falls back to Advanced when it gets no usable table.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using Xunit;

namespace ZalraRia.Cyribex.Tests.Core;

// SettingTiers holds one process-wide reader: tests that install one share this collection.
[Collection("SettingTiers")]
public class SettingTierTests
{
    const string Table = @"{ ""schema"": 1, ""product"": ""Test"", ""default"": ""Essential"", ""settings"": {
        ""Net/Port"": ""FileOnly"", ""Net/*"": ""Advanced"", ""Net/Po*"": ""Essential"", ""Loose"": ""FileOnly"", ""Net/Host"": ""Hidden"" } }";

    [Fact]
    public void Parse_ExactNameBeatsPatterns_AndTheLongerPatternWins()
    {
        var table = SettingTierTable.Parse(Table);

        Assert.Equal(SettingTier.FileOnly, table.Tier("Net", "Port"));
        Assert.Equal(SettingTier.Essential, table.Tier("Net", "Pool"));
        Assert.Equal(SettingTier.Advanced, table.Tier("Net", "Timeout"));
    }

    [Fact]
    public void Parse_UndeclaredSettingTakesTheTableDefault()
    {
        Assert.Equal(SettingTier.Essential, SettingTierTable.Parse(Table).Tier("Audio", "Volume"));
    }

    [Fact]
    public void Parse_BadEntriesAreWarnedAndSkipped()
    {
        var warnings = new List<string>();

        var table = SettingTierTable.Parse(Table, warnings);

        Assert.Equal(new[] { "Test: tier key 'Loose' is not Section/Key; skipped.", "Test: tier for 'Net/Host' must be Essential, Advanced or FileOnly; skipped." }, warnings);
        // Five entries minus the two skipped ones leave a Count of 3.
        Assert.Equal(3, table.Count);
    }

    [Theory]
    [InlineData(@"{ ""schema"": 2, ""product"": ""Test"" }")]
    [InlineData(@"{ ""schema"": 1 }")]
    [InlineData(@"{ ""schema"": 1, ""product"": ""Test"", ""default"": ""Hidden"" }")]
    [InlineData(@"{ ""schema"": 1, ""product"": ""Test"", ""settings"": [] }")]
    public void Parse_RefusesAnInvalidTable(string json)
    {
        // Each of these fails the whole table: an unknown schema, no product, a Hidden default, or
        // settings given as an array instead of an object.
        Assert.Throws<FormatException>(() => SettingTierTable.Parse(json));
    }

    [Fact]
    public void Tiers_ResolveThroughTheInstalledReaderOncePerPlugin()
    {
        int reads = 0;
        using (SettingTiers.Install((string guid, out string json) => { reads++; json = guid == "com.cyribex.test" ? Table : null; return true; }))
        {
            Assert.Equal(SettingTier.FileOnly, SettingTiers.Tier("com.cyribex.test", "Net", "Port"));
            Assert.Equal(SettingTier.Essential, SettingTiers.Tier("com.cyribex.test", "Audio", "Volume"));
            Assert.Equal(SettingTier.Advanced, SettingTiers.Tier("com.other", "Net", "Port"));
            // Two lookups for com.cyribex.test cost one read. com.other gets a null table, so
            // every setting there is Advanced.
            Assert.Equal(2, reads);
        }
    }

    [Fact]
    public void Tiers_ADecliningReaderIsAskedAgain()
    {
        bool ready = false;
        using (SettingTiers.Install((string guid, out string json) => { json = Table; return ready; }))
        {
            // A reader that returns false is not remembered, so once ready flips the next lookup
            // reads again and gets the table.
            Assert.Same(SettingTierTable.Missing, SettingTiers.For("com.cyribex.test"));
            ready = true;
            Assert.Equal(SettingTier.FileOnly, SettingTiers.Tier("com.cyribex.test", "Net", "Port"));
        }
    }

    [Fact]
    public void Tiers_AnUnreadableTableWarnsAndLeavesEverySettingAdvanced()
    {
        var warnings = new List<string>();
        using (SettingTiers.Install((string guid, out string json) => { json = "{"; return true; }, warnings.Add))
        {
            Assert.Equal(SettingTier.Advanced, SettingTiers.Tier("com.cyribex.test", "Net", "Port"));
            // The warning names the GUID first, and the lookup still returns a tier instead of
            // throwing.
            Assert.StartsWith("com.cyribex.test: setting tiers unreadable", Assert.Single(warnings));
        }
    }

    [Fact]
    public void Tiers_DisposingAnOlderLeaseKeepsTheNewerReader()
    {
        var older = SettingTiers.Install((string guid, out string json) => { json = null; return true; });
        using (SettingTiers.Install((string guid, out string json) => { json = Table; return true; }))
        {
            older.Dispose();
            Assert.Equal(SettingTier.FileOnly, SettingTiers.Tier("com.cyribex.test", "Net", "Port"));
        }
        // Disposing the older lease did not remove the newer reader. Once the newer one is
        // disposed as well, no reader is left and lookups return Missing.
        Assert.Same(SettingTierTable.Missing, SettingTiers.For("com.cyribex.test"));
    }
}
