using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Tracks whether each connected peer answered the Crucible greeting, is still pending, or
    /// timed out and counts as vanilla.
    /// </summary>
    public sealed class PeerPresenceTracker
    {
        public const double DefaultCeilingSeconds = 300d;
        public const int SendBacklogBytes = 65536;

        private readonly Dictionary<long, Entry> peers = new Dictionary<long, Entry>();

        public PeerPresenceTracker(double answerTimeoutSeconds, double ceilingSeconds = DefaultCeilingSeconds)
        {
            if (double.IsNaN(answerTimeoutSeconds) || double.IsInfinity(answerTimeoutSeconds) || answerTimeoutSeconds <= 0d)
                throw new ArgumentException("Expected a positive finite timeout.", nameof(answerTimeoutSeconds));
            if (double.IsNaN(ceilingSeconds) || double.IsInfinity(ceilingSeconds) || ceilingSeconds <= 0d)
                throw new ArgumentException("Expected a positive finite ceiling.", nameof(ceilingSeconds));
            AnswerTimeoutSeconds = answerTimeoutSeconds;
            CeilingSeconds = ceilingSeconds;
        }

        public double AnswerTimeoutSeconds { get; }
        public double CeilingSeconds { get; }

        public void Greeted(long peerId, double now)
        {
            // Greeting the same peer again keeps its original greeting time and deadline.
            if (!peers.ContainsKey(peerId))
                peers[peerId] = new Entry { Kind = PeerKind.Pending, Greeted = now, Due = now + AnswerTimeoutSeconds };
        }

        /// <summary>Pushes a pending peer's deadline out, never past the ceiling.</summary>
        public bool Extend(long peerId, double now)
        {
            if (!peers.TryGetValue(peerId, out Entry entry) || entry.Kind != PeerKind.Pending
                || now >= entry.Greeted + CeilingSeconds)
                return false;
            // The new deadline is the later of the current one and now plus the timeout, capped at
            // greeting time plus the ceiling. For example, greeted at 0 with timeout 30 and
            // ceiling 300: at now=290 the deadline becomes min(300, 320) = 300.
            double due = Math.Min(entry.Greeted + CeilingSeconds, Math.Max(entry.Due, now + AnswerTimeoutSeconds));
            if (due == entry.Due) return false;
            entry.Due = due;
            return true;
        }

        /// <summary>Extends a pending peer while a large send backlog to it is draining.</summary>
        public bool ObserveQueue(long peerId, double now, int queuedBytes)
        {
            // LastQueued is recorded even when no extension follows, so the next call compares
            // against this reading.
            if (queuedBytes < 0 || !peers.TryGetValue(peerId, out Entry entry) || entry.Kind != PeerKind.Pending)
                return false;
            int previous = entry.LastQueued;
            entry.LastQueued = queuedBytes;
            // An extension needs the previous backlog to have been above 64 KiB and to have shrunk
            // since. The first observation starts at -1 and never extends. A peer already past its
            // deadline is not revived.
            if (now >= entry.Due || now >= entry.Greeted + CeilingSeconds
                || previous <= SendBacklogBytes || queuedBytes >= previous)
                return false;
            return Extend(peerId, now);
        }

        /// <summary>True once for a pending peer that has waited longer than the former timeout.</summary>
        public bool NoteSlow(long peerId, double now, double formerTimeoutSeconds)
        {
            if (!peers.TryGetValue(peerId, out Entry entry) || entry.Kind != PeerKind.Pending || entry.SlowNoted
                || !(now - entry.Greeted > formerTimeoutSeconds))
                return false;
            entry.SlowNoted = true;
            return true;
        }

        public double Waited(long peerId, double now)
        {
            // For an unknown peer, this reports the full answer timeout rather than zero.
            if (!peers.TryGetValue(peerId, out Entry entry)) return AnswerTimeoutSeconds;
            return Math.Max(0d, now - entry.Greeted);
        }

        public bool Answered(long peerId)
        {
            if (!peers.TryGetValue(peerId, out Entry entry))
            {
                // An answer from a peer that was never greeted still counts as Crucible.
                peers[peerId] = new Entry { Kind = PeerKind.Crucible };
                return true;
            }
            // A peer already expired to vanilla, or already answered, stays as it is and returns
            // false.
            if (entry.Kind != PeerKind.Pending) return false;
            entry.Kind = PeerKind.Crucible;
            return true;
        }

        /// <summary>Marks pending peers past their deadline or the ceiling as vanilla and returns them.</summary>
        public IReadOnlyList<long> Expire(double now)
        {
            var expired = peers
                .Where(p => p.Value.Kind == PeerKind.Pending
                    && (now >= p.Value.Due || now >= p.Value.Greeted + CeilingSeconds))
                .Select(p => p.Key)
                .OrderBy(i => i)
                .ToList();
            foreach (long id in expired)
                peers[id].Kind = PeerKind.Vanilla;
            return expired.AsReadOnly();
        }

        public void Left(long peerId)
        {
            peers.Remove(peerId);
        }

        public void Retain(IEnumerable<long> connected)
        {
            var keep = new HashSet<long>(connected ?? throw new ArgumentNullException(nameof(connected)));
            foreach (long id in peers.Keys.Where(k => !keep.Contains(k)).ToList())
                peers.Remove(id);
        }

        public void Reset()
        {
            peers.Clear();
        }

        public PeerKind KindOf(long peerId)
        {
            if (!peers.TryGetValue(peerId, out Entry entry)) return PeerKind.Unknown;
            return entry.Kind;
        }

        public int VanillaCount => peers.Values.Count(e => e.Kind == PeerKind.Vanilla);

        public int PendingCount => peers.Values.Count(e => e.Kind == PeerKind.Pending);

        public bool AnyVanilla => VanillaCount > 0;

        public int NotCrucibleCount(IEnumerable<long> connected)
        {
            // Duplicate ids count once. Connected peers that are not tracked count as not
            // Crucible.
            return (connected ?? throw new ArgumentNullException(nameof(connected)))
                .Distinct()
                .Count(id => KindOf(id) != PeerKind.Crucible);
        }

        public string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} Crucible, {1} vanilla, {2} pending",
                peers.Values.Count(e => e.Kind == PeerKind.Crucible), VanillaCount, PendingCount);
        }

        private sealed class Entry
        {
            internal PeerKind Kind;
            internal double Due;
            internal double Greeted;
            internal bool SlowNoted;
            internal int LastQueued = -1;
        }
    }
}
