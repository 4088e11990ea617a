using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Tile grid arithmetic: tiles fill rows left to right, then the next row down.
    /// </summary>
    public static class KitTileLayout
    {
        /// <summary>The cell of tile <paramref name="index"/>; with 2 columns, index 3 is column 1, row 1.</summary>
        public static GridCell Cell(int index, int columns)
        {
            columns = Math.Max(1, columns);
            return new GridCell(index % columns, index / columns);
        }

        /// <summary>Rows needed for <paramref name="count"/> tiles; a partial last row counts.</summary>
        public static int Rows(int count, int columns)
            => count <= 0 ? 0 : (count + Math.Max(1, columns) - 1) / Math.Max(1, columns);
    }
}
