using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // Draws the timber frame. TimberGeometry (the contract) computes the frame's outline,
    // triangles and texture coordinates; this adapter converts between its types and Unity's.
    public static class TimberFrame
    {
        /// <summary>
        /// Scratch lists shared by every call and refilled each time, so nothing is allocated per
        /// call. Results are copied into the caller's lists before returning, and a later call
        /// overwrites them.
        /// </summary>
        private static readonly List<KitVector> points = new List<KitVector>();
        private static readonly List<KitVector> directions = new List<KitVector>();
        private static readonly List<KitVector> polygon = new List<KitVector>();

        public static float Width => KitLook.Width;

        internal static float Roughness => KitLook.Jaggedness;

        // Bumped when the pieces need building again. Pieces remember what they were built from.
        public static int Version { get; private set; }

        public static float BevelWidth(Rect rect, bool round) => BevelWidth(rect, round, Roughness);

        public static float BevelWidth(Rect rect, bool round, float roughness)
            => TimberGeometry.BevelWidth(KitUnity.Rect(rect), round, Width, roughness);

        // Only marks the change; Poll applies it.
        public static void Invalidate() => pending = true;

        public static void Poll()
        {
            // Several Invalidate calls before one Poll raise Version only once, so pieces rebuild
            // at most once per poll.
            if (!pending)
                return;
            pending = false;
            Version++;
        }

        private static bool pending;

        // A sprite this adapter drew or the registered ring frame is already on the frame.
        public static bool Owns(Sprite sprite)
            => sprite != null
                && (sprite.name == "Crucible_frame"
                    || sprite.name == KitArtCatalog.SpriteName("ringframe"));

        // Reference-passed and refilled, not handed back as fresh lists.
        public static void Contour(Rect rect, bool round, List<Vector2> contour, List<Vector2> normals)
            => Contour(rect, round, Roughness, contour, normals);

        public static void Contour(Rect rect, bool round, float roughness, List<Vector2> contour, List<Vector2> normals)
        {
            TimberGeometry.Contour(KitUnity.Rect(rect), round, roughness, points, directions);
            // Cleared so the caller's lists hold only this rect's outline, with one normal per
            // contour point at the same index.
            contour.Clear();
            normals.Clear();
            for (int i = 0; i < points.Count; i++)
            {
                contour.Add(KitUnity.Vector(points[i]));
                normals.Add(KitUnity.Vector(directions[i]));
            }
        }

        public static void Triangulate(List<Vector2> interior, List<int> triangles)
        {
            polygon.Clear();
            foreach (Vector2 point in interior)
                polygon.Add(new KitVector(point.x, point.y));

            // The caller's list is filled here with indices into the interior points, in the order
            // they were given.
            TimberGeometry.Triangulate(polygon, triangles);
        }

        public static Vector2 Uv(Vector2 point, Rect canvas, Rect wood, Vector2 textureSize)
            => KitUnity.Vector(TimberGeometry.WallpaperUv(new KitVector(point.x, point.y), KitUnity.Rect(canvas), KitUnity.Rect(wood), new KitVector(textureSize.x, textureSize.y)));
    }
}
