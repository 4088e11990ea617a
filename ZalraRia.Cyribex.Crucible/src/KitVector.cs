using System;
using System.Globalization;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// A 2D vector the assemblies can share without referencing UnityEngine.
    /// </summary>
    public readonly struct KitVector : IEquatable<KitVector>
    {
        public float X { get; }
        public float Y { get; }

        public KitVector(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static KitVector Zero => new KitVector(0f, 0f);

        public static KitVector operator +(KitVector a, KitVector b) => new KitVector(a.X + b.X, a.Y + b.Y);
        public static KitVector operator -(KitVector a, KitVector b) => new KitVector(a.X - b.X, a.Y - b.Y);
        public static KitVector operator *(KitVector a, float d) => new KitVector(a.X * d, a.Y * d);
        public static KitVector operator /(KitVector a, float d) => new KitVector(a.X / d, a.Y / d);
        /// <summary>
        /// Equality goes through float Equals, so two NaN components compare equal here, unlike the
        /// == operator on floats.
        /// </summary>
        public static bool operator ==(KitVector a, KitVector b) => a.Equals(b);
        public static bool operator !=(KitVector a, KitVector b) => !a.Equals(b);

        /// <summary>
        /// Componentwise product, UnityEngine.Vector2's own Scale.
        /// </summary>
        public static KitVector Scale(KitVector a, KitVector b)
        {
            return new KitVector(a.X * b.X, a.Y * b.Y);
        }

        /// <summary>
        /// UnityEngine.Vector2's own Dot.
        /// </summary>
        public static float Dot(KitVector a, KitVector b)
        {
            return a.X * b.X + a.Y * b.Y;
        }

        /// <summary>
        /// The squared length, UnityEngine.Vector2's own sqrMagnitude: the map
        /// viewer's hit radius is compared squared, so no square root runs per
        /// pin.
        /// </summary>
        public float SqrMagnitude => X * X + Y * Y;

        public static float Distance(KitVector a, KitVector b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Straight-line interpolation from <paramref name="a"/> to
        /// <paramref name="b"/>, with <paramref name="t"/> clamped to 0..1.
        /// </summary>
        public static KitVector Lerp(KitVector a, KitVector b, float t)
        {
            t = KitMath.Clamp01(t);
            return new KitVector(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        public bool Equals(KitVector other) => X.Equals(other.X) && Y.Equals(other.Y);

        public override bool Equals(object obj)
        {
            return obj is KitVector other && Equals(other);
        }

        /// <summary>
        /// The hash is consistent with Equals because it is built from the same two float hashes.
        /// </summary>
        public override int GetHashCode() => (X.GetHashCode() * 397) ^ Y.GetHashCode();

        public override string ToString()
        {
            // The invariant culture and three decimals make the text the same on every locale. For
            // example, 1.23456 prints as 1.235.
            return "(" + X.ToString("0.###", CultureInfo.InvariantCulture) + ", "
                + Y.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }
    }
}
