using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// A bounded memo behind the <i>settings menu</i> - and <b>nothing else</b>. Each owner hits the
    /// seam this memoises from his own <c>UpdateInteractable</c>, every frame, against inputs that
    /// almost never change.
    ///
    /// <para>An entry is reused only while the caller passes the very same facts and policy
    /// objects and the same platform identity, and a status only while the decision object is the
    /// same, so a replaced input is always decided afresh. An instance rather than statics so the
    /// tests do not share state.</para>
    /// </summary>
    public sealed class MischiefMemo
    {
        /// <summary>Cleared at the cap rather than evicted one entry at a time: the working set is a
        /// handful of keys, so the cap only exists to bound a pathological id set.</summary>
        private const int MaxEntries = 512;

        /// <summary>Indexed by <see cref="MischiefCategory"/> directly - both are dense from zero.</summary>
        private const int CategoryCount = 6;

        /// <summary>
        /// One entry per category of a product, holding the inputs it was decided on and the
        /// decision.
        /// </summary>
        private sealed class Slot
        {
            public AuthorityFacts Facts;
            public MischiefPolicy Policy;
            public string PlatformId;
            public MischiefDecision Decision;
        }

        /// <summary>
        /// Keyed by the product that asks, one slot per category.
        /// </summary>
        private readonly Dictionary<string, Slot[]> decisions = new Dictionary<string, Slot[]>(StringComparer.Ordinal);

        /// <summary>Keyed by product and cheat; an entry holds only for the decision it was built from.</summary>
        private readonly Dictionary<(string Owner, string Key), (MischiefDecision Decision, BlockedOption Status)> statuses
            = new Dictionary<(string, string), (MischiefDecision Decision, BlockedOption Status)>();

        /// <summary>
        /// The decision for <paramref name="category"/> - byte-for-byte what <see cref="MischiefGate.Decide"/>
        /// returns on any miss, so a caller cannot tell a hit from a recomputation. A category the
        /// table does not hold, or a null input, goes straight to the gate rather than inventing a cache.
        /// </summary>
        public MischiefDecision Decide(string productId, MischiefCategory category, AuthorityFacts facts,
                                       MischiefPolicy policy, Func<string> platformId)
        {
            // The uint cast sends negative categories to the out-of-range branch too, and the gate
            // then rejects them.
            if ((uint)(int)category >= CategoryCount || productId == null || facts == null
                || policy == null || platformId == null)
                return MischiefGate.Decide(category, facts, policy, platformId?.Invoke());

            // The platform identity only matters for a remote client; it is not asked for otherwise.
            string platformIdentity = facts.Role == SessionRole.RemoteClient ? platformId() : null;
            // When the product table reaches 512 entries it is emptied whole before the new row is
            // added, so every cached decision is dropped at once.
            if (!decisions.TryGetValue(productId, out var row))
            {
                if (decisions.Count >= MaxEntries) decisions.Clear();
                decisions[productId] = row = new Slot[CategoryCount];
            }

            // Slots are created lazily per category; a slot with no Decision yet always misses.
            var slot = row[(int)category] ?? (row[(int)category] = new Slot());
            // Reference equality, not value equality: a caller that builds new facts or policy
            // objects every frame never hits the cache.
            if (slot.Decision != null && ReferenceEquals(slot.Facts, facts)
                && ReferenceEquals(slot.Policy, policy)
                && string.Equals(slot.PlatformId, platformIdentity, StringComparison.Ordinal))
                return slot.Decision;

            // Compute BEFORE storing: the gate may throw (a category validation), and a slot
            // stamped with the caller's inputs but holding no decision would hand the next
            // caller a null to dereference.
            var computed = MischiefGate.Decide(category, facts, policy, platformIdentity);
            // The slot is filled only after the gate returned, so a throw leaves the previous
            // contents intact.
            slot.Facts = facts;
            slot.Policy = policy;
            slot.PlatformId = platformIdentity;
            slot.Decision = computed;
            return computed;
        }

        /// <summary>
        /// The status for one carrier and decision, reused while the decision object is the same.
        /// A null input goes straight to <see cref="BlockedOption.From"/>.
        /// </summary>
        public BlockedOption Query(string productId, string cheat, MischiefDecision decision)
        {
            // Null inputs are never cached, so BlockedOption.From sees them each time.
            if (productId == null || cheat == null || decision == null)
                return BlockedOption.From(productId, cheat, decision);
            var key = (productId, cheat);
            // A stored status is reused only for the exact decision object it was built from; a
            // newly decided decision rebuilds it.
            if (statuses.TryGetValue(key, out var hit) && ReferenceEquals(hit.Decision, decision))
                return hit.Status;
            var status = BlockedOption.From(productId, cheat, decision);
            // Same whole-table clear as the decision table, capped at 512 keys.
            if (statuses.Count >= MaxEntries) statuses.Clear();
            statuses[key] = (decision, status);
            return status;
        }
    }
}
