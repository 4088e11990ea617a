namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.peers.kind` publishes whether a connected peer's client has Crucible in
/// it, for a plugin whose server half reaches everyone and whose client half is needed only by
/// those who have the game shaped to carry it.
///
/// A missing provider, a throwing one and an out-of-set result all present as Unknown: no claim,
/// never a false Crucible.
/// </summary>
public static class PeerKindContract
{
    public const string Id = "cyribex.peers.kind";

    /// <summary>No provider, an unknown id, or a result outside the set below.</summary>
    public const int Unknown = 0;

    /// <summary>Connected but not yet admitted.</summary>
    public const int Pending = 1;

    /// <summary>Advertised and admitted, so this client carries Crucible.</summary>
    public const int Crucible = 2;

    /// <summary>Connected and carrying no Crucible at all.</summary>
    public const int Vanilla = 3;

    public static Type DelegateType => typeof(Func<long, int>);

    /// <summary>
    /// Reads a peer's kind. Any result outside the known set reads as Unknown.
    /// </summary>
    public static int Read(Func<long, int>? provider, long peerId)
    {
        // Every failure path returns Unknown, never Crucible, so no peer is wrongly treated as
        // carrying it.
        if (provider is null)
            return Unknown;
        int raw;
        try { raw = provider(peerId); }
        catch { return Unknown; }
        // Keeps only values 0 through 3; anything else, such as 7 or -2, becomes Unknown.
        return raw is < Unknown or > Vanilla ? Unknown : raw;
    }

    public static readonly Version ContractVersion = new(1, 0);
}
