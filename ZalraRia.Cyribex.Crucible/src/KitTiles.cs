using System;

namespace ZalraRia.Cyribex.Crucible {
    // A window of tiles, [First, End) as tile numbers. Kept as plain ints so the Unity side
    // does no range arithmetic itself.
    public readonly struct KitVirtualRange {
        public KitVirtualRange(int first, int end) {
            First = first;
            // An end before first collapses to an empty range, so Count is never negative.
            End = end < first ? first : end;
        }
        public int First { get; }
        public int End { get; }
        public int Count => End - First;
        public bool Contains(int index) => index >= First && index < End;
    }

    // Draws only what a scroll view can show, so the number of tiles stops mattering to
    // the scrolling cost.
    public static class KitVirtual {
        // Which tiles to build for a scroll view.
        //
        // scrollTop       how far down the view is scrolled, in content pixels
        // viewport        the visible height, in content pixels
        // count           how many tiles there are altogether
        // columns         tiles per row
        // step            a row's height including the spacing between rows
        // overscan        rows to build beyond each edge
        public static KitVirtualRange Window(float scrollTop, float viewport, int count,
                                             int columns, float step, int overscan) {
            // No tiles, a non-positive step or no columns gives an empty window.
            if (count <= 0 || step <= 0 || columns < 1) {
                return new KitVirtualRange(0, 0);
            }
            int rows = KitTileLayout.Rows(count, columns);
            float top = Math.Max(0, scrollTop);
            // For example, scrollTop 250, viewport 300, step 100, overscan 1, 3 columns and 20
            // tiles give rows 1 to 7, which is tiles 3 to 20.
            int first = (int)Math.Floor(top / step) - Math.Max(0, overscan);
            int end = (int)Math.Ceiling((top + Math.Max(0, viewport)) / step) + Math.Max(0, overscan);
            // Rows are clamped into [0, rows], and end never falls below first.
            first = Math.Min(Math.Max(first, 0), rows);
            end = Math.Min(Math.Max(end, first), rows);
            // The last row may be partial, so both ends are capped at count.
            return new KitVirtualRange(Math.Min(first * columns, count), Math.Min(end * columns, count));
        }
    }
}
