namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.items.decoration` publishes a producer's overlay on item descriptions.
///
/// Closures take (item as object). The third returns an array of six-field line tuples.
/// </summary>
public static class ItemDecorationContract
{
    public const string Id = "cyribex.items.decoration";

    /// <summary>
    /// The third delegate returns line tuples of two strings, a float and three strings, in that
    /// fixed order.
    /// </summary>
    public static Type DelegateType =>
        typeof(Tuple<Func<object, string?>, Func<object, string?>,
            Func<object, Tuple<string?, string?, float, string?, string?, string?>[]>>);

    public static readonly Version ContractVersion = new(1, 0);
}
