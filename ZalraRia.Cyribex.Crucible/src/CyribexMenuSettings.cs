/*
 * Holds two global routes for opening a product's settings: a current one and a fallback. Each is
 * set by its own Register call, which replaces the route previously in that slot. Available and
 * Open first turn the product name into a full id, then ask the current route, and ask the
 * fallback only when the current route declines or throws.
 */
using System;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible {
  // Routes a product id to that product's own settings: the current route first, then the fallback.
  public static class CyribexMenuSettings {
    static Route current;
    static Route fallback;

    public static IDisposable Register(Func<string, bool> available, Action<string> open) {
      if (available == null) throw new ArgumentNullException("available");
      if (open == null) throw new ArgumentNullException("open");
      return current = new Route(available, open);
    }

    public static IDisposable RegisterFallback(Func<string, bool> available, Action<string> open) {
      if (available == null) throw new ArgumentNullException("available");
      if (open == null) throw new ArgumentNullException("open");
      return fallback = new Route(available, open);
    }

    public static bool Available(string product) {
      var id = Resolve(product);
      return id != null && (CanOpen(current, id) || CanOpen(fallback, id));
    }

    public static bool Open(string product) {
      var id = Resolve(product);
      // If the current route declines, or throws while opening, the fallback is tried next.
      return id != null && (TryOpen(current, id) || TryOpen(fallback, id));
    }

    static bool CanOpen(Route route, string id) {
      try { return route != null && route.Available(id); }
      catch { return false; }
    }

    static bool TryOpen(Route route, string id) {
      try {
        if (!CanOpen(route, id)) return false;
        route.Open(id);
        return true;
      } catch { return false; }
    }

    static string Resolve(string product) {
      if (string.IsNullOrWhiteSpace(product) || product.Any(char.IsWhiteSpace)) return null;
      // A bare name gets the prefix, so "stow" becomes "com.cyribex.stow"; a name containing a dot
      // is taken as a full id, and blank or spaced names resolve to null and open nothing.
      return product.IndexOf('.') < 0 ? "com.cyribex." + product : product;
    }

    sealed class Route : IDisposable {
      internal readonly Func<string, bool> Available;
      internal readonly Action<string> Open;

      internal Route(Func<string, bool> available, Action<string> open) {
        Available = available;
        Open = open;
      }

      /// <summary>
      /// A route is its own handle: disposing it empties a slot only while that slot still holds
      /// this route, so disposing a replaced route leaves its successor alone.
      /// </summary>
      public void Dispose() {
        if (ReferenceEquals(current, this)) current = null;
        if (ReferenceEquals(fallback, this)) fallback = null;
      }
    }
  }
}
