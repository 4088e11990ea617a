/*
 * Carries the session and peer identities for one peer command and validates each id text. The
 * public constructor builds a context with no RequestIdentity. ForRequest makes a copy bound to
 * one identity, and only such a copy can be marked as decided.
 */
using System;

namespace ZalraRia.Cyribex.Crucible;

public sealed class PeerCommandContext
{
    public SessionSnapshot Session { get; }
    public string AuthorityPeerId { get; }
    public string LocalPeerId { get; }
    public string ConnectionId { get; }
    public bool IsLocal { get; }
    public bool ServerConnectionVerified { get; }
    public RequestIdentity? Identity { get; }
    public bool DecisionMade { get; private set; }

    public PeerCommandContext(SessionSnapshot session, string authorityPeerId, string localPeerId, bool isLocal,
        bool serverConnectionVerified, string connectionId = "local") : this(
        session, authorityPeerId, localPeerId, isLocal, serverConnectionVerified, connectionId, null) { }

    private PeerCommandContext(SessionSnapshot session, string authorityPeerId, string localPeerId, bool isLocal,
        bool verified, string connectionId, RequestIdentity? identity)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        Text(authorityPeerId); Text(localPeerId); Text(connectionId);
        AuthorityPeerId = authorityPeerId; LocalPeerId = localPeerId; ConnectionId = connectionId;
        IsLocal = isLocal; ServerConnectionVerified = verified; Identity = identity;
    }
    private static void Text(string text)
    {
        // Rejects blank text, text over 128 chars, and text holding NUL, CR or LF.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 128 || text.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
            throw new ArgumentException("Invalid native command identity.");
    }

    /// <summary>
    /// Returns a new object, so a DecisionMade set on the copy does not show on the original
    /// context.
    /// </summary>
    internal PeerCommandContext ForRequest(RequestIdentity identity) =>
        new PeerCommandContext(Session, AuthorityPeerId, LocalPeerId, IsLocal, ServerConnectionVerified, ConnectionId, identity);
    public void MarkDecisionMade()
    {
        // Throws for a context made by the public constructor, because its Identity is null.
        if (Identity is null) throw new InvalidOperationException("Command has not been admitted.");
        DecisionMade = true;
    }
}
