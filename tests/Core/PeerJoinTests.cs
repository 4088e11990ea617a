/*
 * Covers the join handshake between a server and a client, each listing its products with a
 * version and a multiplayer class. The server decodes the client's encoded answer and checks it
 * with PeerClassPolicy. It then admits the client or refuses it with a RefusalNotice, which
 * carries readable lines and a code taken from the supplied generator. The client checks the
 * server's greeting, turns off what the server lacks and, when the handshake is on, encodes its
 * own list as the answer.
 */
using System;
using System.IO;
using ZalraRia.Cyribex.Crucible;
using Xunit;

namespace ZalraRia.Cyribex.Tests.Core;

public class PeerJoinTests
{
    /// <summary>
    /// Every product is at version 1.minor, so a minor of 2 prints as 1.2 in the messages.
    /// </summary>
    static PeerProduct Product(string id, string name, int minor, PeerClass peerClass = PeerClass.RequiredOnAllPeers)
        => new PeerProduct(id, name, new Version(1, minor), peerClass);

    static readonly PeerProduct Alpha = Product("cyribex.alpha", "Alpha", 2);

    [Fact]
    public void Server_AdmitsClientWithTheSameProductsAndVersions()
    {
        // The client sends the same id and version, so nothing mismatches and Problem stays null.
        var result = PeerJoin.Server(new[] { Alpha }, CapabilityCodec.Encode(new[] { Product("cyribex.alpha", "Alpha", 2) }), () => "abc123");

        Assert.True(result.Admit);
        Assert.Null(result.Problem);
        Assert.Equal("cyribex.alpha", Assert.Single(result.ClientProducts).Id);
    }

    [Fact]
    public void Server_RefusesClientMissingARequiredProduct_WithCodedNotice()
    {
        var result = PeerJoin.Server(new[] { Alpha }, CapabilityCodec.Encode(Array.Empty<PeerProduct>()), () => "abc123");

        Assert.False(result.Admit);
        Assert.Equal("abc123", result.Notice.Code);
        Assert.Equal(new[] { "This server requires Alpha 1.2. Install Alpha 1.2 to join." }, result.Notice.Lines);
        Assert.Equal(PeerProductOutcome.MissingOnClient, Assert.Single(result.Verdict.Products).Outcome);
    }

    [Theory]
    [InlineData(1, "This server runs Alpha 1.2; you have 1.1. Update Alpha to 1.2 to join.")]
    [InlineData(3, "This server runs Alpha 1.2; you have 1.3. Install Alpha 1.2 to join, or ask the host to update.")]
    public void Evaluate_RefusesARequiredProductAtAnotherVersion_TellingOlderToUpdateAndNewerToInstall(int clientMinor, string line)
    {
        var verdict = PeerClassPolicy.Evaluate(new[] { Alpha }, new[] { Product("cyribex.alpha", "Alpha", clientMinor) });

        Assert.False(verdict.Admit);
        Assert.Equal(new[] { line }, verdict.RefusalLines);
    }

    [Fact]
    public void Evaluate_ClientOptionalVersionMismatchIsOnlyANotice()
    {
        var verdict = PeerClassPolicy.Evaluate(
            new[] { Product("cyribex.beta", "Beta", 2, PeerClass.ClientOptional) },
            new[] { Product("cyribex.beta", "Beta", 1, PeerClass.ClientOptional) });

        // A ClientOptional product never blocks the join; its version mismatch only becomes a
        // notice.
        Assert.True(verdict.Admit);
        Assert.Equal(new[] { "This server runs Beta 1.2; you have 1.1. Beta uses your own settings until the versions match." }, verdict.Notices);
    }

    [Fact]
    public void Client_RequiredProductTheServerLacksIsTurnedOffForTheSession_AndAnswered()
    {
        var result = PeerJoin.Client(new[] { Alpha }, CapabilityCodec.Encode(Array.Empty<PeerProduct>()), true);

        // A required product the server lacks does not refuse the client. It is listed as disabled
        // for the session, and the answer still advertises it.
        Assert.True(result.Verdict.Admit);
        Assert.Equal(new[] { "cyribex.alpha" }, result.Verdict.DisabledForSession);
        Assert.Equal(ServerProduct.Missing, result.Verdict.ServerStateOf("cyribex.alpha"));
        Assert.Equal("cyribex.alpha", Assert.Single(CapabilityCodec.Decode(result.Answer).Products).Id);
    }

