/*
 * Lays out registered entries as a vertical stack inside a room below the inventory, and tells
 * each entry where to draw or when to hide. Each entry has an order, a size callback, a place
 * callback and optional visible and hide callbacks, and Sort keeps the entries by order and then
 * id. Apply asks every entry whether it is visible and how large it is, stacks the visible ones
 * with Stack, places those that newly show or move, hides the rest, and raises Changed when the
 * set of shown entries changes. Frames that entries report while being placed feed into one more
 * layout pass.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible {
  public sealed class KitUnderInventoryRegistry {
    /// <summary>
    /// Spacing kept above the first item and after each item; see Stack.
    /// </summary>
    public const float Gap = 4f;

    private readonly object gate = new object();
    private readonly Dictionary<string, KitUnderInventoryEntry> entries =
      new Dictionary<string, KitUnderInventoryEntry>(StringComparer.Ordinal);
    private readonly List<KitUnderInventoryEntry> ordered = new List<KitUnderInventoryEntry>();
    private readonly List<KitDockItem> items = new List<KitDockItem>();
    private readonly List<KitUnderInventoryEntry> shownList = new List<KitUnderInventoryEntry>();
    /// <summary>
    /// Volatile because Register, MarkDirty and handle disposal set it outside the gate; Apply
    /// clears it without reading it, so it only signals that a new layout is wanted.
    /// </summary>
    private volatile bool dirty = true;
    /// <summary>
    /// Non-null only while Placing runs an entry's place callback; ReportFrame ignores any report
    /// made outside that window.
    /// </summary>
    private KitUnderInventoryEntry placing;
    private float reported;

    public event Action Changed;
    public int Failures { get; private set; }
    public string LastError { get; private set; } = "";
    public bool Dirty => dirty;

    public bool HasEntries {
      get { lock (gate) return entries.Count > 0; }
    }
    /// <summary>
    /// Room left below the last placed item as of the last Apply; HideAll resets it to zero.
    /// </summary>
    public float Room { get; private set; }
    public KitUnderInventoryRoom LastRoom { get; private set; }

    /// <summary>
    /// The 0.001 tolerance lets a height equal to the remaining room fit despite float rounding.
    /// </summary>
    public bool Fits(float height) {
      return KitMapRules.Finite(height) && height > 0f && height <= Room + 0.001f;
    }

    public IDisposable Register(string id, int order, Func<KitVector> size, Action<KitRect> place,
                                Func<bool> visible, Action hide) {
      if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("An entry needs an id.", "id");
      if (size == null) throw new ArgumentNullException("size");
      if (place == null) throw new ArgumentNullException("place");
      var entry = new KitUnderInventoryEntry(id, order, size, place, visible, hide);
      KitUnderInventoryEntry replaced;
      lock (gate) {
        entries.TryGetValue(id, out replaced);
        entries[id] = entry;
        Sort();
      }
      // The replaced entry is hidden after the lock is released, so its hide callback runs outside
      // the gate.
      if (replaced != null) Hidden(replaced);
      dirty = true;
      return new Handle(this, entry);
    }

    public void MarkDirty() { dirty = true; }

    // While an entry is being placed it reports its frame here; the largest value reported wins.
    public void ReportFrame(float frame) {
      // Only finite values above the best so far count, and reported restarts at zero for each
      // placement, so negative reports leave the frame at zero.
      if (placing != null && KitMapRules.Finite(frame) && frame > reported) reported = frame;
    }

    public bool Shown(string id) {
      lock (gate) {
        KitUnderInventoryEntry entry;
        // Reflects the last Apply or hide, not a fresh visibility check.
        return id != null && entries.TryGetValue(id, out entry) && entry.LastShown;
      }
    }

    // A snapshot of the registered entries, sorted by order and then by id.
    public IReadOnlyList<KitUnderInventoryEntry> Entries() {
      lock (gate) return ordered.ToArray();
    }

    // Items in list order, stacked downward from the top of the room. An item that does not fit
    // gets a hidden slot, and `remaining` is the room left below the last placed item.
    public static IReadOnlyList<KitDockSlot> Stack(KitUnderInventoryRoom room,
                                                   IReadOnlyList<KitDockItem> list,
                                                   float gap, out float remaining) {
      var slots = new List<KitDockSlot>(list.Count);
      // A non-finite or negative gap is treated as zero.
      float spacing = KitMapRules.Finite(gap) && gap > 0f ? gap : 0f;
      remaining = 0f;
      // An unusable room gives every item a hidden, empty slot and leaves remaining at zero.
      if (!room.Usable) {
        foreach (var item in list) slots.Add(new KitDockSlot(item.Id, new KitRect(0f, 0f, 0f, 0f), false));
        return slots;
      }
      // With Top 300, Floor 100 and gap 4, bottom starts at 296; a 50-high item with frame 2
      // passes the check (296-50-4=242 ≥ 100), gets a rect at y 244 reaching to 294, and bottom
      // drops by 50+4+4 to 238, leaving remaining 138 if it is the last item.
      float bottom = room.Top - spacing;
      foreach (var item in list) {
        float width = item.Size.X, height = item.Size.Y;
        float frame = KitMapRules.Finite(item.Frame) && item.Frame > 0f ? item.Frame : 0f;
        // A skipped item leaves bottom unchanged, so a later, smaller item can still fit below the
        // previous placed one.
        if (!KitMapRules.Finite(width) || !KitMapRules.Finite(height) || width <= 0f || height <= 0f
            || bottom - height - 2f * frame < room.Floor - 0.001f) {
          slots.Add(new KitDockSlot(item.Id, new KitRect(0f, 0f, 0f, 0f), false));
          continue;
        }
        // In a room from 0 to 100 with frame 2, a 120-wide item is cut to 96, and the clamp below
        // puts it at x 2.
        width = KitMath.Min(width, room.Right - room.Left - 2f * frame);
        if (width <= 0f) { // the frame leaves no width
          slots.Add(new KitDockSlot(item.Id, new KitRect(0f, 0f, 0f, 0f), false));
          continue;
        }
        // Centred, but clamped inside the room.
        float x = KitMath.Max(room.Left + frame,
                              KitMath.Min(room.CenterX - width / 2f, room.Right - frame - width));
        slots.Add(new KitDockSlot(item.Id, new KitRect(x, bottom - frame - height, width, height), true));
        bottom -= height + 2f * frame + spacing;
      }
      remaining = KitMath.Max(0f, bottom - room.Floor);
      return slots;
    }

    public IReadOnlyList<KitDockSlot> Apply(KitUnderInventoryRoom room) {
      return Apply(room, true);
    }

    // When placing changes an entry's frame, one more pass lays out again with the new frames.
    private IReadOnlyList<KitDockSlot> Apply(KitUnderInventoryRoom room, bool settle) {
      // Cleared first, so a MarkDirty made by a callback during this pass survives for the next
      // one.
      dirty = false;
      KitUnderInventoryEntry[] snapshot;
      lock (gate) snapshot = ordered.ToArray();
      items.Clear();
      shownList.Clear();
      bool changed = false, measured = false;
      for (int i = 0; i < snapshot.Length; i++) {
        var entry = snapshot[i];
        bool want;
        var size = KitVector.Zero;
        try {
          // A null visible callback means always visible; a throwing visible or size callback is
          // recorded by Fail, and the entry is treated as hidden.
          want = entry.Visible == null || entry.Visible();
          if (want) size = entry.Size();
        } catch (Exception error) { Fail(error); want = false; }
        if (!want) { changed |= Hidden(entry); continue; }
        // items, shownList and the slots from Stack share indexes, because Stack returns exactly
        // one slot per item.
        items.Add(new KitDockItem(entry.Id, size, entry.Frame));
        shownList.Add(entry);
      }
      float remaining;
      var slots = Stack(room, items, Gap, out remaining);
      Room = remaining;
      LastRoom = room;
      for (int i = 0; i < slots.Count; i++) {
        var entry = shownList[i];
        try {
          if (slots[i].Shown) {
            // An entry is placed again only when it newly shows or its rect moved; LastShown and
            // LastRect are set before Place runs, so they stay set even if Place throws.
            if (!entry.LastShown || entry.LastRect != slots[i].Rect) {
              // Only a newly shown entry counts toward Changed; a move alone does not raise it.
              changed |= !entry.LastShown;
              entry.LastRect = slots[i].Rect;
              entry.LastShown = true;
              measured |= Placing(entry, slots[i].Rect);
            }
          } else {
            changed |= Hidden(entry);
          }
        } catch (Exception error) { Fail(error); }
      }
      if (changed) Raise();
      // A changed frame triggers one more pass with settle false, so there are at most two passes
      // per call.
      if (measured && settle) return Apply(room, false);
      // Still not settled after the second pass: lay out again next time.
      if (measured) dirty = true;
      return slots;
    }

    public void HideAll() {
      KitUnderInventoryEntry[] snapshot;
      lock (gate) snapshot = ordered.ToArray();
      bool changed = false;
      for (int i = 0; i < snapshot.Length; i++) changed |= Hidden(snapshot[i]);
      Room = 0f;
      dirty = true;
      if (changed) Raise();
    }

    // Places an entry and keeps the largest frame it reported; true when that frame changed.
    private bool Placing(KitUnderInventoryEntry entry, KitRect rect) {
      placing = entry;
      // Reset for each placement: an entry that reports nothing during Place ends up with a frame
      // of zero.
      reported = 0f;
      try { entry.Place(rect); }
      finally { placing = null; }
      // Differences within 0.01 are ignored, so float noise alone does not force another pass.
      if (Math.Abs(reported - entry.Frame) <= 0.01f) return false;
      entry.Frame = reported;
      return true;
    }

    private bool Hidden(KitUnderInventoryEntry entry) {
      // Returns true only for an entry that was shown, so a hide callback runs once per change
      // from shown to hidden.
      if (!entry.LastShown) return false;
      entry.LastShown = false;
      try { if (entry.Hide != null) entry.Hide(); }
      catch (Exception error) { Fail(error); }
      return true;
    }

    private void Raise() {
      // A throwing handler is counted by Fail instead of escaping into Apply, HideAll or Dispose.
      try { if (Changed != null) Changed(); }
      catch (Exception error) { Fail(error); }
    }

    private void Sort() {
      ordered.Clear();
      ordered.AddRange(entries.Values);
      ordered.Sort((a, b) => {
        int c = a.Order.CompareTo(b.Order);
        // Equal orders fall back to the ordinal id, so the stack order does not depend on
        // registration order.
        return c != 0 ? c : StringComparer.Ordinal.Compare(a.Id, b.Id);
      });
    }

    private void Fail(Exception error) {
      Failures++;
      // Only the latest error is kept; Failures holds the running count.
      LastError = error.GetType().Name + ": " + error.Message;
    }

    private sealed class Handle : IDisposable {
      private readonly KitUnderInventoryRegistry owner;
      private readonly KitUnderInventoryEntry entry;
      public Handle(KitUnderInventoryRegistry owner, KitUnderInventoryEntry entry) {
        this.owner = owner;
        this.entry = entry;
      }
      public void Dispose() {
        bool removed = false;
        lock (owner.gate) {
          KitUnderInventoryEntry cur;
          // Only the entry this handle registered is removed, so disposing a handle whose id has
          // since been re-registered does nothing.
          if (owner.entries.TryGetValue(entry.Id, out cur) && ReferenceEquals(cur, entry)) {
            owner.entries.Remove(entry.Id);
            owner.Sort();
            removed = true;
          }
        }
        if (!removed) return;
        // A removed entry that was showing is hidden and Changed is raised; the layout is marked
        // dirty either way.
        if (owner.Hidden(entry)) owner.Raise();
        owner.dirty = true;
      }
    }
  }

  public static class KitUnderInventory {
    /// <summary>
    /// Lower orders stack nearer the top of the room, so the stow row (100) sits above the
    /// cooldowns (200).
    /// </summary>
    public const int StowRowOrder = 100;
    public const int CooldownsOrder = 200;

    /// <summary>
    /// One shared registry backs every static member, and Changed subscriptions are forwarded to
    /// its event.
    /// </summary>
    public static KitUnderInventoryRegistry Registry { get; } = new KitUnderInventoryRegistry();

    public static event Action Changed {
      add { Registry.Changed += value; }
      remove { Registry.Changed -= value; }
    }

    public static IDisposable Register(string id, int order, Func<KitVector> size,
                                       Action<KitRect> place,
                                       Func<bool> visible = null, Action hide = null) {
      return Registry.Register(id, order, size, place, visible, hide);
    }

    public static void MarkDirty() { Registry.MarkDirty(); }
    public static bool Shown(string id) { return Registry.Shown(id); }
    public static float Room { get { return Registry.Room; } }
    public static bool Fits(float height) { return Registry.Fits(height); }
  }
}
