/*
 * Holds the actor, world, session and request identities for an asynchronous resource hold. The
 * constructor throws if any string identity is blank, longer than 128 characters or contains a
 * NUL, CR or LF, or if the world id is zero.
 */
using System;

namespace ZalraRia.Cyribex.Contracts;

/// <summary>
/// Correlates an asynchronous hold with the actor, world, session and request that placed it.
/// </summary>
public sealed class AsyncResourceContext
{
    public AsyncResourceContext(string actorId, long worldId, string sessionId, string requestId)
    {
        RequireValidIdentity(actorId);
        RequireValidIdentity(sessionId);
        RequireValidIdentity(requestId);
        // Only zero is refused here, so a negative world id passes.
        if (worldId == 0)
            throw new ArgumentException("Missing world.");
        ActorId = actorId;
        WorldId = worldId;
        SessionId = sessionId;
        RequestId = requestId;
    }

    public string ActorId { get; }
    public long WorldId { get; }
    public string SessionId { get; }
    public string RequestId { get; }

    private static void RequireValidIdentity(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 ||
            value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
            throw new ArgumentException("Invalid resource correlation identity.");
    }
}
