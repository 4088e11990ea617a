/*
 * Immutable identity of the actor, world and request holding a resource. The world id here is a
 * string. The constructor rejects any null, empty or whitespace-only identity with a single
 * ArgumentException.
 */
using System;

namespace ZalraRia.Cyribex.Contracts;

/// <summary>Identifies the exact actor, world and player request controlling a resource hold.</summary>
public sealed class ResourceContext
{
    public ResourceContext(string actorId, string worldId, string requestId)
    {
        if (string.IsNullOrWhiteSpace(actorId) || string.IsNullOrWhiteSpace(worldId) || string.IsNullOrWhiteSpace(requestId))
            throw new ArgumentException("Resource context requires actor, world and request identity");
        ActorId = actorId;
        WorldId = worldId;
        RequestId = requestId;
    }

    public string ActorId { get; }
    public string WorldId { get; }
    public string RequestId { get; }
}
