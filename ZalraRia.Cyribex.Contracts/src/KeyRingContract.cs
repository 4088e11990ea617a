namespace ZalraRia.Cyribex.Contracts;

using System;
using System.Collections.Generic;

/// <summary>
/// Capability `cyribex.inventory.keyring` mirrors the Key Ring mod's local player-set presentation
/// state. This contract exposes no transfer operation.
/// </summary>
public static class KeyRingContract
{
    public const string Id = "cyribex.inventory.keyring";

    /// <summary>Common wire ceiling for a stack size.</summary>
    public const int MaximumStack = 100000;

    /// <summary>
    /// Item1 is the stack size and Item2 the item names.
    /// </summary>
    public static Type DelegateType => typeof(Func<Tuple<int, IReadOnlyCollection<string>>>);

    public static bool TryRead(Func<Tuple<int, IReadOnlyCollection<string>>>? provider, out int stack,
        out IReadOnlyCollection<string> items)
    {
        stack = 0;
        items = Array.Empty<string>();
        if (provider is null)
            return false;
        Tuple<int, IReadOnlyCollection<string>>? raw;
        try { raw = provider(); }
        catch { return false; }
        // A null list or a stack outside 0–100000 rejects the whole tuple rather than clamping the
        // count.
        if (raw is null || raw.Item2 is null || raw.Item1 < 0 || raw.Item1 > MaximumStack)
            return false;
        stack = raw.Item1;
        // The list is passed through without a copy or any check on its entries.
        items = raw.Item2;
        return true;
    }

    public static readonly Version ContractVersion = new(1, 0);
}
