/*
 * Reads the local player's favourite item names from an optional provider and tests items against
 * them. TryRead falls back to an empty array on a null provider, a null result or an exception.
 * Contains matches an entry against either the item's prefab name or its shared name.
 */
namespace ZalraRia.Cyribex.Contracts;

using System;
using System.Collections.Generic;

/// <summary>
/// Capability `cyribex.items.favorites` publishes the local player's favourite item names.
/// A peer without the capability presents the empty set.
/// </summary>
public static class FavouritesContract
{
    public const string Id = "cyribex.items.favorites";

    public static Type DelegateType => typeof(Func<IReadOnlyCollection<string>>);

    public static bool TryRead(Func<IReadOnlyCollection<string>>? provider, out IReadOnlyCollection<string> names)
    {
        names = Array.Empty<string>();
        if (provider is null)
            return false;
        try
        {
            IReadOnlyCollection<string>? raw = provider();
            if (raw is null)
                return false;
            names = raw;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool Contains(IReadOnlyCollection<string>? names, string? prefabName, string? sharedName)
    {
        if (names is null)
            return false;
        foreach (string? name in names)
        {
            // Null entries are skipped, so a null prefab or shared name never matches them.
            if (name is not null && (name == prefabName || name == sharedName))
                return true;
        }
        return false;
    }

    public static readonly Version ContractVersion = new(1, 0);
}
