/*
 * Synchronous provider contract that reports an item's available amount and tries to reserve a
 * cost list, handing back the reservation through an out parameter.
 */
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Contracts
{
    public interface IResourceProvider
    {
        int GetAvailable(ResourceContext context, string itemId);

        bool TryReserve(
            ResourceContext context,
            IReadOnlyList<ResourceCost> costs,
            out IResourceReservation reservation);
    }
}
