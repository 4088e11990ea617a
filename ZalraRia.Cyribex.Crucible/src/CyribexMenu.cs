using System;

namespace ZalraRia.Cyribex.Crucible {
  // The shared menu: products register their entries here, and the menu lists them.
  public static class CyribexMenu {
    // Caption of the shared menu.
    public const string Caption = "Cyribex";

    /// <summary>
    /// Captions are checked for being blank when registered. A dynamic caption that returns blank
    /// later is simply left out of the list.
    /// </summary>
    public static IDisposable Register(string id, string caption, Action open,
                                       Func<bool> available = null, int order = 100) {
      return Registry.Register(id, caption, open, available, order);
    }

    public static IDisposable Register(string id, Func<string> caption, Action open,
                                       Func<bool> available = null, int order = 100) {
      return Registry.Register(id, caption, open, available, order);
    }

    /// <summary>
    /// A single registry shared by every product that registers through this menu.
    /// </summary>
    public static CyribexMenuRegistry Registry { get; } = new CyribexMenuRegistry();
  }
}
