/*
 * Stored values are text made of a version tag, sixteen hex digits of the world id and the value
 * as hex bytes. TryDecode returns a value only when it was stored for the requested world.
 */
using ZalraRia.Cyribex.Crucible;
using Xunit;

namespace ZalraRia.Cyribex.Tests.Core;

public class WorldSettingStorageTests
{
    [Fact]
    public void Encode_WritesVersionWorldTagAndHexBytes()
    {
        // World 1 becomes 0000000000000001, and "A" becomes the single byte 41.
        Assert.Equal("cs4v1:0000000000000001:41", WorldSettingStorage.Encode(1, "A"));
    }

    [Fact]
    public void TryDecode_ReadsBackWhatEncodeWroteForTheSameWorld()
    {
        // A negative world and non-ASCII text both round-trip, even when a version is required.
        Assert.True(WorldSettingStorage.TryDecode(-42, WorldSettingStorage.Encode(-42, "Wärme = 3; ok"), out var value, true));
        Assert.Equal("Wärme = 3; ok", value);
    }

    [Fact]
    public void TryDecode_RejectsAValueStoredForAnotherWorld()
    {
        Assert.False(WorldSettingStorage.TryDecode(2, WorldSettingStorage.Encode(1, "A"), out _));
    }

    [Theory]
    [InlineData("cs4v1:0000000000000001:4")]
    [InlineData("cs4v1:0000000000000001:zz")]
    [InlineData("cs4v1:0000000000000001:ff")]
    [InlineData("cs4v1:0000000000000001-41")]
    [InlineData("cs4v2:0000000000000001:41")]
    public void TryDecode_RejectsTamperedText(string stored)
    {
        // Each row breaks one part: an odd number of hex digits, non-hex digits, a byte the
        // decoder refuses, a dash in place of the colon, or another version tag.
        Assert.False(WorldSettingStorage.TryDecode(1, stored, out _));
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void TryDecode_TakesUnversionedLegacyTextOnlyWhenNoVersionIsRequired(bool requireVersion, bool accepted)
    {
        Assert.Equal(accepted, WorldSettingStorage.TryDecode(1, "plain", out var value, requireVersion));
        // A rejected decode leaves value empty.
        Assert.Equal(accepted ? "plain" : "", value);
    }
}
