using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible {
    // Rows with DIFFERENT heights, windowed the same way KitVirtual windows equal tiles.
    //
    // The heights are measured by the component layout, which is the only place that can
    // measure prose, and handed in.
    public sealed class KitVirtualRows {
        public KitVirtualRows(IEnumerable<float> heights) {
            if (heights == null) { throw new ArgumentNullException(nameof(heights)); }
            // offsets[i] is the top of row i and the last entry is the total. For example, heights
            // 10, 20, 30 give 0, 10, 30, 60.
            List<float> acc = new List<float> { 0 };
            float sum = 0;
            foreach (float height in heights) {
                // Negative or NaN heights are rejected, which keeps the offsets non-decreasing for
                // the binary search in IndexAt.
                if (height < 0 || float.IsNaN(height)) {
                    throw new ArgumentOutOfRangeException(nameof(heights));
                }
                sum += height;
                acc.Add(sum);
            }
            offsets = acc.ToArray();
        }

        private readonly float[] offsets;
        public int Count => offsets.Length - 1;
        public float Total => offsets[offsets.Length - 1];
        /// <summary>
        /// The index is clamped: Offset(-1) is 0, anything past Count gives Total, and Height
        /// outside the rows is 0.
        /// </summary>
        public float Offset(int index) => offsets[Math.Min(Math.Max(index, 0), Count)];
        public float Height(int index) => Offset(index + 1) - Offset(index);

        // The index of the row containing a y, clamped into the rows.
        public int IndexAt(float y) {
            // There is no row to return, so -1.
            if (Count == 0) { return -1; }
            if (y <= 0) { return 0; }
            int low = 0, high = Count - 1;
            while (low < high) {
                // Rounding mid up lets low = mid always make progress. The result is the last row
                // whose top is at or above y, and a y past Total gives the last row.
                int mid = (low + high + 1) / 2;
                if (offsets[mid] <= y) { low = mid; } else { high = mid - 1; }
            }
            return low;
        }

        public KitVirtualRange Range(float scrollTop, float viewport, int overscan) {
            if (Count == 0) { return new KitVirtualRange(0, 0); }
            float top = Math.Max(0, scrollTop);
            float bottom = top + Math.Max(0, viewport);
            int first = IndexAt(top);
            int end = IndexAt(bottom);
            // A row starting exactly at the bottom edge is out of view.
            if (end > first && offsets[end] >= bottom) { end--; }
            first = Math.Max(0, first - Math.Max(0, overscan));
            end = Math.Min(Count, end + 1 + Math.Max(0, overscan));
            return new KitVirtualRange(first, end);
        }

        // The scroll position that keeps a row inside a viewport, moving as little as may be.
        // A row already in view does not move - selecting the edge of the window must not
        // yank the list.
        public float Keep(int index, float scrollTop, float viewport) {
            if (Count == 0) { return 0; }
            float top = Offset(index);
            float bottom = Offset(index + 1);
            // A row above the view scrolls to its top. A row below aligns its bottom, but never
            // past its top, so a row taller than the viewport shows its top.
            if (top < scrollTop) { return top; }
            if (bottom > scrollTop + viewport) { return Math.Max(0, Math.Min(top, bottom - viewport)); }
            return scrollTop;
        }
    }
}
