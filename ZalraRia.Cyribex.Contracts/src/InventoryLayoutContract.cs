namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.inventory.layout` publishes Shoulders's own geometry: whether its mod lays the
/// rows out at all, and if so their width, row count and the columns its square sits on.
///
/// The contract fixes only the field order and the caps. A consumer acts on the tuple.
///
/// Field order is Laid out, Width, Rows, Blocked. The tuple crosses a runtime-loaded plugin boundary.
/// </summary>
public static class InventoryLayoutContract
{
    public const string Id = "cyribex.inventory.layout";

    /// <summary>The widest layout a peer may publish.</summary>
    public const int MaximumWidth = 64;

    /// <summary>The cap is what a peer may assume when it sizes anything.</summary>
    public const int MaximumRows = 128;

    public static Type DelegateType => typeof(Func<Tuple<bool, int, int, int>>);

    /// <summary>
    /// Fields go out as LaysOut, Width, Rows, Blocked, the same order TryRead reads as Item1 to
    /// Item4.
    /// </summary>
    public static Tuple<bool, int, int, int> Pack(InventoryLayout layout) =>
        Tuple.Create(layout.LaysOut, layout.Width, layout.Rows, layout.Blocked);

    /// <summary>
    /// A layout that does not lay out reads as all zeroes. Blocked columns need at least one row.
    /// Anything else that is malformed is refused rather than guessed at.
    /// </summary>
    public static bool Valid(bool laysOut, int width, int rows, int blocked) =>
        !laysOut || (width is >= 1 and <= MaximumWidth && rows is >= 0 and <= MaximumRows && blocked is >= 0
            && blocked < width && (rows > 0 || blocked == 0));

    public static bool TryRead(Func<Tuple<bool, int, int, int>>? provider, out InventoryLayout layout)
    {
        layout = InventoryLayout.None;
        if (provider is null)
            return false;
        Tuple<bool, int, int, int>? raw;
        try { raw = provider(); }
        catch { return false; }
        if (raw is null || !Valid(raw.Item1, raw.Item2, raw.Item3, raw.Item4))
            return false;
        // A non-laying-out tuple becomes None even if it carried numbers, so equality never
        // depends on ignored fields.
        layout = raw.Item1 ? new(true, raw.Item2, raw.Item3, raw.Item4) : InventoryLayout.None;
        return true;
    }

    public static readonly Version ContractVersion = new(1, 0);
}

/// <summary>
/// One Shoulders layout at a moment in time: the grid's width and row count, and how many columns its
/// square sits on. Zero blocked columns is the common case and the default.
/// </summary>
public readonly struct InventoryLayout : IEquatable<InventoryLayout>
{
    /// <summary>
    /// default is not laid out, zero-sized, and InMain returns false for every slot.
    /// </summary>
    public static InventoryLayout None => default;

    public InventoryLayout(bool laysOut, int width, int rows, int blocked)
    {
        if (!InventoryLayoutContract.Valid(laysOut, width, rows, blocked))
            throw new ArgumentOutOfRangeException(nameof(width));
        LaysOut = laysOut;
        Width = laysOut ? width : 0;
        Rows = laysOut ? rows : 0;
        Blocked = laysOut ? blocked : 0;
    }

    // Positional record structs are not part of Crucible's stable language level, so these are explicit.
    public bool LaysOut { get; }
    public int Width { get; }
    public int Rows { get; }
    public int Blocked { get; }

    /// <summary>
    /// Whether a slot sits in the main grid: every column in a row that is not the last one, and in the
    /// last row the columns before the blocked boundary.
    /// </summary>
    public bool InMain(int x, int y) => LaysOut && x >= 0 && y >= 0 && x < Width && y < Rows
        && (y != Rows - 1 || x < Width - Blocked);

    public bool Equals(InventoryLayout other) => LaysOut == other.LaysOut && Width == other.Width
        && Rows == other.Rows && Blocked == other.Blocked;

    public override bool Equals(object? obj) => obj is InventoryLayout other && Equals(other);

    public override int GetHashCode() => (((LaysOut ? 1 : 0) * 397 ^ Width) * 397 ^ Rows) * 397 ^ Blocked;
}
