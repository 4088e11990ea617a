/*
 * Drives ConfigConverter end to end: CfgText.Read turns cfg text into prefixed entries, Preview
 * maps them through a parsed ConversionMapping, and Apply writes the result into a recording
 * target. The preview sorts entries into typed values, unknown keys, metadata notes, range errors,
 * value conflicts and binding conflicts, and it can only be applied when none of these block it.
 * Apply takes per-target choices that settle conflicts. It runs validate, backup and write in that
 * order, and refuses when the target's schema differs from the mapping's targetSchema. A final
 * test shows which mapping documents Parse rejects outright.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using Xunit;

namespace ZalraRia.Cyribex.Tests.Core;

public class ConfigConversionTests
{
    /// <summary>
    /// Speed and Pace both feed the target speed, and only Speed carries a range. Notes has no
    /// target and is metadata-only. Open and Close are action bindings, so putting one chord on
    /// both makes a binding conflict.
    /// </summary>
    const string Mapping = @"{ ""schema"": 1, ""sourceMod"": ""OldMod"", ""targetSchema"": 2, ""rules"": [
        { ""source"": ""old.General.Speed"", ""target"": ""speed"", ""type"": ""Single"", ""constraints"": ""From 0 to 10"" },
        { ""source"": ""old.General.Pace"", ""target"": ""speed"", ""type"": ""Single"" },
        { ""source"": ""old.General.Enabled"", ""target"": ""enabled"", ""type"": ""Boolean"" },
        { ""source"": ""old.General.Notes"", ""type"": ""String"", ""metadataOnly"": true },
        { ""source"": ""old.Keys.Open"", ""target"": ""open"", ""type"": ""KeyboardShortcut"", ""actionBinding"": true },
        { ""source"": ""old.Keys.Close"", ""target"": ""close"", ""type"": ""KeyboardShortcut"", ""actionBinding"": true } ] }";

    /// <summary>
    /// Logs every call in order and throws ArgumentException from Validate when Refuse is set, so
    /// tests can see which steps ran. Its default SchemaVersion of 2 matches the mapping's
    /// targetSchema.
    /// </summary>
    sealed class Target : IValidatedConversionTarget
    {
        public int SchemaVersion { get; set; } = 2;
        public bool Refuse;
        public readonly List<string> Calls = new List<string>();
        public IReadOnlyDictionary<string, object> Written;
        public void Validate(IReadOnlyDictionary<string, object> values) { Calls.Add("validate"); if (Refuse) throw new ArgumentException("no"); }
        public void Backup() => Calls.Add("backup");
        public void WriteAtomic(IReadOnlyDictionary<string, object> values) { Calls.Add("write"); Written = values; }
    }

    static readonly ConfigConverter Converter = new ConfigConverter(ConversionMapping.Parse(Mapping));
    static readonly Dictionary<string, string> NoChoices = new Dictionary<string, string>();

    static ConversionPreview Preview(string cfg) => Converter.Preview(CfgText.Read(cfg, "old"));

    [Fact]
    public void CfgText_NamesEntriesPrefixSectionKey_SkippingCommentsAndLinesBeforeASection()
    {
        // Orphan comes before any section and "## note" is a comment, so only Speed survives. Its
        // value keeps everything after the first " = ", giving "2 = two".
        var entries = CfgText.Read("Orphan = 1\r\n## note\r\n[General]\r\nSpeed = 2 = two\r\n", "old");

        Assert.Equal(new[] { new KeyValuePair<string, string>("old.General.Speed", "2 = two") }, entries);
    }

    [Fact]
    public void Preview_MapsKnownKeys_ListsUnknownAndMetadataOnly()
    {
        var preview = Preview("[General]\nSpeed = 2.5\nEnabled = true\nNotes = hi\nMystery = 1\n[Keys]\nOpen = F + LeftControl + LeftAlt\n");

        Assert.True(preview.CanApply);
        // Values come back typed, in rule order. The chord keeps F first but reorders its
        // modifiers, so "F + LeftControl + LeftAlt" becomes "F + LeftAlt + LeftControl".
        Assert.Equal(new object[] { 2.5f, true, "F + LeftAlt + LeftControl" }, preview.Values.Select(v => v.Value));
        Assert.Equal(new[] { "old.General.Mystery" }, preview.Unknown);
        Assert.Equal(new[] { "old.General.Notes: reference-only metadata omitted" }, preview.Metadata);
    }

    [Fact]
    public void Preview_ReportsAValueOutsideItsRangeAsAnError()
    {
        // 11 lies outside "From 0 to 10" on Speed, so the preview records an error and cannot
        // apply.
        var preview = Preview("[General]\nSpeed = 11\n");

        Assert.False(preview.CanApply);
        Assert.Equal(new[] { "old.General.Speed: Outside accepted range" }, preview.Errors);
    }

    [Fact]
    public void Preview_TwoSourcesWithDifferentValuesForOneTargetConflict()
    {
        var preview = Preview("[General]\nSpeed = 2\nPace = 3\n");

        Assert.False(preview.CanApply);
        Assert.Equal("speed", Assert.Single(preview.Conflicts).TargetId);
    }

    [Fact]
    public void Preview_TwoSourcesWithEqualValuesMergeSilently()
    {
        // "2" and "2.0" parse to the same Single, so sharing the speed target is no conflict.
        Assert.Empty(Preview("[General]\nSpeed = 2\nPace = 2.0\n").Conflicts);
    }

    [Fact]
    public void Preview_OneChordBoundToTwoActionsIsABindingConflict()
    {
        var preview = Preview("[Keys]\nOpen = F + LeftAlt\nClose = F + LeftAlt\n");

        Assert.False(preview.CanApply);
        // A binding conflict is keyed by the chord itself, not by either action's target.
        Assert.Equal("F + LeftAlt", Assert.Single(preview.BindingConflicts).TargetId);
    }

    [Fact]
    public void Apply_WritesTheChosenSourceAfterValidationAndBackup()
    {
        var target = new Target();

        // The choice settles speed in favour of Pace, so 3 is written. Written counts the 2
        // targets, speed and enabled.
        var result = Converter.Apply(Preview("[General]\nSpeed = 2\nPace = 3\nEnabled = false\n"), target,
            new Dictionary<string, string> { ["speed"] = "old.General.Pace" });

        Assert.Equal(2, result.Written);
        // Backup and write only follow a successful validation.
        Assert.Equal(new[] { "validate", "backup", "write" }, target.Calls);
        Assert.Equal(3f, target.Written["speed"]);
        Assert.Equal(false, target.Written["enabled"]);
    }

    [Fact]
    public void Apply_RefusesAnUnresolvedConflict()
    {
        Assert.Throws<ArgumentException>(() => Converter.Apply(Preview("[General]\nSpeed = 2\nPace = 3\n"), new Target(), NoChoices));
    }

    [Fact]
    public void Apply_FailedValidationLeavesTheTargetUntouched()
    {
        var target = new Target { Refuse = true };

        Assert.Throws<ArgumentException>(() => Converter.Apply(Preview("[General]\nEnabled = true\n"), target, NoChoices));
        // Validation throws first, so neither backup nor write runs.
        Assert.Equal(new[] { "validate" }, target.Calls);
    }

    /// <summary>
    /// The mapping targets schema 2, so a target on schema 3 is not supported, while one on schema
    /// 1 is an invalid operation.
    /// </summary>
    [Theory]
    [InlineData(3, typeof(NotSupportedException))]
    [InlineData(1, typeof(InvalidOperationException))]
    public void Apply_RefusesATargetWhoseSchemaDiffersFromTheMapping(int schema, Type error)
    {
        Assert.Throws(error, () => Converter.Apply(Preview("[General]\nEnabled = true\n"), new Target { SchemaVersion = schema }, NoChoices));
    }

    [Theory]
    [InlineData(@"{ ""schema"": 2, ""rules"": [] }", typeof(NotSupportedException))]
    [InlineData(@"{ ""schema"": 1, ""rules"": [ { ""source"": ""a"", ""type"": ""String"" } ] }", typeof(FormatException))]
    public void MappingParse_RefusesANewerSchemaOrARuleWithoutTarget(string json, Type error)
    {
        Assert.Throws(error, () => ConversionMapping.Parse(json));
    }
}
