using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    // What the caller does with a message's key this moment.
    public readonly struct RepeatVerdict
    {
        // True when the message is new and must be emitted.
        public bool Emit { get; }
        // Repeats of the key swallowed since it was last allowed through.
        public int SuppressedBefore { get; }

        internal RepeatVerdict(bool emit, int suppressed)
        {
            Emit = emit;
            SuppressedBefore = suppressed;
        }
    }

    // A finished window: the caller must say how many repeats it hid.
    public sealed class RepeatSummary
    {
        public string Key { get; }
        public int Count { get; }
        // the tag given when the swallowed window opened
        public object Tag { get; }

        internal RepeatSummary(string key, int count, object tag)
        {
            Key = key;
            Count = count;
            Tag = tag;
        }
    }

    // Time-windowed repeat suppression, so a warning during every tick of a
    // loop reaches the log once per window plus one count line, not every tick.
    public sealed class RepeatSuppressor
    {
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly int capacity;

        public double WindowSeconds { get; }
        public int Tracked => entries.Count;

        public RepeatSuppressor(double windowSeconds = 60, int capacity = 256)
        {
            // A window of 0 turns suppression off. Every Admit emits and nothing is tracked.
            if (double.IsNaN(windowSeconds) || windowSeconds < 0 || windowSeconds > 86400)
            {
                throw new ArgumentOutOfRangeException(nameof(windowSeconds));
            }
            if (capacity < 1 || capacity > 65536)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            WindowSeconds = windowSeconds;
            this.capacity = capacity;
        }

        public RepeatVerdict Admit(string key, double now, object tag = null)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (WindowSeconds == 0)
            {
                return new RepeatVerdict(true, 0);
            }
            if (entries.TryGetValue(key, out Entry e))
            {
                // Within the window the repeat is only counted. The first message of a window has
                // already been emitted.
                if (now - e.Start < WindowSeconds)
                {
                    e.Count++;
                    return new RepeatVerdict(false, 0);
                }
                int suppressed = e.Count;
                e.Start = now;
                e.Count = 0;
                // A null tag keeps the earlier tag, so a summary still has context.
                e.Tag = tag ?? e.Tag;
                return new RepeatVerdict(true, suppressed);
            }
            // When full, expired entries are evicted without summaries, so their counts are lost.
            // If nothing has expired the key goes untracked and is emitted every time.
            if (entries.Count >= capacity)
            {
                Expire(now, null);
            }
            if (entries.Count < capacity)
            {
                entries[key] = new Entry { Start = now, Tag = tag };
            }
            return new RepeatVerdict(true, 0);
        }

        public IReadOnlyList<RepeatSummary> Flush(double now)
        {
            List<RepeatSummary> summaries = new List<RepeatSummary>();
            Expire(now, summaries);
            return summaries;
        }

        private void Expire(double now, List<RepeatSummary> summaries)
        {
            // The matches are copied to an array first because removing entries while enumerating
            // the dictionary would throw.
            foreach (var kv in entries.Where(e => now - e.Value.Start >= WindowSeconds).ToArray())
            {
                // Windows that hid nothing are dropped silently.
                if (summaries != null && kv.Value.Count > 0)
                {
                    summaries.Add(new RepeatSummary(kv.Key, kv.Value.Count, kv.Value.Tag));
                }
                entries.Remove(kv.Key);
            }
        }

        // The line a host prints for a window that hid repeats.
        public static string Summary(int count, double windowSeconds)
        {
            // Invariant culture keeps the line the same in every locale. For example, Summary(1,
            // 60) gives "(previous message repeated 1 more time in 60 s)".
            return "(previous message repeated " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " more time" + (count == 1 ? "" : "s") +
                " in " + windowSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " s)";
        }

        private sealed class Entry
        {
            internal double Start;
            internal int Count;
            internal object Tag;
        }
    }
}
