using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Crucible's own tool symbols, drawn per pixel rather than carried as
    /// pictures. A bitmap glyph asks nothing of the platform, but it must be
    /// shipped, sized for every display, and recoloured wherever it appears; at
    /// a few pixels a coverage function does all three for free.
    /// </summary>
    public static class KitGlyphs
    {
        /// <summary>Working resolution, in pixels either side.</summary>
        public const int Size = 32;

        /// <summary>Space between stripes, in pixels at <see cref="Size"/>.</summary>
        public const int Gap = 4;

        // 4x4 samples per pixel: enough to round corners and carry strokes
        // between whole pixels.
        private const int Samples = 4;

        /// <summary>
        /// How covered the <c>px,py</c> square is, 0 to 1, estimated by
        /// sampling. Total beyond the working area: a glyph is whatever shows
        /// inside it and nothing off it.
        /// </summary>
        public static float Coverage(KitGlyph glyph, float px, float py)
        {
            // Outside the 32 by 32 square nothing is drawn, so callers may sample any point
            // without checking bounds first.
            if (px < 0f || py < 0f || px >= Size || py >= Size)
            {
                return 0f;
            }

            // Counts the 16 sample points that land inside the shape, for example 8 of 16 gives
            // 0.5.
            int inside = 0;
            for (int y = 0; y < Samples; y++)
            {
                for (int x = 0; x < Samples; x++)
                {
                    // Each sample sits at the middle of a quarter-pixel cell, at offsets 0.125,
                    // 0.375, 0.625 and 0.875. Samples never fall on the pixel's edge.
                    if (Inside(glyph, px + (x + 0.5f) / Samples, py + (y + 0.5f) / Samples))
                    {
                        inside++;
                    }
                }
            }
            // The result is in steps of 1/16. Shapes that are tested on whole pixels always give
            // exactly 0 or 1.
            return (float)inside / (Samples * Samples);
        }

        /// <summary>The glyph as an alpha plane, one byte per pixel.</summary>
        public static byte[] Alpha(KitGlyph glyph)
        {
            // The array is row major, so index py * Size + px. It holds 1024 bytes.
            var alpha = new Byte[Size * Size];
            for (int py = 0; py < Size; py++)
            {
                for (int px = 0; px < Size; px++)
                {
                    // The cast truncates: full coverage gives 255 and half coverage gives 127.
                    alpha[py * Size + px] = (Byte)(255f * Coverage(glyph, px, py));
                }
            }

            return alpha;
        }

        /// <summary>The image's name, stable and unique for the mod's life.</summary>
        public static string SpriteName(KitGlyph glyph)
        {
            // The prefix keeps these names apart from other sprites. The name is only stable while
            // Name returns the same text for the glyph.
            return "Crucible_glyph_" + Name(glyph);
        }

        /// <summary>Snake case for the switch's labels; every symbol that has one.</summary>
        public static string Name(KitGlyph glyph)
        {
            switch (glyph)
            {
                case KitGlyph.CompactBars: return "compact_bars";
                case KitGlyph.SmallGrid: return "small_grid";
                case KitGlyph.MediumGrid: return "medium_grid";
                case KitGlyph.LargeGrid: return "large_grid";
                case KitGlyph.SortAscending: return "sort_ascending";
                case KitGlyph.SortDescending: return "sort_descending";
                case KitGlyph.SortType: return "sort_type";
                case KitGlyph.SortWeight: return "sort_weight";
                case KitGlyph.SortDefault: return "sort_default";
            }

            // Any glyph without an explicit label falls back to its enum name in lower case, so
            // Star gives "star". Renaming an enum member changes its sprite name.
            return glyph.ToString().ToLowerInvariant();
        }

        /// <summary>The glyph standing for a view of the inventory tiles.</summary>
        public static KitGlyph View(KitTileView view)
        {
            switch (view)
            {
                case KitTileView.CompactList: return KitGlyph.CompactBars;
                case KitTileView.SmallGrid: return KitGlyph.SmallGrid;
                case KitTileView.MediumGrid: return KitGlyph.MediumGrid;
                case KitTileView.LargeGrid: return KitGlyph.LargeGrid;
            }

            // A view with no entry gets the plain bars.
            return KitGlyph.Bars;
        }

        // Whether the point at x,y lies inside the glyph.
        private static bool Inside(KitGlyph glyph, float x, float y)
        {
            // Truncation puts every sample of one pixel into the same whole pixel. This makes the
            // stripe and grid glyphs crisp, with no partial coverage.
            int px = (int)x;
            int py = (int)y;
            // Rows counted from the opposite edge to py.
            int row = Size - 1 - py;
            switch (glyph)
            {
                case KitGlyph.Bars:
                    // Pitch 12 and bar 8 give bands at 0-7, 12-19 and 24-31.
                    return Stripe(py, 3);

                case KitGlyph.CompactBars:
                    // Pitch 9 and bar 5 give bands at 0-4, 9-13, 18-22 and 27-31.
                    return Stripe(py, 4);

                case KitGlyph.SmallGrid:
                    return Stripe(px, 3) && Stripe(py, 3);

                case KitGlyph.MediumGrid:
                    // Pitch 18 and bar 14 give two 14 pixel cells on each axis, at 0-13 and 18-31.
                    return Stripe(px, 2) && Stripe(py, 2);

                case KitGlyph.LargeGrid:
                    return px >= 2 && py >= 2 && px < Size - 2 && py < Size - 2;

                // Bars that shorten by eight pixels from one stripe to the next.
                case KitGlyph.SortAscending:
                    // Bar lengths are 32, 24, 16 and 8 pixels, for stripe index 0 to 3.
                    return Stripe(row, 4) && px < Size - StripeIndex(row, 4) * 8;

                // The mirror, lengthening from a hard left edge.
                case KitGlyph.SortDescending:
                    // Bar lengths are 8, 16, 24 and 32 pixels, for stripe index 0 to 3.
                    return Stripe(row, 4) && px < 8 + StripeIndex(row, 4) * 8;

                case KitGlyph.SortDefault:
                    return Stripe(row, 4) && px >= 2 && px < Size - 8;

                // Hollow squares: each cell of the medium grid keeps a three
                // pixel border.
                case KitGlyph.SortType:
                    // A local offset below 3 or at 11 and above, out of a 14 pixel cell, is a
                    // border pixel. The last clause reads as Local(py, 2) >= 11.
                    return Stripe(px, 2) && Stripe(py, 2) &&
                        (Local(px, 2) < 3 || Local(px, 2) >= Bar(2) - 3 ||
                            Local(py, 2) < 3 || Local(py, 2) < Bar(2) - 3 == false);

                // A narrowing column with a ring above it.
                case KitGlyph.SortWeight:
                    // This test uses the unrounded coordinates, so its slanted edges get partial
                    // coverage.
                    return Weight(x, y);

                // A five pointed star, even-odd filled.
                case KitGlyph.Star:
                    return Star(x, y);

                // Two strokes of constant width through the corners.
                case KitGlyph.Cross:
                    // Each stroke is 6 pixels wide and has rounded ends, because Segment measures
                    // to the nearest point on the segment.
                    return Segment(x, y, 5f, 5f, Size - 5f, Size - 5f) <= 3f ||
                        Segment(x, y, 5f, Size - 5f, Size - 5f, 5f) <= 3f;

                case KitGlyph.Minus:
                    // The band covers rows 13 to 18, six rows centred on the middle of the glyph.
                    return px >= 4 && px < Size - 4 && py >= 13 && py < 19;

                case KitGlyph.Plus:
                    return px >= 4 && px < Size - 4 && py >= 13 && py < 19 ||
                        px >= 13 && px < 19 && py >= 4 && py < Size - 4;

                case KitGlyph.Snowflake:
                    return Snowflake(x, y);

                case KitGlyph.Bolt:
                    // The bolt is filled even-odd from the seven vertices listed in BoltX and
                    // BoltY.
                    return Polygon(x, y, BoltX, BoltY);

                // A disc with a second, offset disc taken from it.
                case KitGlyph.Moon:
                    // A point inside the large disc but also within 12 of (23,21) is cut away,
                    // which leaves the crescent.
                    return Distance(x, y, 16f, 16f) <= 14f && Distance(x, y, 23f, 21f) > 12f;

                case KitGlyph.Cloud:
                    return Cloud(x, y);

                case KitGlyph.Pillow:
                    // A rectangle outline with walls about three pixels thick, from x 3 to 29 and
                    // y 7 to 25.
                    return x >= 3f && x <= 29f && y >= 7f && y <= 25f &&
                        (x <= 6f || x >= 26f || y <= 10f || y >= 22f);

                case KitGlyph.Bed:
                    return (x >= 3f && x <= 6f && y >= 3f && y <= 25f) ||
                        (x >= 26f && x <= 29f && y >= 3f && y <= 18f) ||
                        (x >= 6f && x <= 26f && y >= 8f && y <= 18f) ||
                        (x >= 8f && x <= 15f && y >= 20f && y <= 25f);

                case KitGlyph.Chevron:
                    return Segment(x, y, 9f, 4f, 23f, 16f) <= 2.5f ||
                        Segment(x, y, 23f, 16f, 9f, 28f) <= 2.5f;

                // A body with a keyhole cut from it, and a ring-shaped shackle
                // above.
                case KitGlyph.Lock:
                    return (x >= 6f && x <= 26f && y >= 3f && y <= 18f &&
                        !(x >= 14f && x <= 18f && y >= 8f && y <= 14f)) ||
                        (y >= 18f && Distance(x, y, 16f, 22f) <= 9f &&
                            Distance(x, y, 16f, 22f) >= 6f);
            }

            // Any glyph without a case draws nothing at all.
            return false;
        }

        // The grid layout: count bars with a gap between each, spanning the
        // glyph with no slack left over.
        private static int Pitch(int stripes)
        {
            // With 32 and 4 this gives 36 / stripes in integer division: 12 for three stripes, 9
            // for four, 18 for two.
            return (Size + Gap) / stripes;
        }

        private static int Bar(int stripes)
        {
            // The bar is the pitch less one gap: 8, 5 or 14 pixels.
            return Pitch(stripes) - Gap;
        }

        private static int StripeIndex(int at, int stripes)
        {
            return at / Pitch(stripes);
        }

        private static int Local(int at, int stripes)
        {
            return at % Pitch(stripes);
        }

        private static bool Stripe(int at, int stripes)
        {
            return Local(at, stripes) < Bar(stripes);
        }

        private static bool Weight(float x, float y)
        {
            if (y >= 2f && y <= 20f)
            {
                // The half width narrows linearly from 14 at y 2 to 9 at y 20. At y 11 it is 11.5.
                float reach = 14f - (14f - 9f) * (y - 2f) / (20f - 2f);
                if (Math.Abs(x - 16f) <= reach)
                {
                    return true;
                }
            }

            // The ring has radius 3.5 to 6.5 around (16,25), which is the part above the column.
            float ringDistance = Distance(x, y, 16f, 25f);
            return ringDistance <= 6.5f && ringDistance >= 3.5f;
        }

        private static bool Star(float x, float y)
        {
            bool inside = false;
            float lastX = 0f;
            float lastY = 0f;
            float firstX = 0f;
            float firstY = 0f;
            // Ten vertices alternate between the outer radius 15 and the inner radius 5.73. Each
            // is 36 degrees from the last, starting at a quarter turn.
            for (int i = 0; i < 10; i++)
            {
                float reach = i % 2 == 0 ? 15f : 5.73f;
                float angle = (float)Math.PI / 2f + i * (float)Math.PI / 5f;
                float vx = 16f + reach * KitMath.Cos(angle);
                float vy = 16f + reach * KitMath.Sin(angle);
                if (i == 0)
                {
                    firstX = vx;
                    firstY = vy;
                }
                else if ((lastY > y) != (vy > y) &&
                    x < (vx - lastX) * (y - lastY) / (vy - lastY) + lastX)
                {
                    inside = !inside;
                }

                lastX = vx;
                lastY = vy;
            }

            // This closes the polygon with the edge from the tenth vertex back to the first.
            if ((lastY > y) != (firstY > y) &&
                x < (firstX - lastX) * (y - lastY) / (firstY - lastY) + lastX)
            {
                inside = !inside;
            }

            return inside;
        }

        private static bool Snowflake(float x, float y)
        {
            const float Reach = 14f;
            // Six arms, 60 degrees apart and each 14 long, are drawn as strokes 3 wide.
            for (int stroke = 0; stroke < 6; stroke++)
            {
                float angle = (float)Math.PI / 2f + stroke * (float)Math.PI / 3f;
                float cos = KitMath.Cos(angle);
                float sin = KitMath.Sin(angle);
                if (Segment(x, y, 16f, 16f, 16f + Reach * cos, 16f + Reach * sin) <= 1.5f)
                {
                    return true;
                }

                // Two branches from one point along each arm.
                float bx = 16f + 8.5f * cos;
                float by = 16f + 8.5f * sin;
                for (int side = -1; side <= 1; side += 2)
                {
                    // Each branch leaves at 60 degrees to either side of its arm, is 4.5 long and
                    // 2.5 wide.
                    float branchAngle = angle + side * (float)Math.PI / 3f;
                    if (Segment(x, y, bx, by,
                        bx + 4.5f * KitMath.Cos(branchAngle),
                        by + 4.5f * KitMath.Sin(branchAngle)) <= 1.25f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool Cloud(float x, float y)
        {
            // The core band covers the gap between the lobes, so the base is flat.
            if (x >= 8f && x <= 24f && y >= 6f && y <= 14f)
            {
                return true;
            }

            return Distance(x, y, 8f, 10f) <= 4f || Distance(x, y, 24f, 10f) <= 4f ||
                Distance(x, y, 12f, 14f) <= 6f || Distance(x, y, 19f, 17f) <= 8.5f;
        }

        private static readonly float[] BoltX = { 13f, 20f, 17f, 25f, 12f, 15f, 7f };
        private static readonly float[] BoltY = { 30f, 30f, 19f, 19f, 2f, 13f, 13f };

        // Even-odd point in polygon test.
        private static bool Polygon(float x, float y, Single[] xs, Single[] ys)
        {
            bool inside = false;
            // j trails i by one vertex, so the first edge runs from the last vertex to the first
            // and the polygon closes.
            for (int i = 0, j = xs.Length - 1; i < xs.Length; j = i++)
            {
                // An edge counts only if it straddles the horizontal through y and crosses it to
                // the right of x.
                if ((ys[i] > y) != (ys[j] > y) &&
                    x < (xs[j] - xs[i]) * (y - ys[i]) / (ys[j] - ys[i]) + xs[i])
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        private static float Distance(float x, float y, float cx, float cy)
        {
            float dx = x - cx;
            float dy = y - cy;
            return KitMath.Sqrt(dx * dx + dy * dy);
        }

        // Distance from the point to the segment, measured honestly at the
        // ends: the chevron's join is where its strokes meet, and a
        // perpendicular offset alone would round that off into a point.
        private static float Segment(float x, float y, float ax, float ay,
            float bx, float by)
        {
            // Along is the projection of the point onto the segment, as a fraction of its length,
            // clamped to 0..1 so the distance is measured to an end when the point lies beyond it.
            float dx = bx - ax;
            float dy = by - ay;
            float along = KitMath.Clamp01(
                ((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy));
            return Distance(x, y, ax + dx * along, ay + dy * along);
        }
    }
}
