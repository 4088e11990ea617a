namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The search row the crafting panels share: a field with square buttons standing
    /// to its right.
    /// </summary>
    /// <remarks>
    /// The buttons are 26 square on a 30-high row, 6 apart.
    /// </remarks>
    public static class KitSearchLayout
    {
        /// <summary>Field height, and the row's.</summary>
        public const float Height = 30f;

        /// <summary>Between neighbouring controls.</summary>
        public const float Gap = 4f;

        /// <summary>One button is square.</summary>
        public const float Button = 26f;

        /// <summary>Between neighbouring buttons.</summary>
        public const float Between = 6f;

        /// <summary>The height a shrunk list gives up to the row by default.</summary>
        public const float Lost = 34f;

        /// <summary>The buttons' shared vertical offset, centring them on the field:
        /// -(30 - 26) / 2.</summary>
        public const float ButtonY = -((Height - Button) / 2f);

        /// <summary>What is left for the field once <paramref name="buttons"/> stand at
        /// the right, floored at zero on a lane too narrow for them.</summary>
        public static float FieldWidth(float rowWidth, int buttons)
        {
            // Each button takes 26 plus 6: a 300 row with 2 buttons leaves 300 - 64 = 236 for the
            // field.
            return KitMath.Max(0f, rowWidth - buttons * (Button + Between));
        }

        /// <summary>How far right of the left edge button number
        /// <paramref name="fromRight"/> stands, counting the rightmost by 0.</summary>
        public static float ButtonX(float rowWidth, int fromRight)
        {
            // Rightmost button at 300 - 26 = 274 on a 300 row, the next at 274 - 32 = 242; the
            // value can go negative on a narrow row.
            return rowWidth - Button - fromRight * (Button + Between);
        }
    }
}
