/*
 * Records which protocol version each peer verified for each product, scoped to one session id and
 * generation. UpdateSession clears every record when either of these changes and copies the
 * authority-ready flag. RecordVerified accepts records only for that same session while it is
 * ready, and Resolve answers true only while ready. At most 4096 peer/product pairs are held.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

public sealed class NegotiatedCapability
{
    public string PeerId { get; }
    public string ProductId { get; }
    public Version Protocol { get; }
    internal NegotiatedCapability(string peer, string product, Version protocol)
    { PeerId = peer; ProductId = product; Protocol = protocol; }
}

public sealed class PeerCapabilities
{
    private readonly Dictionary<(string Peer, string Product), NegotiatedCapability> peers =
        new Dictionary<(string, string), NegotiatedCapability>();
    private string epoch = "";
    private long generation;
    private bool ready;

    internal void UpdateSession(SessionSnapshot session)
    {
        // A change in either the id or the generation discards all records, since they were
        // verified under another session.
        if (session.SessionId != epoch || session.Generation != generation) peers.Clear();
        epoch = session.SessionId; generation = session.Generation; ready = session.AuthorityReady;
    }

    public void RecordVerified(SessionSnapshot session, string peerId, string productId, Version protocol)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        if (!ready || session.SessionId != epoch || session.Generation != generation || !session.AuthorityReady)
            throw new InvalidOperationException("Peer negotiation belongs to an unavailable or old session.");
        if (string.IsNullOrWhiteSpace(peerId) || peerId.Length > 128)
            throw new ArgumentException("Invalid peer identity.");
        Validation.Id(productId); Validation.Version(protocol);
        var key = (peerId, productId);
        // Replacing an existing pair is allowed at capacity; only a new pair is refused.
        if (!peers.ContainsKey(key) && peers.Count >= 4096) throw new InvalidOperationException("Peer capability capacity reached.");
        peers[key] = new NegotiatedCapability(peerId, productId, protocol);
    }

    public bool Resolve(string peerId, string productId, Version protocol)
    {
        Validation.Version(protocol);
        // Needs the same major and at least the requested version: a recorded 2.3 serves requests
        // for 2.0 or 2.3, but not 2.4 or 3.0.
        return ready && peers.TryGetValue((peerId, productId), out var capability) &&
               capability.Protocol.Major == protocol.Major && capability.Protocol >= protocol;
    }

    public IReadOnlyList<NegotiatedCapability> Snapshot() => Array.AsReadOnly(
        peers.Values.OrderBy(p => p.PeerId, StringComparer.Ordinal).ThenBy(p => p.ProductId, StringComparer.Ordinal).ToArray());

    public void RemovePeer(string peerId)
    {
        // Keys are copied first so that removal does not disturb the enumeration.
        foreach (var key in peers.Keys.Where(k => k.Peer == peerId).ToArray()) peers.Remove(key);
    }
}
