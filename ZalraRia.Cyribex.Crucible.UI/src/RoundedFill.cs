using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// The rounded-rectangle backing of text fields and stat sheets: <see cref="KitPaint"/>'s
    /// rounded mask as a sliced white sprite, tinted by the Image that shows it.
    /// </summary>
    public static class RoundedFill
    {
        public const string Name = "Crucible_rounded_fill";

        private static Sprite sprite;

        /// <summary>
        /// Built on first use and rebuilt if Unity destroyed it. The corners are sliced off, and the
        /// density makes a 16-pixel corner draw <see cref="KitPaint.RoundedRadius"/> canvas units
        /// round at the usual 100 reference pixels per unit.
        /// </summary>
        public static Sprite Sprite
        {
            get
            {
                if (sprite != null) return sprite;
                sprite = KitPaintUnity.Sprite(Name, KitPaint.RoundedAlpha(), KitPaint.RoundedSize,
                    KitPaint.RoundedCorner, KitPaint.RoundedCorner * KitAppearanceRules.DefaultReferencePixelsPerUnit / KitPaint.RoundedRadius);
                return sprite;
            }
        }
    }
}