    [Fact]
    public void Client_SendsNoAnswerWhenTheHandshakeIsOff()
    {
        var result = PeerJoin.Client(new[] { Alpha }, CapabilityCodec.Encode(new[] { Alpha }), false);

        Assert.True(result.Verdict.Admit);
        Assert.Null(result.Answer);
    }

    [Fact]
    public void Client_UnreadableGreetingGivesAProblemAndNoVerdict()
    {
        // These four bytes are not a readable product list, so the client reports a Problem and
        // builds neither a verdict nor an answer.
        var result = PeerJoin.Client(new[] { Alpha }, new byte[] { 1, 0, 0, 0 }, true);

        Assert.Null(result.Verdict);
        Assert.Null(result.Answer);
        Assert.StartsWith("The server's product list could not be read:", result.Problem);
    }

    [Fact]
    public void Server_RefusesAnUnreadableAnswer()
    {
        var result = PeerJoin.Server(new[] { Alpha }, new byte[] { 1, 0, 0, 0 }, () => "zz9911");

        Assert.False(result.Admit);
        Assert.Null(result.Verdict);
        // Refusing an unreadable answer uses the fixed UnreadableAnswer line in place of product
        // lines.
        Assert.Equal(new[] { PeerJoin.UnreadableAnswer }, result.Notice.Lines);
    }

    [Fact]
    public void Server_AdmitsANewerAnswerFormatWithAProblemNote()
    {
        // The server reads the bytes of the int -3 as an answer in a newer format. It admits the
        // client but notes in Problem that the versions are unverified.
        var result = PeerJoin.Server(new[] { Alpha }, BitConverter.GetBytes(-3), () => "abc123");

        Assert.True(result.Admit);
        Assert.Contains("versions unverified", result.Problem);
    }

    [Fact]
    public void Server_AdmitsALegacyFormatOneAnswerWithoutEvaluation()
    {
        // The legacy format carries ids only, so the server admits the client without building a
        // verdict, even though the listed id is not Alpha.
        var result = PeerJoin.Server(new[] { Alpha }, CapabilityCodec.EncodeV1(new[] { "cyribex.other" }), () => "abc123");

        Assert.True(result.Admit);
        Assert.Null(result.Verdict);
    }

    [Fact]
    public void RefusalNotice_RoundTripsThroughEncodeAndDecode()
    {
        var notice = RefusalNotice.Decode(new RefusalNotice("k3x9q2", new[] { "first", "second é" }).Encode());

        Assert.Equal("k3x9q2", notice.Code);
        Assert.Equal(new[] { "first", "second é" }, notice.Lines);
        // Message joins the lines with newlines and adds a final line naming the code; the
        // non-ASCII é survives the round trip.
        Assert.Equal("first\nsecond é\nRefusal code k3x9q2; the same code is in the server's log.", notice.Message);
    }

    [Fact]
    public void RefusalNotice_DecodeRejectsTrailingBytesAsMalformed()
    {
        var bytes = new RefusalNotice("k3x9q2", new[] { "x" }).Encode();
        Array.Resize(ref bytes, bytes.Length + 1);

        Assert.Throws<InvalidDataException>(() => RefusalNotice.Decode(bytes));
    }

    [Fact]
    public void RefusalNotice_DecodeReportsANewerFormatAsNotSupported()
    {
        var bytes = new RefusalNotice("k3x9q2", new[] { "x" }).Encode();
        // A first byte of 2 is read as a newer notice format and raises NotSupportedException.
        // Malformed bytes raise InvalidDataException instead.
        bytes[0] = 2;

        Assert.Throws<NotSupportedException>(() => RefusalNotice.Decode(bytes));
    }
}
