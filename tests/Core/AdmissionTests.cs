/*
 * Pins how AdmissionPolicy turns a requested mode into a decision and how PeerPresenceTracker
 * classifies peers over time. A decision for Strict carries no reasons, while the retired
 * AllowVanilla mode is coerced to Strict and carries the retired notice as its only reason and
 * summary. The tracker gives each greeted peer a deadline: answering before it makes the peer
 * Crucible for good, and reaching it turns the peer vanilla. Queue observations and Extend can
 * push the deadline later, but never past an optional ceiling.
 */
using System;
using ZalraRia.Cyribex.Crucible;
using Xunit;

namespace ZalraRia.Cyribex.Tests.Core;

public class AdmissionTests
{
    /// <summary>
    /// Passes empty arrays for products and strings, so each decision rests on the mode alone.
    /// </summary>
    static AdmissionDecision Decide(AdmissionMode mode)
        => AdmissionPolicy.Decide(mode, Array.Empty<AdmissionProduct>(), Array.Empty<string>());

    [Fact]
    public void Decide_StrictIsEffectiveWithNoReasons()
    {
        var decision = Decide(AdmissionMode.Strict);

        Assert.Equal(AdmissionMode.Strict, decision.Effective);
        Assert.False(decision.AdmitsVanilla);
        Assert.Empty(decision.Reasons);
    }

    [Fact]
    public void Decide_RetiredAllowVanillaStillYieldsStrict_WithTheRetiredNotice()
    {
        var decision = Decide(AdmissionMode.AllowVanilla);

        Assert.Equal(AdmissionMode.Strict, decision.Effective);
        Assert.False(decision.AdmitsVanilla);
        Assert.Equal(new[] { AdmissionPolicy.RetiredModeNotice }, decision.Reasons);
        Assert.Equal(AdmissionPolicy.RetiredModeNotice, decision.Summary);
    }

    [Theory]
    [InlineData(false, HandshakePeerAction.RefuseBeforeSpawn)]
    [InlineData(true, HandshakePeerAction.Continue)]
    public void ForPeerInfo_RefusesBeforeSpawnAPeerThatSentNoModList(bool sentModList, HandshakePeerAction expected)
    {
        // Even after the retired mode is coerced to Strict, a peer that sent a mod list continues,
        // and one that did not is refused before it spawns.
        Assert.Equal(expected, AdmissionPolicy.ForPeerInfo(Decide(AdmissionMode.AllowVanilla), sentModList));
    }

    [Fact]
    public void Presence_SilentPeerTurnsVanillaAtItsDeadline()
    {
        var peers = new PeerPresenceTracker(30);
        peers.Greeted(7, 0);

        // The deadline is the greeting time plus 30, and Expire includes it. At 29.9 peer 7 is
        // still pending; at 30 it turns vanilla and is returned.
        Assert.Empty(peers.Expire(29.9));
        Assert.Equal(PeerKind.Pending, peers.KindOf(7));
        Assert.Equal(new long[] { 7 }, peers.Expire(30));
        Assert.Equal(PeerKind.Vanilla, peers.KindOf(7));
    }

    [Fact]
    public void Presence_AnsweredPeerIsCrucibleAndNeverExpires()
    {
        var peers = new PeerPresenceTracker(30);
        peers.Greeted(7, 0);

        Assert.True(peers.Answered(7));
        Assert.Empty(peers.Expire(1000));
        Assert.Equal(PeerKind.Crucible, peers.KindOf(7));
    }

    [Fact]
    public void Presence_LateAnswerDoesNotReviveAnExpiredPeer()
    {
        var peers = new PeerPresenceTracker(30);
        peers.Greeted(7, 0);
        peers.Expire(30);

        Assert.False(peers.Answered(7));
        Assert.Equal(PeerKind.Vanilla, peers.KindOf(7));
    }

    [Fact]
    public void Presence_NotCrucibleCountIncludesUntrackedPeersOnce()
    {
        var peers = new PeerPresenceTracker(30);
        // Answered on a peer that was never greeted still marks it Crucible. The count is
        // therefore 2: pending peer 2, plus untracked peer 3 counted once despite appearing twice.
        peers.Answered(1);
        peers.Greeted(2, 0);

        Assert.Equal(2, peers.NotCrucibleCount(new long[] { 1, 2, 3, 3 }));
    }

    [Fact]
    public void Presence_ShrinkingLargeBacklogExtendsTheDeadline()
    {
        var peers = new PeerPresenceTracker(30);
        peers.Greeted(7, 0);

        // The first observation only sets a baseline and returns false. At time 20 the backlog
        // falls from 100000 to 90000, the call returns true, and the deadline moves to 20 + 30 =
        // 50.
        Assert.False(peers.ObserveQueue(7, 10, 100000));
        Assert.True(peers.ObserveQueue(7, 20, 90000));
        Assert.Empty(peers.Expire(49));
        Assert.Equal(new long[] { 7 }, peers.Expire(50));
    }

    [Fact]
    public void Presence_ExtensionStopsAtTheCeiling()
    {
        var peers = new PeerPresenceTracker(30, 300);
        peers.Greeted(7, 0);

        // Extending at 290 would give 290 + 30 = 320, but the ceiling of 300 caps it, so the peer
        // expires at exactly 300.
        Assert.True(peers.Extend(7, 290));
        Assert.Empty(peers.Expire(299.9));
        Assert.Equal(new long[] { 7 }, peers.Expire(300));
    }
}
