namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.items.wear_exempt` mirrors Chisel's local predicate that says whether a
/// character's item is exempt from wear.
/// </summary>
public static class WearExemptContract
{
    public const string Id = "cyribex.items.wear_exempt";

    public static Type DelegateType => typeof(Func<object, object, bool>);

    /// <summary>
    /// Any null input, missing provider or throw reads as "not exempt", so failure keeps normal
    /// wear.
    /// </summary>
    public static bool Exempt(Func<object, object, bool>? provider, object? character, object? item)
    {
        if (provider is null || character is null || item is null)
            return false;
        try { return provider(character, item); }
        catch { return false; }
    }

    public static readonly Version ContractVersion = new(1, 0);
}
