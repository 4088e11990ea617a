using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The geometry of the Timber frame: the outline of a panel's wooden edge, cut softly at the
    /// corners and roughly along the sides, the triangles that fill an outline, and where the
    /// shared wood wallpaper falls on a point. Rects are y-up; outlines run counter-clockwise.
    /// </summary>
    /// <remarks>
    /// Everything here is deterministic: the same rect and roughness always give the same cuts, so
    /// a frame rebuilt for a new version or a resize does not flicker.
    /// </remarks>
    public static class TimberGeometry
    {
        /// <summary>Distance between the cuts along an edge, in canvas units.</summary>
        public const float Spacing = 8f;

        /// <summary>How far a square corner is chopped off before roughness adds to it.</summary>
        public const float Chop = 2f;

        /// <summary>The most of a square panel's smaller side one edge may take.</summary>
        public const float MaxShare = 0.25f;

        /// <summary>The most of a round panel's smaller side its ring may take.</summary>
        public const float RoundShare = 0.2f;

        /// <summary>
        /// The band of wood measured in from the panel's rect. Cuts reach up to
        /// <paramref name="roughness"/> into the edge and half that on average, so the band is
        /// widened by half the roughness and stays <paramref name="width"/> thick on average.
        /// Never more than a share of the smaller side, so small panels keep an inside.
        /// </summary>
        public static float BevelWidth(KitRect rect, bool round, float width, float roughness)
        {
            float side = KitMath.Min(rect.Width, rect.Height);
            // A NaN or empty rect has no band at all.
            if (!(side > 0f)) return 0f;
            float bevel = KitMath.Max(0f, width) + KitMath.Max(0f, roughness) * 0.5f;
            return KitMath.Min(bevel, side * (round ? RoundShare : MaxShare));
        }

        /// <summary>
        /// The outer edge of the frame, counter-clockwise, with one outward unit normal per point
        /// at the same index. A square panel is a rect with chopped corners; a round one is the
        /// ellipse inside the rect. Every point but a corner is cut in along its normal by up to
        /// <paramref name="roughness"/>, so the outline never leaves the rect. Both lists are
        /// cleared first; an empty rect leaves them empty.
        /// </summary>
        public static void Contour(KitRect rect, bool round, float roughness, List<KitVector> points, List<KitVector> normals)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (normals == null) throw new ArgumentNullException(nameof(normals));
            points.Clear();
            normals.Clear();
            if (!(rect.Width > 0f) || !(rect.Height > 0f)) return;
            roughness = KitMath.Clamp(float.IsNaN(roughness) ? 0f : roughness, 0f,
                KitMath.Min(rect.Width, rect.Height) / 4f);
            if (round) Ellipse(rect, roughness, points, normals);
            else Chopped(rect, roughness, points, normals);
        }

        /// <summary>
        /// Triangles filling a simple polygon, three indices into <paramref name="polygon"/> each,
        /// wound the polygon's way. Ears are clipped one at a time; points on a straight run are
        /// folded into their neighbours' triangles. Fewer than three points give none.
        /// </summary>
        public static void Triangulate(List<KitVector> polygon, List<int> triangles)
        {
            if (triangles == null) throw new ArgumentNullException(nameof(triangles));
            triangles.Clear();
            if (polygon == null || polygon.Count < 3) return;

            var remaining = new List<int>(polygon.Count);
            for (int i = 0; i < polygon.Count; i++) remaining.Add(i);
            float winding = SignedArea(polygon) >= 0f ? 1f : -1f;

            while (remaining.Count > 3)
            {
                if (ClipEar(polygon, remaining, winding, triangles)) continue;
                if (DropStraight(polygon, remaining)) continue;
                // Nothing can be clipped: the outline crosses itself or is degenerate. The rest is
                // fanned so the fill is never left with a hole.
                for (int i = 1; i + 1 < remaining.Count; i++)
                {
                    triangles.Add(remaining[0]);
                    triangles.Add(remaining[i]);
                    triangles.Add(remaining[i + 1]);
                }
                return;
            }
            if (Cross(polygon[remaining[0]], polygon[remaining[1]], polygon[remaining[2]]) * winding > 0f)
            {
                triangles.Add(remaining[0]);
                triangles.Add(remaining[1]);
                triangles.Add(remaining[2]);
            }
        }

        /// <summary>
        /// Where <paramref name="point"/> samples the shared wallpaper, as a texture coordinate.
        /// The wood picture (the <paramref name="wood"/> region of a texture of
        /// <paramref name="textureSize"/> pixels) is scaled to cover the whole
        /// <paramref name="canvas"/>, centred and keeping its aspect, so every panel shows its
        /// own part of one continuous picture. The point is in canvas units.
        /// </summary>
        public static KitVector WallpaperUv(KitVector point, KitRect canvas, KitRect wood, KitVector textureSize)
        {
            if (!(textureSize.X > 0f) || !(textureSize.Y > 0f) || !(wood.Width > 0f) || !(wood.Height > 0f))
                return KitVector.Zero;
            // Covering: the larger of the two ratios, so neither side of the canvas runs out of
            // wood. An empty canvas takes the picture at one pixel per unit.
            float scale = KitMath.Max(canvas.Width / wood.Width, canvas.Height / wood.Height);
            if (!(scale > 0f) || float.IsInfinity(scale)) scale = 1f;
            float canvasX = canvas.X + canvas.Width / 2f;
            float canvasY = canvas.Y + canvas.Height / 2f;
            float woodX = wood.X + wood.Width / 2f + (point.X - canvasX) / scale;
            float woodY = wood.Y + wood.Height / 2f + (point.Y - canvasY) / scale;
            return new KitVector(woodX / textureSize.X, woodY / textureSize.Y);
        }

        private static void Chopped(KitRect rect, float roughness, List<KitVector> points, List<KitVector> normals)
        {
            float chop = KitMath.Min(Chop + roughness, KitMath.Min(rect.Width, rect.Height) / 4f);
            float x0 = rect.XMin, x1 = rect.XMax, y0 = rect.YMin, y1 = rect.YMax;
            // Eight corners of the chopped rect, counter-clockwise from the bottom edge's start.
            KitVector[] corners =
            {
                new KitVector(x0 + chop, y0), new KitVector(x1 - chop, y0),
                new KitVector(x1, y0 + chop), new KitVector(x1, y1 - chop),
                new KitVector(x1 - chop, y1), new KitVector(x0 + chop, y1),
                new KitVector(x0, y1 - chop), new KitVector(x0, y0 + chop),
            };
            float diagonal = 1f / KitMath.Sqrt(2f);
            // The outward normal of the side that starts at the corner with the same index.
            KitVector[] sides =
            {
                new KitVector(0f, -1f), new KitVector(diagonal, -diagonal),
                new KitVector(1f, 0f), new KitVector(diagonal, diagonal),
                new KitVector(0f, 1f), new KitVector(-diagonal, diagonal),
                new KitVector(-1f, 0f), new KitVector(-diagonal, -diagonal),
            };
            int cut = 0;
            for (int side = 0; side < corners.Length; side++)
            {
                KitVector start = corners[side];
                KitVector end = corners[(side + 1) % corners.Length];
                float length = KitVector.Distance(start, end);
                // A chop of zero leaves the diagonal sides empty; their corner is the square one.
                if (length < 0.0001f) continue;
                KitVector normal = sides[side];
                // The corner point bisects the turn, so the band bends round it evenly.
                points.Add(start);
                normals.Add(Unit(sides[(side + corners.Length - 1) % corners.Length] + normal, normal));
                int pieces = Math.Max(1, (int)Math.Round(length / Spacing));
                for (int piece = 1; piece < pieces; piece++)
                {
                    KitVector along = KitVector.Lerp(start, end, (float)piece / pieces);
                    points.Add(along - normal * (roughness * Noise(cut++)));
                    normals.Add(normal);
                }
            }
        }

        private static void Ellipse(KitRect rect, float roughness, List<KitVector> points, List<KitVector> normals)
        {
            float a = rect.Width / 2f, b = rect.Height / 2f;
            var centre = new KitVector(rect.X + a, rect.Y + b);
            // Ramanujan's first approximation is close enough to space the cuts.
            float perimeter = (float)Math.PI * (3f * (a + b) - KitMath.Sqrt((3f * a + b) * (a + 3f * b)));
            int count = Math.Min(256, Math.Max(16, KitMath.CeilToInt(perimeter / Spacing)));
            for (int i = 0; i < count; i++)
            {
                float angle = 2f * (float)Math.PI * i / count;
                float cos = KitMath.Cos(angle), sin = KitMath.Sin(angle);
                // The gradient of the ellipse, x/a² and y/b², points straight out of it.
                KitVector normal = Unit(new KitVector(b * cos, a * sin), new KitVector(cos, sin));
                points.Add(centre + new KitVector(a * cos, b * sin) - normal * (roughness * Noise(i)));
                normals.Add(normal);
            }
        }

        // A stable value in 0..1 for a cut's number: an integer hash, so the pattern is the same
        // on every build of the frame.
        private static float Noise(int index)
        {
            unchecked
            {
                uint h = (uint)index * 2654435761u;
                h ^= h >> 15;
                h *= 2246822519u;
                h ^= h >> 13;
                h *= 3266489917u;
                h ^= h >> 16;
                return (h & 0xFFFF) / 65535f;
            }
        }

        private static KitVector Unit(KitVector v, KitVector fallback)
        {
            float length = KitMath.Sqrt(v.SqrMagnitude);
            return length > 0.0001f ? v / length : fallback;
        }

        private static float SignedArea(List<KitVector> polygon)
        {
            float twice = 0f;
            for (int i = 0; i < polygon.Count; i++)
            {
                KitVector p = polygon[i], q = polygon[(i + 1) % polygon.Count];
                twice += p.X * q.Y - q.X * p.Y;
            }
            return twice / 2f;
        }

        private static float Cross(KitVector a, KitVector b, KitVector c)
            => (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);

        private static bool ClipEar(List<KitVector> polygon, List<int> remaining, float winding, List<int> triangles)
        {
            int count = remaining.Count;
            for (int i = 0; i < count; i++)
            {
                int previous = remaining[(i + count - 1) % count], current = remaining[i], next = remaining[(i + 1) % count];
                KitVector a = polygon[previous], b = polygon[current], c = polygon[next];
                // Only a corner turning the polygon's own way can be an ear.
                if (Cross(a, b, c) * winding <= 1e-6f) continue;
                bool empty = true;
                for (int j = 0; j < count && empty; j++)
                {
                    int other = remaining[j];
                    if (other == previous || other == current || other == next) continue;
                    KitVector p = polygon[other];
                    if (p == a || p == b || p == c) continue;
                    empty = !Inside(p, a, b, c, winding);
                }
                if (!empty) continue;
                triangles.Add(previous);
                triangles.Add(current);
                triangles.Add(next);
                remaining.RemoveAt(i);
                return true;
            }
            return false;
        }

        // A point on a straight run adds no area; dropping it lets the corners either side meet.
        private static bool DropStraight(List<KitVector> polygon, List<int> remaining)
        {
            int count = remaining.Count;
            for (int i = 0; i < count; i++)
            {
                KitVector a = polygon[remaining[(i + count - 1) % count]], b = polygon[remaining[i]], c = polygon[remaining[(i + 1) % count]];
                if (KitMath.Abs(Cross(a, b, c)) > 1e-6f) continue;
                // A run that doubles back is a spike, not a straight run.
                if (KitVector.Dot(b - a, c - b) < 0f) continue;
                remaining.RemoveAt(i);
                return true;
            }
            return false;
        }

        // Inside or on the edge of triangle abc wound the polygon's way.
        private static bool Inside(KitVector p, KitVector a, KitVector b, KitVector c, float winding)
            => Cross(a, b, p) * winding >= 0f && Cross(b, c, p) * winding >= 0f && Cross(c, a, p) * winding >= 0f;
    }
}
