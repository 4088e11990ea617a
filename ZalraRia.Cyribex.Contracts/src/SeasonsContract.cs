/*
 * Moves Seasons's presentation view across a plugin boundary as a six-int tuple and back into a
 * checked SeasonState. Pack casts the season to int. The tuple TryRead checks the fields with
 * SeasonState.Valid before constructing. The delegate overload calls the provider, absorbs its
 * exceptions and defers to the tuple overload. ReadOrUnavailable returns the read state, or
 * Unavailable, the all-zero default.
 */
namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.seasons.view` publishes Seasons's presentation-only revisioned view. The
/// loose payload Tuple&lt;int,int,int,int,int,int&gt; is Season, DayInSeason, DaysInSeason, DayOfYear,
/// YearLength, Revision.
/// A peer that omits the capability or delegate locally records Unavailable, without a wire error.
/// </summary>
public static class SeasonsContract
{
    public const string Id = "cyribex.seasons.view";

    public static Type DelegateType => typeof(Func<Tuple<int, int, int, int, int, int>>);

    public static Tuple<int, int, int, int, int, int> Pack(SeasonState state) =>
        Tuple.Create((int)state.Season, state.DayInSeason, state.DaysInSeason,
            state.DayOfYear, state.YearLength, state.Revision);

    public static bool TryRead(Tuple<int, int, int, int, int, int>? raw, out SeasonState state)
    {
        state = SeasonState.Unavailable;
        // Revision is not checked, so any int passes through. The other five fields must satisfy
        // Valid, which keeps the new below from throwing.
        if (raw is null || !SeasonState.Valid(raw.Item1, raw.Item2, raw.Item3, raw.Item4, raw.Item5))
            return false;
        state = new((SeasonKind)raw.Item1, raw.Item2, raw.Item3, raw.Item4, raw.Item5, raw.Item6);
        return true;
    }

    public static bool TryRead(Func<Tuple<int, int, int, int, int, int>>? provider, out SeasonState state)
    {
        state = SeasonState.Unavailable;
        if (provider is null)
            return false;
        Tuple<int, int, int, int, int, int>? raw;
        try { raw = provider(); }
        catch { return false; }
        return TryRead(raw, out state);
    }

    /// <summary>
    /// TryRead already leaves Unavailable in state on failure, so the conditional only makes that
    /// fallback explicit.
    /// </summary>
    public static SeasonState ReadOrUnavailable(Func<Tuple<int, int, int, int, int, int>>? provider) =>
        TryRead(provider, out SeasonState state) ? state : SeasonState.Unavailable;

    public static readonly Version ContractVersion = new(1, 0);
}

/// <summary>
/// Unavailable is the default: season zero with all counts zero. That passes Valid, but Available
/// is false because DaysInSeason is zero.
/// </summary>
public readonly struct SeasonState : IEquatable<SeasonState>
{
    public static SeasonState Unavailable => default;

    public SeasonState(SeasonKind season, int dayInSeason, int daysInSeason, int dayOfYear,
        int yearLength, int revision)
    {
        if (!Valid((int)season, dayInSeason, daysInSeason, dayOfYear, yearLength))
            throw new ArgumentOutOfRangeException(nameof(season), "invalid season state");
        Season = season;
        DayInSeason = dayInSeason;
        DaysInSeason = daysInSeason;
        DayOfYear = dayOfYear;
        YearLength = yearLength;
        Revision = revision;
    }

    public SeasonKind Season { get; }
    public int DayInSeason { get; }
    public int DaysInSeason { get; }
    public int DayOfYear { get; }
    public int YearLength { get; }
    public int Revision { get; }
    public bool Available => DaysInSeason > 0;

    /// <summary>
    /// Accepts season 0 to 3 and requires the year to be at least as long as the season. Each day
    /// runs from 0 up to its length inclusive. For example, day 30 of 30 with year day 365 of 365
    /// passes, while day 31 of 30 fails.
    /// </summary>
    internal static bool Valid(int season, int dayInSeason, int daysInSeason, int dayOfYear, int yearLength) =>
        season is >= 0 and <= 3 &&
        daysInSeason >= 0 && yearLength >= daysInSeason &&
        dayInSeason >= 0 && dayInSeason <= daysInSeason &&
        dayOfYear >= 0 && dayOfYear <= yearLength;

    public bool Equals(SeasonState other) =>
        Season == other.Season && DayInSeason == other.DayInSeason && DaysInSeason == other.DaysInSeason &&
        DayOfYear == other.DayOfYear && YearLength == other.YearLength && Revision == other.Revision;

    public override bool Equals(object? obj) => obj is SeasonState other && Equals(other);

    /// <summary>
    /// Folds all six fields with multiplier 397 and XOR, covering exactly the fields Equals
    /// compares.
    /// </summary>
    public override int GetHashCode() => ((((((int)Season * 397) ^ DayInSeason) * 397 ^ DaysInSeason) * 397 ^
        DayOfYear) * 397 ^ YearLength) * 397 ^ Revision;

    /// <summary>
    /// Numbers use invariant culture, and Season prints through the enum's ToString. For example,
    /// day 5 of 30, year day 65 of 120, revision 7 gives the season name followed by " day 5/30,
    /// year day 65/120 r7". An unavailable view prints "seasons unavailable r" and its revision.
    /// </summary>
    public override string ToString() => Available
        ? Season + " day " + DayInSeason.ToString(System.Globalization.CultureInfo.InvariantCulture) + '/' +
          DaysInSeason.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", year day " +
          DayOfYear.ToString(System.Globalization.CultureInfo.InvariantCulture) + '/' +
          YearLength.ToString(System.Globalization.CultureInfo.InvariantCulture) + " r" +
          Revision.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : "seasons unavailable r" + Revision.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
