namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The chrome a mod panel shares with the game's own: a rounded-rect mask and a
    /// cross mark.
    /// </summary>
    /// <remarks>
    /// <para>
    /// These are alpha masks and nothing else; whatever tint a panel uses colours them.
    /// </para>
    /// <para>
    /// The coverage functions are pure so the geometry is checked without building a
    /// texture; the byte arrays are what the engine turns into one.
    /// </para>
    /// </remarks>
    public static class KitPaint
    {
        /// <summary>Corner radius the panels are drawn with, in canvas units.</summary>
        public const float RoundedRadius = 6f;

        /// <summary>Radius of the mask's rounded corners, in pixels.</summary>
        public const int RoundedCorner = 16;

        /// <summary>Side of the whole rounded-rect mask: two corners and a 2px centre.</summary>
        public const int RoundedSize = 34;

        /// <summary>Side of the cross mark, in pixels.</summary>
        public const int CrossSize = 64;

        /// <summary>How far the strokes stop short of the mark's edges.</summary>
        public const float CrossMargin = 14f;

        /// <summary>Half the stroke's width.</summary>
        public const float CrossHalfWidth = 2.5f;

        /// <summary>
        /// How much of a point is inside the rounded rect, 0 outside to 1 inside,
        /// with a one-pixel feather so the corner is not aliased.
        /// </summary>
        /// <remarks>
        /// An arc centred a corner radius in from each side, around a 2px centre.
        /// </remarks>
        public static float RoundedCoverage(float x, float y)
        {
            // Distance past the 2px flat centre on x, zero inside it: the flat band runs from 16
            // to 18, so x = 4 gives 12.
            float pastX = KitMath.Max(
                KitMath.Max(RoundedCorner - x, x - (RoundedCorner + 2f)),
                0f);

            float pastY = KitMath.Max(
                KitMath.Max(RoundedCorner - y, y - (RoundedCorner + 2f)),
                0f);

            // Coverage is full within the corner radius and fades over one pixel around it: a
            // point 16 from the arc centre gets 0.5.
            return KitMath.Clamp01(RoundedCorner - KitMath.Sqrt(pastX * pastX + pastY * pastY) + 0.5f);
        }

        /// <summary>The 34x34 rounded-rect mask, one alpha byte a pixel, y-down rows.</summary>
        public static byte[] RoundedAlpha()
        {
            byte[] alpha = new byte[RoundedSize * RoundedSize];

            for (int y = 0; y < RoundedSize; y++)
            {
                for (int x = 0; x < RoundedSize; x++)
                {
                    // Sampled at pixel centres, hence the half-pixel offset; the cast truncates,
                    // so only full coverage gives 255.
                    alpha[(y * RoundedSize) + x] =
                        (byte)(255f * RoundedCoverage(x + 0.5f, y + 0.5f));
                }
            }

            return alpha;
        }

        /// <summary>How much of a point is inside the cross's strokes, 0 outside
        /// to 1 inside.</summary>
        /// <remarks>
        /// Two diagonal strokes crossing at the centre, each stopping short of the
        /// corners. Distance to whichever stroke is nearer.
        /// </remarks>
        public static float CrossCoverage(float x, float y)
        {
            float strokeStart = CrossMargin;
            // Both strokes run between 14 and 50 on each axis, stopping 14 short of every edge.
            float strokeEnd = CrossSize - CrossMargin;

            KitVector point = new KitVector(x, y);

            float distance = KitMath.Min(
                Distance(point, new KitVector(strokeStart, strokeStart), new KitVector(strokeEnd, strokeEnd)),
                Distance(point, new KitVector(strokeStart, strokeEnd), new KitVector(strokeEnd, strokeStart)));

            // Full coverage within 2.5 of a stroke, fading to zero at 3.5; this makes strokes
            // about 5 px wide with a one-pixel feather.
            return KitMath.Clamp01(CrossHalfWidth - distance + 0.5f);
        }

        /// <summary>The 64x64 cross mask, one alpha byte a pixel, y-down rows.</summary>
        public static byte[] CrossAlpha()
        {
            byte[] alpha = new byte[CrossSize * CrossSize];

            for (int y = 0; y < CrossSize; y++)
            {
                for (int x = 0; x < CrossSize; x++)
                {
                    alpha[(y * CrossSize) + x] =
                        (byte)(255f * CrossCoverage(x + 0.5f, y + 0.5f));
                }
            }

            return alpha;
        }

        private static float Distance(KitVector p, KitVector a, KitVector b)
        {
            KitVector e = b - a;
            // Projection clamped to 0..1, so points beyond a stroke's end measure to the endpoint
            // and the stroke ends are rounded.
            float t = KitMath.Clamp01(KitVector.Dot(p - a, e) / e.SqrMagnitude);

            return KitVector.Distance(p, a + e * t);
        }
    }
}
