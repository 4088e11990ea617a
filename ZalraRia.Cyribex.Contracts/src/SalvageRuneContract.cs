namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.crafting.salvage_rune` publishes the Salvage-Rune Fabricator's pair of
/// lookups: one maps an object to a name, the other to a value.
/// </summary>
public static class SalvageRuneContract
{
    public const string Id = "cyribex.crafting.salvage_rune";

    /// <summary>
    /// Item1 maps an object to a name and Item2 maps it to a value; this contract has no reader, so
    /// callers must handle null items and throwing calls themselves.
    /// </summary>
    public static Type DelegateType => typeof(Tuple<Func<object, string>, Func<object, float>>);

    public static readonly Version ContractVersion = new(1, 0);
}
