/*
 * Enumerations shared across the contracts: two reservation lifecycles, one synchronous with three
 * states and one asynchronous that adds pending, commit-pending, failed and recovery-required
 * states, plus season, weather event kind and weather event phase values.
 */
#pragma warning disable 1591

namespace ZalraRia.Cyribex.Contracts
{
    public enum AsyncReservationState : int
    {
        Pending = 0,
        Reserved = 1,
        CommitPending = 2,
        Committed = 3,
        RolledBack = 4,
        Failed = 5,
        RecoveryRequired = 6,
    }
}

namespace ZalraRia.Cyribex.Contracts
{
    /// <summary>
    /// Only the synchronous reservation lifecycle uses these values, with Reserved as the default
    /// zero state.
    /// </summary>
    public enum ReservationState : int
    {
        Reserved = 0,
        Committed = 1,
        RolledBack = 2,
    }
}

namespace ZalraRia.Cyribex.Contracts
{
    public enum SeasonKind : int
    {
        Spring = 0,
        Summer = 1,
        Fall = 2,
        Winter = 3,
    }
}

namespace ZalraRia.Cyribex.Contracts
{
    public enum WeatherEventKind : int
    {
        None = 0,
        Blizzard = 1,
        Thunderstorm = 2,
    }
}

namespace ZalraRia.Cyribex.Contracts
{
    public enum WeatherEventPhase : int
    {
        Idle = 0,
        Warning = 1,
        Active = 2,
        Clearing = 3,
    }
}
