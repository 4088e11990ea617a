/*
 * Handle for an asynchronous reservation that exposes its context and lifecycle state. Commit,
 * rollback and status calls each return the resulting AsyncReservationState, and the handle is
 * disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Contracts
{
    public interface IAsyncResourceReservation : IDisposable
    {
        AsyncResourceContext Identity { get; }

        AsyncReservationState State { get; }

        Task<AsyncReservationState> CommitAsync(CancellationToken cancellation);

        Task<AsyncReservationState> RollbackAsync(CancellationToken cancellation);

        Task<AsyncReservationState> GetStatusAsync(CancellationToken cancellation);
    }
}
