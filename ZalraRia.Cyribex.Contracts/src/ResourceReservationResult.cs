/*
 * Pairs a reservation state with its reservation. Undefined enum values are refused. Reserved,
 * CommitPending, Committed and RecoveryRequired require a reservation, while other defined states
 * may carry null.
 */
using System;

namespace ZalraRia.Cyribex.Contracts;

public sealed class ResourceReservationResult
{
    public ResourceReservationResult(AsyncReservationState state, IAsyncResourceReservation reservation)
    {
        if (!Enum.IsDefined(typeof(AsyncReservationState), state))
            throw new ArgumentException("Unknown resource state.");
        // The or patterns belong to the is test, so this reads as a null reservation together with
        // one of the four states.
        if (reservation is null && state is AsyncReservationState.Reserved
            or AsyncReservationState.CommitPending
            or AsyncReservationState.Committed
            or AsyncReservationState.RecoveryRequired)
            throw new ArgumentException("A hold or decision requires its reservation identity.");
        State = state;
        Reservation = reservation;
    }

    public AsyncReservationState State { get; }
    public IAsyncResourceReservation? Reservation { get; }
}
