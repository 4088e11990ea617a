using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible {
  // How the page holds any number of products: two tiles per row, and more rows when more
  // products register. The cell arithmetic is `KitTileLayout`'s.
  public static class CyribexMenuProducts {
    const string Prefix = "com.cyribex.";

    /// <summary>
    /// Two columns: for example, index 3 falls in the second row, second column.
    /// </summary>
    public static GridCell Cell(int index) { return KitTileLayout.Cell(index, 2); }
    public static int Rows(int count) { return KitTileLayout.Rows(count, 2); }

    // One tile per product: the id right after the prefix names the product, while deeper
    // ids and the test bridge are left out. The caption is the entry's own, past the shared
    // title head, sorted by caption and then by id.
    public static System.Collections.Generic.IReadOnlyList<CyribexMenuChoice> Roster(
        IEnumerable<CyribexMenuChoice> plugins) {
      return plugins
        .Where(p => p.Id.StartsWith(Prefix, StringComparison.Ordinal)
          && p.Id.Length > Prefix.Length && p.Id.IndexOf('.', Prefix.Length) < 0
          && p.Id != "com.cyribex.testbridge")
        .GroupBy(p => p.Id, StringComparer.Ordinal)
        .Select(g => new CyribexMenuChoice(g.Key.Substring(Prefix.Length),
                                             Label(g.First().Caption)))
        .OrderBy(p => p.Caption, StringComparer.OrdinalIgnoreCase)
        .ThenBy(p => p.Id, StringComparer.Ordinal)
        .ToArray();
    }

    // Strips the shared title head; a caption without it stays as it is.
    static string Label(string caption) {
      const string Head = "ZalraRia Cyribex: ";
      if (!caption.StartsWith(Head, StringComparison.Ordinal)) return caption;
      return caption.Substring(Head.Length);
    }

    // Every action whose id is the product's, or starts with it followed by '.' or '-'.
    public static IReadOnlyList<CyribexMenuChoice> Actions(
        string product, IEnumerable<CyribexMenuChoice> choices) {
      return choices
        .Where(c => c.Id == product || c.Id.StartsWith(product + ".", StringComparison.Ordinal)
          || c.Id.StartsWith(product + "-", StringComparison.Ordinal))
        .ToArray();
    }

    // Settings first; otherwise a single action opens directly, and several need a choice.
    public static CyribexProductOpen Open(string product, CyribexMenuRegistry registry) {
      if (registry == null) throw new ArgumentNullException("registry");
      // Settings take precedence, so a product with settings never reaches its actions from here.
      if (CyribexMenuSettings.Open(product)) return CyribexProductOpen.Settings;
      var actions = Actions(product, registry.Choices());
      if (actions.Count > 1) return CyribexProductOpen.Choices;
      // Zero actions, or an action that refuses to open, both give Unavailable.
      if (actions.Count != 1 || !registry.Open(actions[0].Id)) {
        return CyribexProductOpen.Unavailable;
      }
      return CyribexProductOpen.Feature;
    }
  }
}
