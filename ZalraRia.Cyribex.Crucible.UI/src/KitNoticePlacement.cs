/*
 * Pure layout math for notice cards. Place puts a panel in one screen corner. It starts from one
 * free vertical interval inside the margins, cuts out every obstacle that overlaps the panel's
 * columns, and picks a remaining gap. Y grows upward, since top corners take the high end of a
 * gap. The other helpers count how many equal cards, or how long a prefix of variable-height
 * cards, fits in a slot, and sum a stack's height.
 */
using System;
using System.Collections.Generic;
namespace ZalraRia.Cyribex.Crucible.UI {
    public static class KitNoticePlacement {
        public static KitRect Place(KitNoticeCorner corner, float screenW, float screenH, float panelW, float panelH, IList<KitRect> obstacles, float margin) {
            if (!Enum.IsDefined(typeof(KitNoticeCorner), corner)) throw new ArgumentOutOfRangeException(nameof(corner));
            // Negative margins become zero and every size is floored to 1, so later comparisons
            // never see an empty or inverted area.
            if (margin < 0f) margin = 0f;
            if (panelW < 1f) panelW = 1f;
            if (panelH < 1f) panelH = 1f;
            if (screenW < 1f) screenW = 1f;
            if (screenH < 1f) screenH = 1f;
            bool top = corner == KitNoticeCorner.TopLeft || corner == KitNoticeCorner.TopRight;
            bool left = corner == KitNoticeCorner.TopLeft || corner == KitNoticeCorner.BottomLeft;
            float inner = screenW - margin * 2f;
            // If the margins consume the whole width, they are ignored when clamping: screen 20
            // and margin 12 gives inner -4, so inner becomes 20.
            if (inner < 1f) inner = screenW;
            if (panelW > inner) panelW = inner;
            // x sits against the left or right margin and is then clamped into 0 through screenW
            // minus panelW.
            float x = left ? margin : screenW - margin - panelW;
            float xMost = screenW - panelW;
            if (xMost < 0f) xMost = 0f;
            if (x < 0f) x = 0f;
            if (x > xMost) x = xMost;
            float low = margin;
            float high = screenH - margin;
            // The fallback height is capped at the screen height and pinned to the top or bottom
            // edge.
            if (high - low < 1f) {                      // no room inside the margins: hold against the screen edge
                float h = panelH > screenH ? screenH : panelH;
                float fallback = top ? screenH - h : 0f;
                if (fallback < 0f) fallback = 0f;
                return new KitRect(x, fallback, panelW, h);
            }
            // Pairs of low/high bounds; the list starts as one interval from the margin to the
            // screen height minus the margin.
            List<float> free = new List<float>(8) { low, high };
            IList<KitRect> blockers = obstacles ?? Array.Empty<KitRect>();
            float right = x + panelW;
            for (int i = 0; i < blockers.Count; i++) {
                KitRect b = blockers[i];
                // Skips empty obstacles and those outside the panel's horizontal span; the cut is
                // widened by the margin so the panel keeps that distance from the obstacle.
                if (b.Width <= 0f || b.Height <= 0f || x >= b.XMax || right <= b.XMin) continue;
                Subtract(free, b.YMin - margin, b.YMax + margin);
            }
            float wanted = panelH;
            if (!PickGap(free, top, ref wanted, out float y))
                return new KitRect(x, KitMath.Clamp(top ? high - panelH : low, low, Math.Max(low, high - panelH)), panelW, panelH);
            // wanted may have been reduced by PickGap to the chosen gap's height.
            return new KitRect(x, y, panelW, wanted);
        }
        public static int CardsThatFit(float slotHeight, float cardHeight, float gap, int max) {
            if (max < 1) return 0;
            if (cardHeight < 1f) cardHeight = 1f;
            if (gap < 0f) gap = 0f;
            // The 0.01 tolerance lets a card fit a slot that is a hair shorter.
            if (slotHeight + 0.01f < cardHeight) return 0;
            float step = cardHeight + gap;
            int n = 1;
            if (step > 0.01f) {
                // Example: slot 100, card 30 and gap 5 give step 35 and extra 2, so n is 3 (30 +
                // 35 + 35 = 100); the 0.001 absorbs float rounding.
                float extra = (slotHeight - cardHeight) / step;
                if (extra > 0f) n += (int)Math.Floor(extra + 0.001f);
            }
            return n > max ? max : n;
        }
        public static int PrefixThatFits(float slotHeight, IList<float> heights, float gap) {
            if (heights == null || heights.Count == 0) return 0;
            if (gap < 0f) gap = 0f;
            float total = 0f;
            int count = 0;
            for (int i = 0; i < heights.Count; i++) {
                float height = heights[i] < 1f ? 1f : heights[i];
                // A gap is counted only between cards, never before the first.
                float next = count == 0 ? height : total + gap + height;
                // Stops at the first card that overflows, even if later ones are smaller: slot 50,
                // heights 20, 20, 5 and gap 5 give 20, then 45, then 55, so the result is 2.
                if (next > slotHeight + 0.01f) break;
                total = next;
                count++;
            }
            return count;
        }
        public static float StackHeight(IList<float> heights, int count, float gap) {
            if (heights == null || count <= 0) return 0f;
            if (gap < 0f) gap = 0f;
            // A count beyond the list is clamped to the list length.
            int n = count < heights.Count ? count : heights.Count;
            float total = 0f;
            for (int i = 0; i < n; i++) {
                if (i > 0) total += gap;
                total += heights[i] < 1f ? 1f : heights[i];
            }
            return total;
        }
        public static bool Overlaps(KitRect a, KitRect b) {
            // Strict comparisons, so rectangles that only share an edge do not overlap.
            return a.XMin < b.XMax && a.XMax > b.XMin && a.YMin < b.YMax && a.YMax > b.YMin;
        }
        // Free lists hold sorted, disjoint low/high pairs; a cut trims, removes or splits them.
        static void Subtract(List<float> free, float cutA, float cutB) {
            // Empty or inverted cuts change nothing.
            if (cutB <= cutA) return;
            int i = 0;
            while (i + 1 < free.Count) {
                float a = free[i];
                float b = free[i + 1];
                if (cutB <= a || cutA >= b) { i += 2; continue; }
                // The index is not advanced because the next pair has shifted into place.
                if (cutA <= a && cutB >= b) { free.RemoveRange(i, 2); continue; }
                if (cutA <= a) { free[i] = cutB; i += 2; continue; }
                if (cutB >= b) { free[i + 1] = cutA; i += 2; continue; }
                // A cut strictly inside splits the interval in two: [10, 100] cut by [40, 60]
                // becomes [10, 40] and [60, 100].
                free[i + 1] = cutA;
                free.Insert(i + 2, cutB);
                free.Insert(i + 3, b);
                i += 4;
            }
        }
        // A gap that fits is taken nearest the corner's edge; otherwise the tallest gap, ties going to
        // the one nearer the edge, with the height clipped to it.
        static bool PickGap(List<float> free, bool top, ref float height, out float y) {
            y = 0f;
            int fit = -1;
            int fallback = -1;
            float bestOuter = 0f;
            float fallbackHeight = 0f;
            float fallbackOuter = 0f;
            for (int i = 0; i + 1 < free.Count; i += 2) {
                float low = free[i];
                float high = free[i + 1];
                float measured = high - low;
                if (measured < 1f) continue;
                // outer grows as a gap nears the corner's edge: its high bound for top corners,
                // its negated low bound for bottom ones.
                float outer = top ? high : -low;
                if (measured + 0.001f >= height && (fit < 0 || outer > bestOuter)) { fit = i; bestOuter = outer; }
                if (fallback < 0 || measured > fallbackHeight + 0.001f || (Math.Abs(measured - fallbackHeight) <= 0.001f && outer > fallbackOuter)) { fallback = i; fallbackHeight = measured; fallbackOuter = outer; }
            }
            int at = fit >= 0 ? fit : fallback;
            // False only when the list is empty or every interval is under 1 unit tall.
            if (at < 0) return false;
            float start = free[at];
            float end = free[at + 1];
            if (height > end - start) height = end - start;
            // A top-corner panel is aligned to the gap's upper end and a bottom-corner panel to
            // its lower end.
            y = top ? end - height : start;
            return true;
        }
    }
}
