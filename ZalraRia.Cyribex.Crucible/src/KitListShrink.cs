namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// What a shrink pass said to do this frame.
    /// </summary>
    public readonly struct KitShrinkResult
    {
        /// <summary>The row's position.</summary>
        public KitVector RowPosition { get; }

        /// <summary>The row's size: the list's width and the row's own height.</summary>
        public KitVector RowSize { get; }

        /// <summary>True when the list's position and size must be written this frame.</summary>
        public bool Write { get; }

        /// <summary>The list's position to write and remember, when <see cref="Write"/>
        /// is true.</summary>
        public KitVector ListPosition { get; }

        /// <summary>The list's size to remember alongside <see cref="ListPosition"/>.</summary>
        public KitVector ListSize { get; }

        /// <summary>Reports one frame of the shrink.</summary>
        public KitShrinkResult(KitVector rowPosition, KitVector rowSize, bool write, KitVector listPosition, KitVector listSize)
        {
            RowPosition = rowPosition;
            RowSize = rowSize;
            Write = write;
            ListPosition = listPosition;
            ListSize = listSize;
        }
    }

    /// <summary>
    /// Shrinks a list by a fixed height while a row above it needs the room, and gives
    /// the height back when it no longer does.
    /// </summary>
    /// <remarks>
    /// The list is only written when a shrink starts or ends, so a list that stays put
    /// is not repositioned every frame.
    /// </remarks>
    public sealed class KitListShrink
    {
        private KitVector setPosition;
        private KitVector setSize;
        private bool shrunk;

        /// <summary>True while a shrink is in force; a row reads it to know to restore.</summary>
        public bool Shrunk
        {
            get { return shrunk; }
        }

        /// <summary>Decides one panel's shrink from one frame's live numbers.</summary>
        /// <remarks>
        /// The caller reads the list's position and size, writes the row as given, and
        /// writes the list's position and size only when <see cref="KitShrinkResult.Write"/>
        /// says to.
        /// </remarks>
        public KitShrinkResult Apply(
            KitVector position,
            KitVector size,
            bool on,
            float lost = KitSearchLayout.Lost,
            float rowHeight = KitSearchLayout.Height)
        {
            KitVector deficit = new KitVector(0f, lost);

            // Still at what this last set: restore the lost height before deciding.
            bool ours = shrunk && position == setPosition && size == setSize;

            if (ours)
            {
                position += deficit;
                size += deficit;
            }

            // Stores the new state before returning; shrinking again while already shrunk writes
            // the same values again.
            shrunk = on;

            KitVector rowSize = new KitVector(size.X, rowHeight);

            if (on)
            {
                // The list is moved by the deficit and made shorter by it, so one edge stays put
                // while it gives up the height.
                setPosition = position - deficit;
                setSize = size - deficit;

                return new KitShrinkResult(position, rowSize, true, setPosition, setSize);
            }

            // When not on, the list is written only if this was what shrank it, handing back its
            // restored position and size.
            return new KitShrinkResult(position, rowSize, ours, position, size);
        }

        /// <summary>Forgets any shrink in force, for a host tearing its panel down.</summary>
        public void Reset()
        {
            shrunk = false;
            // Clearing the stored values too means a later frame cannot be mistaken for one this
            // set.
            setPosition = setSize = KitVector.Zero;
        }
    }
}
