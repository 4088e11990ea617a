/*
 * Synchronous reservation handle that can be committed, rolled back or disposed.
 */
using System;

namespace ZalraRia.Cyribex.Contracts
{
    public interface IResourceReservation : IDisposable
    {
        ReservationState State { get; }

        void Commit();

        void Rollback();
    }
}
