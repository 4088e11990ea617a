using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// A cell of a navigation grid: X is the column, left to right; Y is the row, top to bottom.
    /// </summary>
    public readonly struct GridCell : IEquatable<GridCell>
    {
        public int X { get; }
        public int Y { get; }

        public GridCell(int x, int y) { X = x; Y = y; }

        public bool Equals(GridCell other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is GridCell other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public static bool operator ==(GridCell a, GridCell b) => a.Equals(b);
        public static bool operator !=(GridCell a, GridCell b) => !a.Equals(b);
        public override string ToString() => "(" + X + ", " + Y + ")";
    }
}
