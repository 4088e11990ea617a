using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Skips recomputing the plan when the inputs have not changed.
    /// </summary>
    /// <remarks>
    /// The plan is a dozen float divisions, so doing it every frame would not be
    /// expensive. Reusing it anyway makes "nothing moved this frame" a structural
    /// guarantee rather than an accident of the values coming out equal.
    /// </remarks>
    public sealed class KitScreenPlanner
    {
        private readonly KitScreenInput last = new KitScreenInput();
        private KitScreenPlan plan;

        /// <summary>Returns the plan for these inputs, reusing the last one when the
        /// inputs are identical.</summary>
        /// <remarks>
        /// Compared field by field because <see cref="KitScreenInput"/> is mutable: a
        /// caller refilling one input in place would otherwise compare against itself.
        /// </remarks>
        public KitScreenPlan Plan(KitScreenInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            // The first call always computes, since there is no plan yet; after that the stored
            // input is compared, not the caller's object.
            if (plan != null && Same(input, last))
            {
                return plan;
            }

            plan = KitScreenRules.Plan(input);

            // Copies the values instead of keeping a reference, so a caller changing the input in
            // place still triggers a recompute.
            Copy(input, last);

            return plan;
        }

        /// <summary>Drops the stored plan so the next call recomputes unconditionally.</summary>
        public void Reset()
        {
            // Only the plan is dropped; the stored input stays, and the null plan alone forces the
            // next call to recompute.
            plan = null;
        }

        private static bool Same(KitScreenInput a, KitScreenInput b)
        {
            // Exact float comparison: a NaN field never equals itself, so an input with a NaN is
            // recomputed on every call.
            return a.CanvasWidth == b.CanvasWidth
                && a.CanvasHeight == b.CanvasHeight
                && a.Inventory == b.Inventory
                && a.StatusWidth == b.StatusWidth
                && a.StatusHeight == b.StatusHeight
                && a.Equipment == b.Equipment
                && a.Crafting == b.Crafting
                && a.HeaderHeight == b.HeaderHeight
                && a.MinCraftingWidth == b.MinCraftingWidth
                && a.MinCraftingHeight == b.MinCraftingHeight
                && a.Margin == b.Margin
                && a.LeftMargin == b.LeftMargin
                && a.TopMargin == b.TopMargin
                && a.SideGap == b.SideGap
                && a.InventoryGap == b.InventoryGap
                && a.BottomClear == b.BottomClear;
        }

        private static void Copy(KitScreenInput from, KitScreenInput to)
        {
            to.CanvasWidth = from.CanvasWidth;
            to.CanvasHeight = from.CanvasHeight;
            to.Inventory = from.Inventory;
            to.StatusWidth = from.StatusWidth;
            to.StatusHeight = from.StatusHeight;
            to.Equipment = from.Equipment;
            to.Crafting = from.Crafting;
            to.HeaderHeight = from.HeaderHeight;
            to.MinCraftingWidth = from.MinCraftingWidth;
            to.MinCraftingHeight = from.MinCraftingHeight;
            to.Margin = from.Margin;
            to.LeftMargin = from.LeftMargin;
            to.TopMargin = from.TopMargin;
            to.SideGap = from.SideGap;
            to.InventoryGap = from.InventoryGap;
            to.BottomClear = from.BottomClear;
        }
    }
}
