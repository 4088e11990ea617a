/*
 * Holds notice cards newest first and merges any repeat with the same kind, raw text and title
 * into the existing card, found by key. Only the first ShownCount cards are visible and age.
 * ShownCount is the clamped configured maximum, further capped by the space limit passed to the
 * last Tick. Removed slots go to a pool and are reused by Push. Revision rises on each Push and
 * Clear, while Tick reports removals through its return value and Removed.
 */
using System;
using System.Collections.Generic;
namespace ZalraRia.Cyribex.Crucible.UI {
    public sealed class KitNoticeStack {
        public const int DefaultMaxVisible = 5;
        public const int MinVisible = 1;
        public const int MaxVisibleLimit = 8;
        public const float DefaultDuration = 4f;
        public const float MinDuration = 1f;
        public const float MaxDuration = 30f;
        public const float FadeSeconds = 0.4f;
        sealed class Slot { internal int Id; internal string Key = ""; internal string Raw = ""; internal string Title = ""; internal KitNoticeKind Kind; internal int Amount; internal int Count; internal bool HasIcon; internal bool ShowWhenHidden; internal float Remaining; internal float Duration; }
        readonly List<Slot> cards = new List<Slot>(32);
        readonly List<Slot> pool = new List<Slot>(32);
        readonly List<int> removed = new List<int>(8);
        readonly Dictionary<string, Slot> byKey = new Dictionary<string, Slot>(StringComparer.Ordinal);
        int nextId = 1;
        int limit = DefaultMaxVisible;
        /// <summary>
        /// Set on every Tick, so a Push between ticks uses the space cap from the last Tick.
        /// </summary>
        int spaceCap = -1;                                // -1 = no space cap
        int revision;
        public int Revision => revision;
        public bool Idle => cards.Count == 0;
        /// <summary>
        /// True while any visible card is within its last FadeSeconds.
        /// </summary>
        public bool Fading { get { for (int i = ShownCount; i-- > 0;) if (cards[i].Remaining < FadeSeconds) return true; return false; } }
        public bool ShownWhileHidden { get { for (int i = ShownCount; i-- > 0;) if (cards[i].ShowWhenHidden) return true; return false; } }
        public int ShownCount => cards.Count < limit ? cards.Count : limit;
        public int QueuedCount => cards.Count - ShownCount;
        /// <summary>Ids removed by the last Tick or Clear; valid until the next Tick.</summary>
        public IReadOnlyList<int> Removed => removed;
        public bool Tick(float delta, bool hold, int maxVisible, int spaceLimit = -1) {
            // The cap and limit are refreshed even when the stack is empty.
            spaceCap = spaceLimit;
            limit = VisibleLimit(maxVisible);
            if (cards.Count == 0) return false;
            removed.Clear();
            bool changed = false;
            if (!hold && delta > 0f) {
                // Only visible cards lose time; queued cards keep their full duration until they
                // move into view.
                for (int i = ShownCount; i-- > 0;) cards[i].Remaining -= delta;
                // Iterates backwards so RemoveAt does not shift cards not yet checked.
                for (int i = cards.Count; i-- > 0;)
                    if (cards[i].Remaining <= 0f) { RemoveAt(i); changed = true; }
            }
            return changed;
        }
        public int Push(KitNoticeKind kind, string rawText, string title, int amount, bool hasIcon, float duration, int maxVisible, bool showWhenHidden = false) {
            if (rawText == null) throw new ArgumentNullException(nameof(rawText));
            if (!Enum.IsDefined(typeof(KitNoticeKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
            title = title ?? "";
            duration = ClampDuration(duration);
            limit = VisibleLimit(maxVisible);
            string key = Key(kind, rawText, title);
            // A repeat adds a count, adds any positive amount, can only set the icon and hidden
            // flags, restarts the timer and moves the card to the front: "Wood" with amount 3 and
            // then 2 ends with Count 2 and Amount 5.
            if (byKey.TryGetValue(key, out Slot existing)) {
                existing.Count++;
                if (amount > 0) existing.Amount += amount;
                if (hasIcon) existing.HasIcon = true;
                if (showWhenHidden) existing.ShowWhenHidden = true;
                existing.Duration = duration;
                existing.Remaining = duration;
                int at = cards.IndexOf(existing);
                if (at > 0) { cards.RemoveAt(at); cards.Insert(0, existing); }
                revision++;
                return existing.Id;
            }
            // A pooled slot may be reused; every field is reassigned below, so no earlier state
            // survives.
            Slot slot = Rent();
            slot.Id = nextId++;
            slot.Key = key;
            slot.Kind = kind;
            slot.Raw = rawText;
            slot.Title = title;
            // Non-positive amounts are stored as 0.
            slot.Amount = amount > 0 ? amount : 0;
            slot.Count = 1;
            slot.HasIcon = hasIcon;
            slot.ShowWhenHidden = showWhenHidden;
            slot.Duration = duration;
            slot.Remaining = duration;
            byKey.Add(key, slot);
            cards.Insert(0, slot);
            revision++;
            return slot.Id;
        }
        public void Clear() {
            if (cards.Count == 0) return;
            removed.Clear();
            for (int i = cards.Count; i-- > 0;) RemoveAt(i);
            revision++;
        }
        public string TextAt(int index) { return SlotAt(index).Raw; }
        public string TitleAt(int index) { return SlotAt(index).Title; }
        public KitNoticeKind KindAt(int index) { return SlotAt(index).Kind; }
        public int IdAt(int index) { return SlotAt(index).Id; }
        public int RepeatAt(int index) { return SlotAt(index).Count; }
        public bool HasIconAt(int index) { return SlotAt(index).HasIcon; }
        public float RemainingAt(int index) { return SlotAt(index).Remaining; }
        /// <summary>
        /// Amount wins when above 1, else the repeat count when above 1, else 0: Amount 1 and Count
        /// 3 give a badge of 3.
        /// </summary>
        public int BadgeAt(int index) { Slot slot = SlotAt(index); return slot.Amount > 1 ? slot.Amount : (slot.Count > 1 ? slot.Count : 0); }
        /// <summary>
        /// Opacity falls linearly over the final FadeSeconds: 0.2 seconds left gives 0.5.
        /// </summary>
        public float OpacityAt(int index) { float r = SlotAt(index).Remaining; return r >= FadeSeconds ? 1f : (r <= 0f ? 0f : r / FadeSeconds); }
        Slot SlotAt(int index) {
            // These accessors reach only visible cards; Held below also reaches the queue.
            if (index < 0 || index >= ShownCount) throw new ArgumentOutOfRangeException(nameof(index));
            return cards[index];
        }
        void RemoveAt(int index) {
            Slot slot = cards[index];
            cards.RemoveAt(index);
            byKey.Remove(slot.Key);
            removed.Add(slot.Id);
            // Strings are cleared so pooled slots hold no old text.
            slot.Key = "";
            slot.Raw = "";
            slot.Title = "";
            pool.Add(slot);
        }
        Slot Rent() {
            int last = pool.Count - 1;
            if (last < 0) return new Slot();
            Slot slot = pool[last];
            pool.RemoveAt(last);
            return slot;
        }
        static string Key(KitNoticeKind kind, string raw, string title) {
            // Kind, raw text and title joined by newlines, so identical text under a different
            // kind or title stays a separate card.
            return ((int)kind) + "\n" + raw + "\n" + title;
        }
        public static int ClampVisible(int value) { return value < MinVisible ? MinVisible : (value > MaxVisibleLimit ? MaxVisibleLimit : value); }
        public static float ClampDuration(float value) { return value < MinDuration ? MinDuration : (value > MaxDuration ? MaxDuration : value); }
        // the held cards, newest first
        internal int HeldCount => cards.Count;
        internal string RawHeld(int index) { return Held(index).Raw; }
        internal string TitleHeld(int index) { return Held(index).Title; }
        internal bool IconHeld(int index) { return Held(index).HasIcon; }
        Slot Held(int index) {
            if (index < 0 || index >= cards.Count) throw new ArgumentOutOfRangeException(nameof(index));
            return cards[index];
        }
        int VisibleLimit(int maxVisible) {
            int configured = ClampVisible(maxVisible);
            // maxVisible 12 with space cap 3 clamps to 8 and then to 3; a space cap of 0 shows no
            // cards.
            return spaceCap >= 0 && spaceCap < configured ? spaceCap : configured;
        }
    }
}
