namespace ZalraRia.Cyribex.Contracts;

using System;
using System.Collections.Generic;

public static partial class CraftingApiContract
{
    /// <summary>
    /// True only when <paramref name="key"/> is present and its delegate is a <typeparamref name="T"/>.
    /// </summary>
    public static bool TryGet<T>(IReadOnlyDictionary<string, Delegate>? api, string key, out T? value) where T : Delegate
    {
        value = null;
        if (api == null || key == null || !api.TryGetValue(key, out Delegate? found) || found is not T typed)
            return false;
        value = typed;
        return true;
    }
}
