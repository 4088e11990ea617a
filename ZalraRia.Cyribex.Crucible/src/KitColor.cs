using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// A plain RGBA colour, each channel in 0..1.
    /// </summary>
    public readonly struct KitColor : IEquatable<KitColor>
    {
        /// <summary>Red channel.</summary>
        public float R { get; }

        /// <summary>Green channel.</summary>
        public float G { get; }

        /// <summary>Blue channel.</summary>
        public float B { get; }

        /// <summary>Alpha channel.</summary>
        public float A { get; }

        /// <summary>Makes a colour from its channels; opaque unless told otherwise.</summary>
        public KitColor(float r, float g, float b, float a = 1f)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>Makes a colour from 0..255 channel bytes.</summary>
        public static KitColor FromBytes(byte r, byte g, byte b, byte a = 255)
        {
            // 255 maps to exactly 1 and 0 to 0; every byte value lands within 0..1.
            return new KitColor(r / 255f, g / 255f, b / 255f, a / 255f);
        }

        /// <inheritdoc/>
        public bool Equals(KitColor other)
        {
            // Exact float comparison: two colours that differ only by rounding are not equal, and
            // NaN channels never compare equal.
            return R.Equals(other.R)
                && G.Equals(other.G)
                && B.Equals(other.B)
                && A.Equals(other.A);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return obj is KitColor other && Equals(other);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // The multiplications may overflow; unchecked lets them wrap instead of throwing in a
            // checked build.
            unchecked
            {
                // 397 mixes the channels so that swapping two channel values usually changes the
                // hash.
                return ((R.GetHashCode() * 397 ^ G.GetHashCode()) * 397 ^ B.GetHashCode()) * 397 ^ A.GetHashCode();
            }
        }

        /// <summary>Channel-wise equality.</summary>
        public static bool operator ==(KitColor a, KitColor b)
        {
            return a.Equals(b);
        }

        /// <summary>Channel-wise inequality.</summary>
        public static bool operator !=(KitColor a, KitColor b)
        {
            return !a.Equals(b);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Uses the current culture's number format, so the decimal separator can vary between
            // machines.
            return "RGBA(" + R.ToString() + ", " + G.ToString() + ", " + B.ToString() + ", " + A.ToString() + ")";
        }
    }
}
