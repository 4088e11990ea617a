namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Where a one-of-a-multistate button keeps its glyph: a square at a fixed
    /// inset from the button's own smaller side, centred in it. Fixed, so the
    /// button's size never changes as its state changes.
    /// </summary>
    public static class KitIconLayout
    {
        /// <summary>Margin between the button edge and the glyph square.</summary>
        public const float Inset = 5f;

        /// <summary>
        /// A glyph square of <c>min(width, height) - 2 * Inset</c> on a side,
        /// centred in a <paramref name="button"/> sized button. Never negative:
        /// a button smaller than the inset yields a zero square the caller may
        /// skip, rather than a negative rectangle.
        /// </summary>
        public static KitRect Glyph(KitVector button)
        {
            // A 40 by 30 button gives side 20 at (10,5). A button 10 or smaller on either side
            // gives side 0.
            float side = KitMath.Max(0f, KitMath.Min(button.X, button.Y) - 2f * Inset);
            return new KitRect((button.X - side) / 2f, (button.Y - side) / 2f, side, side);
        }
    }
}
