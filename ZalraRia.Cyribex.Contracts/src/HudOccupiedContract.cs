namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.hud.occupied` mirrors the local screen area a server plugin's visible HUD
/// presentation currently covers.
///
/// The tuple crosses an unsigned runtime-loaded plugin boundary. Field order is Shown, Left, Top,
/// Width and Height. This capability grants no authority over either plugin or over server-owned data.
/// </summary>
public static class HudOccupiedContract
{
    public const string Id = "cyribex.hud.occupied";

    public const float MaximumExtent = 100000f;

    public static Type DelegateType => typeof(Func<Tuple<bool, float, float, float, float>>);

    /// <summary>
    /// Bounds each value to ±100000 so later arithmetic on a rectangle stays finite.
    /// </summary>
    private static bool FiniteWithinExtent(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= -MaximumExtent &&
        v <= MaximumExtent;

    public static bool TryRead(Func<Tuple<bool, float, float, float, float>>? provider, out bool shown,
        out float left, out float top, out float width, out float height)
    {
        shown = false;
        left = top = width = height = 0f;
        if (provider is null)
            return false;

        Tuple<bool, float, float, float, float>? raw;
        try { raw = provider(); }
        catch { return false; }
        if (raw is null)
            return false;
        // A hidden HUD is a valid read that reports nothing; its coordinates are ignored even when
        // they are garbage.
        if (!raw.Item1)
            return true;

        // A shown rectangle needs finite values and strictly positive width and height; negative
        // left or top are allowed.
        if (!FiniteWithinExtent(raw.Item2) || !FiniteWithinExtent(raw.Item3) || !FiniteWithinExtent(raw.Item4) || !FiniteWithinExtent(raw.Item5) ||
            raw.Item4 <= 0f || raw.Item5 <= 0f)
            return false;
        shown = true;
        left = raw.Item2;
        top = raw.Item3;
        width = raw.Item4;
        height = raw.Item5;
        return true;
    }

    public static readonly Version ContractVersion = new(1, 0);
}
