namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.hud.column_square` lets a Shoulders column renderer ask whether its mod can
/// draw that column's occupied square.
///
/// The argument is an opaque column object and the result a four-field tuple. A missing mod, null
/// argument, throwing provider or result with a missing field leaves Shoulders its unmodified path.
/// </summary>
public static class HudColumnSquareContract
{
    public const string Id = "cyribex.hud.column_square";

    public static Type DelegateType => typeof(Func<object, Tuple<object, object, object, object>>);

    public static bool TryMake(Func<object, Tuple<object, object, object, object>>? provider, object column,
        out Tuple<object, object, object, object>? square)
    {
        square = null;
        // The column is opaque and never inspected here; only a null column is refused before the
        // provider is called.
        if (provider is null || column is null)
            return false;
        try { square = provider(column); }
        catch { square = null; return false; }
        // All four items must be non-null, otherwise the square is discarded and the caller keeps
        // its own path.
        if (square is null || square.Item1 is null || square.Item2 is null || square.Item3 is null ||
            square.Item4 is null)
        {
            square = null;
            return false;
        }
        return true;
    }

    public static readonly Version ContractVersion = new(1, 0);
}
