using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// A screen rectangle in pixels. Y grows upwards, so (X, Y) is the bottom-left corner.
    /// </summary>
    public readonly struct KitRect : IEquatable<KitRect>
    {
        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }

        public KitRect(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public static KitRect MinMax(float xMin, float yMin, float xMax, float yMax)
            => new KitRect(xMin, yMin, xMax - xMin, yMax - yMin);

        public float XMin => X;
        public float YMin => Y;
        public float XMax => X + Width;
        public float YMax => Y + Height;

        public bool Equals(KitRect other)
            => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
        public override bool Equals(object obj) => obj is KitRect other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
        public static bool operator ==(KitRect a, KitRect b) => a.Equals(b);
        public static bool operator !=(KitRect a, KitRect b) => !a.Equals(b);
        public override string ToString() => "(" + X + ", " + Y + ", " + Width + " x " + Height + ")";
    }
}
