/*
 * Keeps menu entries by id and lists the ones on offer now. Register stores an entry under the
 * gate, replacing any entry with the same id, and returns a handle whose disposal removes that
 * exact entry. Choices and Open copy what they need under the lock, then call the entries'
 * callbacks outside it; an exception from a callback counts as the entry not being offered.
 * Fingerprint turns the current listing into text, so two calls return equal strings when the
 * listed ids and captions match in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalraRia.Cyribex.Crucible {
  public readonly struct CyribexMenuChoice {
    public CyribexMenuChoice(string id, string caption) {
      Id = id;
      Caption = caption;
    }

    public string Id { get; }
    public string Caption { get; }
  }

  public sealed class CyribexMenuRegistry {
    private readonly object gate = new object();
    private readonly Dictionary<string, Entry> entries =
      new Dictionary<string, Entry>(StringComparer.Ordinal);

    /// <summary>
    /// Counts every registered entry, including ones whose availability check would keep them out
    /// of Choices.
    /// </summary>
    public int Count {
      get { lock (gate) return entries.Count; }
    }

    public IDisposable Register(string id, string caption, Action open,
                                Func<bool> available = null, int order = 100) {
      if (string.IsNullOrWhiteSpace(caption)) {
        throw new ArgumentException("A menu entry needs a caption.", "caption");
      }
      // The fixed caption is wrapped in a function so both overloads share one entry shape; since
      // it was checked above, this entry is never dropped from Choices for a blank caption.
      return Register(id, () => caption, open, available, order);
    }

    public IDisposable Register(string id, Func<string> caption, Action open,
                                Func<bool> available = null, int order = 100) {
      if (string.IsNullOrEmpty(id) || id.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) {
        throw new ArgumentException("A menu entry id is a short word without spaces.", "id");
      }
      if (caption == null) throw new ArgumentNullException("caption");
      if (open == null) throw new ArgumentNullException("open");
      var entry = new Entry { Id = id, Caption = caption, Open = open, Available = available, Order = order };
      // Registering an id again replaces the earlier entry, and the earlier handle then removes
      // nothing, because Remove compares identity.
      lock (gate) entries[id] = entry;
      return new Handle(this, entry);
    }

    private void Remove(Entry entry) {
      lock (gate) {
        Entry cur;
        // Only the entry this handle created is removed, so disposing a stale handle leaves a
        // newer registration under the same id in place.
        if (entries.TryGetValue(entry.Id, out cur) && ReferenceEquals(cur, entry)) {
          entries.Remove(entry.Id);
        }
      }
    }

    // The entries on offer now, by order, then caption, then id. An entry that is unavailable,
    // has no caption or throws is left out.
    public IReadOnlyList<CyribexMenuChoice> Choices() {
      Entry[] snapshot;
      // The lock is held only for the copy, not while entry callbacks run.
      lock (gate) snapshot = entries.Values.ToArray();
      var listed = new List<(Entry Entry, string Caption)>();
      foreach (var entry in snapshot) {
        try {
          if (entry.Available != null && !entry.Available()) continue;
          string caption = entry.Caption();
          if (string.IsNullOrWhiteSpace(caption)) continue;
          listed.Add((entry, caption));
        } catch (Exception) {
        }
      }
      // Order decides first: an entry with order 50 lists before every default-order (100) entry
      // whatever its caption; ties go to the caption ignoring case, then to the id.
      return listed
        .OrderBy(item => item.Entry.Order)
        .ThenBy(item => item.Caption, StringComparer.OrdinalIgnoreCase)
        .ThenBy(item => item.Entry.Id, StringComparer.Ordinal)
        .Select(item => new CyribexMenuChoice(item.Entry.Id, item.Caption))
        .ToList();
    }

    public bool Open(string id) {
      if (string.IsNullOrEmpty(id)) return false;
      Entry entry;
      // Availability is checked again when opening, so a missing id, an entry that is unavailable
      // now, or a throwing callback all return false.
      lock (gate) entries.TryGetValue(id, out entry);
      if (entry == null) return false;
      try {
        if (entry.Available != null && !entry.Available()) return false;
        entry.Open();
        return true;
      } catch (Exception) {
        return false;
      }
    }

    public string Fingerprint() {
      var text = new StringBuilder();
      // Each listed choice becomes one line, such as "stow=Stow row", in the same order as
      // Choices.
      foreach (var choice in Choices()) {
        text.Append(choice.Id).Append('=').Append(choice.Caption).Append('\n');
      }
      return text.ToString();
    }

    private sealed class Entry {
      public Func<bool> Available;
      public int Order;
      public string Id = "";
      public Func<string> Caption = () => "";
      public Action Open = () => { };
    }

    private sealed class Handle : IDisposable {
      private readonly CyribexMenuRegistry owner;
      private readonly Entry entry;
      public Handle(CyribexMenuRegistry owner, Entry entry) {
        this.owner = owner;
        this.entry = entry;
      }
      public void Dispose() { owner.Remove(entry); }
    }
  }
}
