using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The answer: where every region sits and how big it is.
    /// </summary>
    public sealed class KitScreenPlan
    {
        private readonly Dictionary<KitRegion, KitRect> rects;

        internal KitScreenPlan(Dictionary<KitRegion, KitRect> rects, float scale, bool fits, float width, float height)
        {
            // The dictionary is stored as given, not copied; the plan shows whatever the caller's
            // dictionary holds.
            this.rects = rects;
            Scale = scale;
            Fits = fits;
            CanvasWidth = width;
            CanvasHeight = height;
        }

        /// <summary>Where a region is. An unknown region reads as empty rather than
        /// throwing, since a caller asking for one should get a do-nothing rect.</summary>
        public KitRect Rect(KitRegion region)
        {
            KitRect value;
            // An empty rect at the origin has zero size, so anything flowed into it ends up
            // hidden.
            return rects.TryGetValue(region, out value) ? value : new KitRect(0f, 0f, 0f, 0f);
        }

        /// <summary>The one scale everything is placed with, in 0.5..1.</summary>
        public float Scale { get; }

        /// <summary>True when the screen fits at or above the smallest scale.</summary>
        public bool Fits { get; }

        /// <summary>Canvas size the plan was made for, so a hovered point can be mapped
        /// back into the caller's space without storing the whole input.</summary>
        public float CanvasWidth { get; }

        /// <summary>Canvas height, for the caller's own mapping.</summary>
        public float CanvasHeight { get; }
    }
}
