namespace ZalraRia.Cyribex.Contracts;

using System;
using System.Collections.Generic;

/// <summary>
/// Capability `cyribex.crafting.api` mirrors Ultimate Crafting's loosely typed exported delegate
/// dictionary. Crucible only detects the dictionary and valid positive version; a consumer still uses
/// Ultimate Crafting's documented lookup keys and null checks.
/// </summary>
public static partial class CraftingApiContract
{
    public const string Id = "cyribex.crafting.api";
    public const string ApiVersionKey = "GetApiVersion";

    public static Type DelegateType =>
        typeof(IReadOnlyDictionary<string, Delegate>);

    /// <summary>
    /// Returns 0 when the key is absent, of the wrong delegate type, or throws; negative versions
    /// are clamped to 0.
    /// </summary>
    public static int ApiVersion(IReadOnlyDictionary<string, Delegate>? api)
    {
        if (!TryGet<Func<int>>(api, ApiVersionKey, out Func<int>? version))
            return 0;
        try
        {
            // TryGet returning true is taken to mean version is set, hence the null-forgiving
            // operator.
            return Math.Max(0, version!());
        }
        catch
        {
            return 0;
        }
    }

    public static readonly Version ContractVersion = new(1, 0);
}
