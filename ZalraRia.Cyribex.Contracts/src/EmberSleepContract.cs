/*
 * Carries Ember's sleep state across a plugin boundary as a seven-field tuple and turns it back
 * into a checked EmberSleepState. Pack flattens a state into the tuple. The delegate TryRead calls
 * the provider, absorbs any exception it throws and hands the tuple to the tuple overload. That
 * overload checks the fields with EmberSleepState.Valid before it builds the struct. Every failed
 * read leaves the caller with Closed, the all-default state.
 */
namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.ember.sleep` publishes Ember's sleep state.
/// </summary>
public static class EmberSleepContract
{
    public const string Id = "cyribex.ember.sleep";

    /// <summary>Largest player count a state may report.</summary>
    public const int MaximumPlayers = 1024;

    /// <summary>Largest extra rate a state may report.</summary>
    public const double MaximumExtraRate = 30d;

    /// <summary>
    /// Field order is WindowOpen, Players, Sleeping, Required, ExtraRate, SkipRunning and
    /// SkipProgress. This tuple crosses a runtime-loaded plugin boundary; never reorder it.
    /// </summary>
    public static Type DelegateType => typeof(Func<Tuple<bool, int, int, int, double, bool, float>>);

    public static Tuple<bool, int, int, int, double, bool, float> Pack(EmberSleepState state) =>
        Tuple.Create(state.WindowOpen, state.Players, state.Sleeping, state.Required,
            state.ExtraRate, state.SkipRunning, state.SkipProgress);

    public static bool TryRead(Tuple<bool, int, int, int, double, bool, float>? raw, out EmberSleepState state)
    {
        state = EmberSleepState.Closed;
        // Valid enforces the same ranges as the constructor, so the new below cannot throw.
        // WindowOpen and SkipRunning are booleans and need no check.
        if (raw is null || !EmberSleepState.Valid(raw.Item2, raw.Item3, raw.Item4, raw.Item5, raw.Item7))
            return false;
        state = new(raw.Item1, raw.Item2, raw.Item3, raw.Item4, raw.Item5, raw.Item6, raw.Item7);
        return true;
    }

    public static bool TryRead(Func<Tuple<bool, int, int, int, double, bool, float>>? provider, out EmberSleepState state)
    {
        state = EmberSleepState.Closed;
        if (provider is null)
            return false;
        Tuple<bool, int, int, int, double, bool, float>? raw;
        try { raw = provider(); }
        catch { return false; }
        return TryRead(raw, out state);
    }

    public static readonly Version ContractVersion = new(1, 0);
}

/// <summary>
/// A range-checked snapshot of Ember's sleep state. The default value, Closed, is all false and
/// zero, which meets every constructor rule.
/// </summary>
public readonly struct EmberSleepState : IEquatable<EmberSleepState>
{
    public static EmberSleepState Closed => default;

    /// <summary>
    /// Throws ArgumentOutOfRangeException naming the first field out of range. For example, 3
    /// players with 4 sleeping fails on sleeping, and an extra rate of NaN or 30.5 fails on
    /// extraRate.
    /// </summary>
    public EmberSleepState(bool windowOpen, int players, int sleeping, int required, double extraRate,
        bool skipRunning, float skipProgress)
    {
        if (players is < 0 or > EmberSleepContract.MaximumPlayers) throw new ArgumentOutOfRangeException(nameof(players));
        if (sleeping < 0 || sleeping > players) throw new ArgumentOutOfRangeException(nameof(sleeping));
        if (required < 0 || required > players) throw new ArgumentOutOfRangeException(nameof(required));
        if (double.IsNaN(extraRate) || double.IsInfinity(extraRate) || extraRate < 0d ||
            extraRate > EmberSleepContract.MaximumExtraRate) throw new ArgumentOutOfRangeException(nameof(extraRate));
        if (float.IsNaN(skipProgress) || float.IsInfinity(skipProgress) || skipProgress < 0f || skipProgress > 1f)
            throw new ArgumentOutOfRangeException(nameof(skipProgress));
        WindowOpen = windowOpen;
        Players = players;
        Sleeping = sleeping;
        Required = required;
        ExtraRate = extraRate;
        SkipRunning = skipRunning;
        SkipProgress = skipProgress;
    }

    // Positional record structs are not part of Crucible's stable language level.
    public bool WindowOpen { get; }
    public int Players { get; }
    public int Sleeping { get; }
    public int Required { get; }
    public double ExtraRate { get; }
    public bool SkipRunning { get; }
    public float SkipProgress { get; }
    /// <summary>
    /// True for any positive extra rate; a rate of exactly zero is not boosting.
    /// </summary>
    public bool Boosting => ExtraRate > 0d;

    /// <summary>
    /// Repeats the constructor's checks as a predicate that does not throw, so TryRead can reject a
    /// bad tuple without catching an exception.
    /// </summary>
    internal static bool Valid(int players, int sleeping, int required, double extraRate, float skipProgress) =>
        players is >= 0 and <= EmberSleepContract.MaximumPlayers &&
        sleeping is >= 0 && sleeping <= players &&
        required is >= 0 && required <= players &&
        !double.IsNaN(extraRate) && !double.IsInfinity(extraRate) &&
        extraRate is >= 0d and <= EmberSleepContract.MaximumExtraRate &&
        !float.IsNaN(skipProgress) && !float.IsInfinity(skipProgress) &&
        skipProgress is >= 0f and <= 1f;

    /// <summary>
    /// ExtraRate and SkipProgress are compared with Equals rather than ==, so two NaN values would
    /// count as equal. The constructor already keeps NaN out.
    /// </summary>
    public bool Equals(EmberSleepState other) => WindowOpen == other.WindowOpen && Players == other.Players &&
        Sleeping == other.Sleeping && Required == other.Required && ExtraRate.Equals(other.ExtraRate) &&
        SkipRunning == other.SkipRunning && SkipProgress.Equals(other.SkipProgress);

    public override bool Equals(object? obj) => obj is EmberSleepState other && Equals(other);

    /// <summary>
    /// Folds the integer fields together with the multiplier 397. It then XORs in the hashes of the
    /// two floating fields and 7919 for SkipRunning.
    /// </summary>
    public override int GetHashCode() => (((((WindowOpen ? 1 : 0) * 397) ^ Players) * 397 ^ Sleeping) * 397 ^ Required)
        * 397 ^ ExtraRate.GetHashCode() ^ (SkipRunning ? 7919 : 0) ^ SkipProgress.GetHashCode();

    /// <summary>
    /// Formats the rate and skip progress with invariant culture. For example, an open window with
    /// 2 of 4 asleep, need 3, rate 0.5 and a skip at 0.25 prints "open 2/4 (need 3) rate 0.5 skip
    /// 0.25".
    /// </summary>
    public override string ToString() =>
        (WindowOpen ? "open" : "closed") + ' ' + Sleeping + '/' + Players + " (need " + Required + ") rate " +
        ExtraRate.ToString(System.Globalization.CultureInfo.InvariantCulture) + (SkipRunning
            ? " skip " + SkipProgress.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : "");
}
