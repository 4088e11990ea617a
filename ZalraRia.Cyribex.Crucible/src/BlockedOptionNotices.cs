using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    // Once per option per server session: first discovery notifies, the same
    // block recurring says nothing, a changed reason is a new discovery, and
    // a new session generation starts over.
    public sealed class BlockedOptionNotices
    {
        readonly int capacity;
        readonly object gate = new object();
        readonly Dictionary<(string Product, string Option), ConfigBlockReason> shown = new Dictionary<(string Product, string Option), ConfigBlockReason>();
        long generation;
        bool started;

        // Line breaks and NUL: nothing a name may contain.
        static readonly char[] LineBreaks = { '\r', '\n', '\0' };
        static readonly int ReasonCount = Enum.GetValues(typeof(ConfigBlockReason)).Length;

        public BlockedOptionNotices(int capacity = 4096)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be positive.");
            this.capacity = capacity;
        }

        public int Count { get { lock (gate) return shown.Count; } }

        public void Reset()
        {
            lock (gate) { shown.Clear(); started = false; }
        }

        // Validates rather than clamps: a line break in a name would forge
        // message lines, and a name over 128 characters is a bug worth a
        // thrown argument rather than a silent truncation.
        public static bool IsValidName(string value)
            => !string.IsNullOrWhiteSpace(value) && value.Length <= 128 && value.IndexOfAny(LineBreaks) < 0;

        internal static void ValidateName(string value, string name)
        {
            if (!IsValidName(value)) throw new ArgumentException("Expected a single-line name of at most 128 characters.", name);
        }

        public NoticeOutcome Observe(long sessionGeneration, string product, string option, ConfigBlockReason reason)
        {
            ValidateName(product, nameof(product));
            ValidateName(option, nameof(option));
            // A reason outside the enum is refused rather than recorded.
            if ((uint)reason >= (uint)ReasonCount) throw new ArgumentException("Unknown block reason.", nameof(reason));
            lock (gate)
            {
                // The first call, a call after Reset, or a new generation wipes every remembered
                // block before this observation counts.
                if (!started || generation != sessionGeneration) { shown.Clear(); generation = sessionGeneration; started = true; }
                var key = (product, option);
                // None clears an option's record. It reports Cleared only when a block was
                // remembered, so a clearance is announced once.
                if (reason == ConfigBlockReason.None) return shown.Remove(key) ? NoticeOutcome.Cleared : NoticeOutcome.Idle;
                if (shown.TryGetValue(key, out var previous))
                {
                    if (previous == reason) return NoticeOutcome.Suppressed;
                    // A changed reason overwrites the old one and is shown even when the table is
                    // full, since it adds no entry.
                    shown[key] = reason;
                    return NoticeOutcome.Show;
                }
                // At capacity, new options are suppressed rather than evicting old ones, which
                // caps memory at capacity entries per session.
                if (shown.Count >= capacity) return NoticeOutcome.Suppressed;
                shown.Add(key, reason);
                return NoticeOutcome.Show;
            }
        }
    }
}
