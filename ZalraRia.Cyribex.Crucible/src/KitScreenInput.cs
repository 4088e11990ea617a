namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Everything the placement engine needs to know about the screen this frame, as a
    /// plain value so the whole decision is testable without Unity.
    /// </summary>
    /// <remarks>
    /// Sizes are in canvas units, measured before any scaling is applied. The engine
    /// decides the scale itself; the caller only reports what it wants to place.
    /// </remarks>
    public sealed class KitScreenInput
    {
        /// <summary>Canvas width in units. A plausible value is assumed so a caller that
        /// never sets the canvas still gets a working answer.</summary>
        public float CanvasWidth { get; set; } = 1920f;

        /// <summary>Canvas height in units.</summary>
        public float CanvasHeight { get; set; } = 1080f;

        /// <summary>Where the canvas's left edge actually is, in units. Zero means "not
        /// read, use the margin".</summary>
        public float LeftMargin { get; set; }

        /// <summary>Where the canvas's top edge actually is, in units. Zero means "not
        /// read", and the margin is used.</summary>
        public float TopMargin { get; set; }

        /// <summary>The inventory grid. This is the natural size of the group.</summary>
        public KitVector Inventory { get; set; } = new KitVector(566f, 330f);

        /// <summary>The status column's width. Zero means it is off-screen and ignored.</summary>
        public float StatusWidth { get; set; } = 57f;

        /// <summary>The status column's height.</summary>
        public float StatusHeight { get; set; } = 190f;

        /// <summary>The equipment rows. Zero size means off-screen.</summary>
        public KitVector Equipment { get; set; } = new KitVector(363f, 561f);

        /// <summary>The crafting panel's natural size.</summary>
        public KitVector Crafting { get; set; } = new KitVector(670f, 740f);

        /// <summary>The header strip above the crafting panel.</summary>
        public float HeaderHeight { get; set; } = 146f;

        /// <summary>Narrowest the crafting panel may be shrunk to.</summary>
        public float MinCraftingWidth { get; set; } = KitScreenRules.DefaultMinCraftingWidth;

        /// <summary>Shortest the crafting panel may be shrunk to.</summary>
        public float MinCraftingHeight { get; set; } = KitScreenRules.DefaultMinCraftingHeight;

        /// <summary>Clear of every canvas edge.</summary>
        public float Margin { get; set; } = KitScreenRules.DefaultMargin;

        /// <summary>Between the status column and the equipment rows.</summary>
        public float SideGap { get; set; } = KitScreenRules.DefaultSideGap;

        /// <summary>The gap between the inventory and the columns to its right.</summary>
        /// <remarks>
        /// A negative value falls back to <see cref="SideGap"/>.
        /// </remarks>
        public float InventoryGap { get; set; } = -1f;

        /// <summary>The clearance above the bottom edge, for what is below it.</summary>
        public float BottomClear { get; set; } = KitScreenRules.DefaultBottomClear;
    }
}
