/*
 * Asynchronous counterpart of the resource provider: it reads an item's available amount and tries
 * to reserve a list of costs, returning a result object instead of an out parameter.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Contracts
{
    public interface IAsyncResourceProvider
    {
        Task<int> GetAvailableAsync(AsyncResourceContext context, string itemId, CancellationToken cancellation);

        Task<ResourceReservationResult> TryReserveAsync(
            AsyncResourceContext context,
            IReadOnlyList<ResourceCost> costs,
            CancellationToken cancellation);
    }
}
