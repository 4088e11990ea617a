/*
 * Immutable item requirement. Construction throws for a blank item id or an amount of zero or
 * less, so every instance has a positive amount.
 */
using System;

namespace ZalraRia.Cyribex.Contracts;

/// <summary>A positive item requirement.</summary>
public sealed class ResourceCost
{
    public ResourceCost(string itemId, int amount)
    {
        if (string.IsNullOrWhiteSpace(itemId) || amount <= 0)
            throw new ArgumentException("A resource cost requires an item and positive amount");
        ItemId = itemId;
        Amount = amount;
    }

    public string ItemId { get; }
    public int Amount { get; }
}
