using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Tile grid arithmetic: tiles fill rows left to right, then the next row down.
    /// </summary>
    /// <remarks>
    /// The list views keep the game's own rows: one column at the game's row pitch, or a compact
    /// pitch for the compact list. The grid views cut the content's width into square tiles, more
    /// of them the smaller the view. Positions are y-down from the content's top-left, as the
    /// game places its rows; boxes inside a tile are y-up from its bottom-left, as a RectTransform's
    /// offsets are.
    /// </remarks>
    public static class KitTileLayout
    {
        /// <summary>How much of the game's row pitch a compact row takes.</summary>
        public const float CompactShare = 0.7f;

        /// <summary>Space kept between compact rows, in canvas units.</summary>
        public const float CompactGap = 2f;

        /// <summary>The icon's margin in a tile, as a share of the tile.</summary>
        public const float IconInset = 0.14f;

        /// <summary>The durability bar's width, as a share of the tile.</summary>
        public const float DurabilityShare = 0.8f;

        /// <summary>Corner marks never shrink below or grow past these sides.</summary>
        public const float MarkMin = 8f;
        public const float MarkMax = 20f;

        /// <summary>The tier badge's font never shrinks below or grows past these sizes.</summary>
        public const float LevelFontMin = 10f;
        public const float LevelFontMax = 18f;

        /// <summary>The multiplier over a greyed tile's icon: half-bright and translucent.</summary>
        public static readonly KitColor Greyed = new KitColor(0.5f, 0.5f, 0.5f, 0.6f);

        /// <summary>Tiles per row: 1 for the lists, then 3, 4 and 5 from the largest grid down.</summary>
        public static int Columns(KitTileView view)
        {
            switch (view)
            {
                case KitTileView.SmallGrid: return 5;
                case KitTileView.MediumGrid: return 4;
                case KitTileView.LargeGrid: return 3;
                default: return 1;
            }
        }

        /// <summary>Whether the view lays out square tiles rather than rows.</summary>
        public static bool IsGrid(KitTileView view) => Columns(view) > 1;

        /// <summary>
        /// The pitch from one row of tiles to the next. The list keeps the game's
        /// <paramref name="listSpace"/>, the compact list takes <see cref="CompactShare"/> of it,
        /// and a grid divides <paramref name="width"/> between its columns; a grid over content
        /// with no measurable width has no step yet and answers zero.
        /// </summary>
        public static float Step(KitTileView view, float width, float listSpace)
        {
            if (!IsGrid(view))
            {
                float space = listSpace > 0f ? listSpace : 0f;
                return view == KitTileView.CompactList ? space * CompactShare : space;
            }
            return width > 0f ? width / Columns(view) : 0f;
        }

        /// <summary>The cell of tile <paramref name="index"/>; with 2 columns, index 3 is column 1, row 1.</summary>
        public static GridCell Cell(int index, int columns)
        {
            columns = Math.Max(1, columns);
            return new GridCell(index % columns, index / columns);
        }

        /// <summary>Rows needed for <paramref name="count"/> tiles; a partial last row counts.</summary>
        public static int Rows(int count, int columns)
            => count <= 0 ? 0 : (count + Math.Max(1, columns) - 1) / Math.Max(1, columns);

        /// <summary>
        /// A tile's top-left in the content, y-down as an anchoredPosition: with 4 columns at
        /// step 60, tile 5 sits at (60, -60). One column gives the game's own (0, -index * step).
        /// </summary>
        public static KitVector Position(int index, int columns, float step)
        {
            GridCell cell = Cell(index, columns);
            return new KitVector(cell.X * step, -cell.Y * step);
        }

        /// <summary>
        /// The content's height for <paramref name="count"/> tiles: their rows, but never less than
        /// the game's <paramref name="baseHeight"/>, as the game sizes its own list.
        /// </summary>
        public static float ContentHeight(int count, int columns, float step, float baseHeight)
            => Math.Max(Math.Max(0f, baseHeight), Rows(count, columns) * Math.Max(0f, step));

        /// <summary>
        /// Movement over the tiles, never into a tile the <paramref name="shown"/> callback leaves
        /// out or past the last one. An empty list still has one empty row, so the navigator can
        /// be made and simply finds nothing.
        /// </summary>
        public static GridNavigator Navigator(int count, int columns, Func<int, bool> shown)
        {
            columns = Math.Max(1, columns);
            int rows = Math.Max(1, Rows(count, columns));
            return new GridNavigator(columns, rows, cell =>
            {
                int index = cell.Y * columns + cell.X;
                return index >= 0 && index < count && (shown == null || shown(index));
            });
        }

        /// <summary>The icon's box in a tile of side <paramref name="step"/>, y-up, inset evenly.</summary>
        public static KitRect Icon(float step)
        {
            step = Math.Max(0f, step);
            float inset = step * IconInset;
            return new KitRect(inset, inset, step - 2f * inset, step - 2f * inset);
        }

        /// <summary>
        /// The corner mark's box in the tile's top-right, y-up: 28% of the tile, kept
        /// between <see cref="MarkMin"/> and <see cref="MarkMax"/>.
        /// </summary>
        public static KitRect CornerMark(float step)
        {
            step = Math.Max(0f, step);
            float side = KitMath.Clamp(step * 0.28f, MarkMin, MarkMax);
            return new KitRect(step - side, step - side, side, side);
        }

        /// <summary>The tier badge's box at the tile's top-left: 60% of the tile wide, 30% tall.</summary>
        public static KitVector LevelBox(float step)
        {
            step = Math.Max(0f, step);
            return new KitVector(step * 0.6f, step * 0.3f);
        }

        /// <summary>The tier badge's font size: 22% of the tile, kept readable.</summary>
        public static float LevelFont(float step)
            => KitMath.Clamp(step * 0.22f, LevelFontMin, LevelFontMax);

        /// <summary>
        /// The x scale that makes a bar <paramref name="width"/> wide span
        /// <see cref="DurabilityShare"/> of the tile; a bar with no width is left at 1.
        /// </summary>
        public static float DurabilityScale(float step, float width)
            => width > 0f ? Math.Max(0f, step) * DurabilityShare / width : 1f;

        /// <summary>A compact row's height: its pitch less a small gap.</summary>
        public static float CompactHeight(float step)
            => Math.Max(0f, step - CompactGap);

        /// <summary>
        /// How much a game row of <paramref name="originalHeight"/> shrinks to be compact: never
        /// grows, and a row of no height is left at 1.
        /// </summary>
        public static float CompactScale(float step, float originalHeight)
            => originalHeight > 0f ? KitMath.Min(1f, CompactHeight(step) / originalHeight) : 1f;
    }
}
