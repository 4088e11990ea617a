namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.peers.vanillacount` publishes whether at least one peer client has completed
/// vanilla admission, so that a server can stop doing work no ordinary player will see.
///
/// A missing identity, missing delegate or negative integer presents as unknown.
/// </summary>
public static class VanillaPeersContract
{
    public const string Id = "cyribex.peers.vanillacount";

    /// <summary>No producer, or one that could not say.</summary>
    public const int Unknown = -1;

    public static Type DelegateType => typeof(Func<int>);

    public static bool TryRead(Func<int>? provider, out int count)
    {
        // On failure count is 0, not Unknown; only the return value tells unknown from zero.
        count = 0;
        if (provider is null)
            return false;
        int raw;
        try { raw = provider(); }
        catch { return false; }
        if (raw < 0)
            return false;
        count = raw;
        return true;
    }

    /// <summary>Returns whether the count could be read; any reports whether it was above zero.</summary>
    public static bool TryReadAny(Func<int>? provider, out bool any)
    {
        // TryRead leaves count at 0 on failure, so any is false whenever known is false.
        bool known = TryRead(provider, out int count);
        any = count > 0;
        return known;
    }

    public static readonly Version ContractVersion = new(1, 0);
}
