using System;

namespace ZalraRia.Cyribex.Crucible {
    /// <summary>
    /// Moves a focus over a W x H grid, skipping cells that have no entry.
    /// <paramref name="shows"/> says which cells carry an entry;
    /// <paramref name="standIn"/> says which cell stands for a given cell
    /// (by default the cell itself).
    /// </summary>
    public sealed class GridNavigator {
        private readonly Func<GridCell, bool> shows;
        private readonly Func<GridCell, GridCell> standIn;

        public int Width { get; }
        public int Height { get; }
        public bool Wrap { get; }

        public GridNavigator(int width, int height, Func<GridCell, bool> shows,
            Func<GridCell, GridCell> standIn = null, bool wrap = false) {
            if (width <= 0) throw new ArgumentOutOfRangeException("width");
            if (height <= 0) throw new ArgumentOutOfRangeException("height");
            Width = width;
            Height = height;
            Wrap = wrap;
            // A null predicate is rejected here; standIn may be null and then maps each cell to
            // itself.
            this.shows = shows ?? throw new ArgumentNullException("shows");
            this.standIn = standIn ?? (c => c);
        }

        public bool Contains(GridCell cell) {
            return cell.X >= 0 && cell.Y >= 0 && cell.X < Width && cell.Y < Height;
        }

        /// <summary>
        /// Turns the cell a focus landed on into the one actually shown, walking
        /// on in the direction from `before` to `landed`. Where nothing at or after
        /// `landed` is shown, the focus keeps `before`.
        /// </summary>
        public GridCell Settle(GridCell before, GridCell landed) {
            if (landed == before) return before;
            return Settle(before, landed, Math.Sign(landed.X - before.X),
                Math.Sign(landed.Y - before.Y));
        }

        /// <summary>
        /// One step of cursor movement from `from` along `direction` (only the
        /// signs count): by single cells until landing on an entry that is shown.
        /// Off the edge, unless the grid wraps, the move is dropped and the focus
        /// stays at `from`.
        /// </summary>
        public GridCell Move(GridCell from, GridCell direction) {
            int x = Math.Sign(direction.X);
            int y = Math.Sign(direction.Y);
            // A zero direction is not a move; without this Settle would probe the same cell
            // Width*Height times.
            if (x == 0 && y == 0) return from;
            var landed = new GridCell(from.X + x, from.Y + y);
            if (!Contains(landed)) {
                // Off the edge on a non-wrapping grid the whole move is dropped rather than
                // clamped.
                if (!Wrap) return from;
                landed = Wrapped(landed);
            }
            return Settle(from, landed, x, y);
        }

        private GridCell Settle(GridCell before, GridCell landed, int dx, int dy) {
            GridCell at = landed;
            // At most Width*Height probes, so a wrapping grid with nothing shown cannot loop
            // forever.
            for (int step = 0; step < Width * Height; step++) {
                if (!Contains(at)) {
                    if (!Wrap) break;
                    at = Wrapped(at);
                }
                // Step 0 may equal before only through Settle's public overload, which already
                // returns early for that case.
                if (at == before && step > 0) break; // went all the way round
                GridCell shownAt = standIn(at);
                if (Contains(shownAt) && shows(shownAt) && shownAt != before) return shownAt;
                at = new GridCell(at.X + dx, at.Y + dy);
            }
            return before;
        }

        /// <summary>
        /// The first shown cell, reading each row from left to right, rows from
        /// top to bottom; null when nothing is shown.
        /// </summary>
        public GridCell? First() {
            for (int y = 0; y < Height; y++) {
                for (int x = 0; x < Width; x++) {
                    GridCell c = standIn(new GridCell(x, y));
                    if (Contains(c) && shows(c)) return c;
                }
            }
            return null;
        }

        private GridCell Wrapped(GridCell cell) {
            // Adding Width before the second modulo keeps negatives in range: X = -1 on a width of
            // 5 gives ((-1 % 5) + 5) % 5 = 4.
            return new GridCell(((cell.X % Width) + Width) % Width,
                ((cell.Y % Height) + Height) % Height);
        }
    }
}
