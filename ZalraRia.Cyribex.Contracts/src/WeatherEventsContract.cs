namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.weather.events` exposes the public Weather Events projection with a structural
/// tuple: Kind, Phase, SecondsLeft, Biomes, LocalAffected, Revision. The same-schema tuple, its exact
/// order and its invalid fallback are part of this contract.
/// </summary>
public static class WeatherEventsContract
{
    public const string Id = "cyribex.weather.events";

    /// <summary>One hour is a generous ceiling for the remaining time.</summary>
    public const float MaximumSecondsLeft = 3600f;

    public static Type DelegateType => typeof(Func<Tuple<int, int, float, int, bool, int>>);

    /// <summary>
    /// Tuple order is Kind, Phase, SecondsLeft, Biomes, LocalAffected, Revision and must match the
    /// Item numbers TryRead uses.
    /// </summary>
    public static Tuple<int, int, float, int, bool, int> Pack(WeatherEventState state) =>
        Tuple.Create((int)state.Kind, (int)state.Phase, state.SecondsLeft, state.Biomes,
            state.LocalAffected, state.Revision);

    public static bool TryRead(Tuple<int, int, float, int, bool, int>? raw, out WeatherEventState state)
    {
        state = WeatherEventState.Idle;
        // Revision (Item6) is not validated; the rest must pass WeatherEventState.Valid, which is
        // defined elsewhere.
        if (raw is null || !WeatherEventState.Valid(raw.Item1, raw.Item2, raw.Item3, raw.Item4, raw.Item5))
            return false;
        state = new((WeatherEventKind)raw.Item1, (WeatherEventPhase)raw.Item2,
            raw.Item3, raw.Item4, raw.Item5, raw.Item6);
        return true;
    }

    public static bool TryRead(Func<Tuple<int, int, float, int, bool, int>>? provider,
        out WeatherEventState state)
    {
        state = WeatherEventState.Idle;
        if (provider is null)
            return false;
        Tuple<int, int, float, int, bool, int>? raw;
        try { raw = provider(); }
        catch { return false; }
        return TryRead(raw, out state);
    }

    public static readonly Version ContractVersion = new(1, 0);
}

/// <summary>
/// Capability `cyribex.weather.events.detail` is the wider independently evolving companion tuple.
/// Its order is Kind, Phase, SecondsLeft, Biomes, LocalAffected, Revision, Token. Token is the neutral
/// display identifier defined by Weather Events and must remain lowercase ASCII letters, digits and
/// underscore, with a maximum length of 32.
/// </summary>
public static class WeatherEventsDetailContract
{
    public const string Id = "cyribex.weather.events.detail";
    public const int MaximumTokenLength = 32;

    public static Type DelegateType => typeof(Func<Tuple<int, int, float, int, bool, int, string>>);

    public static bool TryRead(Tuple<int, int, float, int, bool, int, string>? raw,
        out WeatherEventDetail detail)
    {
        detail = WeatherEventDetail.Idle;
        if (raw is null || !Valid(raw.Item1, raw.Item2, raw.Item3, raw.Item4, raw.Item5, raw.Item7))
            return false;
        // Kind stays an int here, while Phase is cast only after Valid has limited it to 0 through
        // 3.
        detail = new(raw.Item1, (WeatherEventPhase)raw.Item2, raw.Item3, raw.Item4, raw.Item5,
            raw.Item6, raw.Item7!);
        return true;
    }

    public static bool TryRead(
        Func<Tuple<int, int, float, int, bool, int, string>>? provider,
        out WeatherEventDetail detail)
    {
        detail = WeatherEventDetail.Idle;
        if (provider is null)
            return false;
        Tuple<int, int, float, int, bool, int, string>? raw;
        try { raw = provider(); }
        catch { return false; }
        return TryRead(raw, out detail);
    }

    public static bool ValidToken(string? token)
    {
        // Unlike feature names, a token may begin with a digit or an underscore.
        if (string.IsNullOrEmpty(token) || token!.Length > MaximumTokenLength)
            return false;
        foreach (char ch in token)
        {
            if (ch is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '_'))
                return false;
        }
        return true;
    }

    internal static bool Valid(int kind, int phase, float secondsLeft, int biomes,
        bool localAffected, string? token)
    {
        if (kind < 0 || phase is < 0 or > 3)
            return false;
        if (float.IsNaN(secondsLeft) || float.IsInfinity(secondsLeft) ||
            secondsLeft < 0f || secondsLeft > WeatherEventsContract.MaximumSecondsLeft)
            return false;
        if (biomes < 0)
            return false;
        // Phase 0 must be fully idle: kind 0, no time left, no biomes, not local, no token.
        if (phase == 0)
            return kind == 0 && secondsLeft == 0f && biomes == 0 && !localAffected &&
                string.IsNullOrEmpty(token);
        // Any non-idle phase needs a positive kind and a valid token; e.g. phase 2, kind 3 with
        // token "ash_fall" passes, while kind 0 fails.
        return kind > 0 && ValidToken(token);
    }

    public static readonly Version ContractVersion = new(1, 0);
}
