using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The placement rules for the crafting screen, as pure geometry.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One scale is used for the whole screen, so no two parts can be torn apart.
    /// </para>
    /// <para>
    /// Nothing here reads Unity. The caller measures and feeds the numbers in, which
    /// is what makes the placement testable without a running game.
    /// </para>
    /// </remarks>
    public static class KitScreenRules
    {
        /// <summary>Clearance from the canvas edges.</summary>
        public const float DefaultMargin = 16f;

        /// <summary>
        /// The gap between the status column and the equipment rows.
        /// </summary>
        public const float DefaultSideGap = 4f;

        /// <summary>The gap between elements inside a column, and between the header
        /// and the crafting panel.</summary>
        public const float DefaultGap = 4f;

        /// <summary>The gap between the inventory group and the crafting panel.</summary>
        public const float DefaultCraftGap = 16f;

        /// <summary>The clearance above the bottom edge.</summary>
        public const float DefaultBottomClear = 70f;

        /// <summary>Smallest scale. Below it the screen does not fit: it is left at
        /// 0.5 and allowed to clip rather than become unreadable.</summary>
        public const float DefaultMinScale = 0.5f;

        /// <summary>The narrowest the crafting group is allowed to be shrunk to.</summary>
        public const float DefaultMinCraftingWidth = 360f;

        /// <summary>The shortest the crafting group is allowed to be shrunk to.</summary>
        public const float DefaultMinCraftingHeight = 300f;

        /// <summary>
        /// The narrowest the dock may be for anything to be placed in it at all.
        /// </summary>
        public const float MinDockWidth = 120f;

        /// <summary>The shortest the dock may be for anything to be placed in it.</summary>
        public const float MinDockHeight = 40f;

        /// <summary>
        /// Widest the dock is when it stands beside the inventory.
        /// </summary>
        public const float BesideDockWidth = 420f;

        /// <summary>Reads a positive value, or the fallback. NaN and 0 both fail the
        /// test, so an unmeasured size falls back instead of producing NaN geometry.</summary>
        private static float Pos(float value, float fallback)
        {
            // A zero, negative or non-finite value is replaced by the fallback.
            return KitMapRules.Finite(value) && value > 0f ? value : fallback;
        }

        /// <summary>An unmeasured size is zero, not negative.</summary>
        private static float NonNegative(float value)
        {
            // Negative and non-finite values both become 0, so an absent part takes no room.
            return KitMapRules.Finite(value) && value > 0f ? value : 0f;
        }

        /// <summary>Keeps a vector finite: one NaN component would make every rect and
        /// every scale NaN, and the plan must never produce NaN geometry.</summary>
        private static KitVector Size(KitVector value)
        {
            return new KitVector(NonNegative(value.X), NonNegative(value.Y));
        }

        /// <summary>
        /// Places every region and answers with the scale they all share.
        /// </summary>
        public static KitScreenPlan Plan(KitScreenInput input)
        {
            // An unmeasured size is zero and contributes nothing.
            float canvasWidth = Pos(input.CanvasWidth, 1920f);
            float canvasHeight = Pos(input.CanvasHeight, 1080f);

            // Caps the margin at a quarter of the shorter canvas side, so margins on opposite
            // sides can never take up the whole canvas.
            float margin = KitMath.Min(NonNegative(input.Margin), KitMath.Min(canvasWidth, canvasHeight) / 4f);
            float sideGap = NonNegative(input.SideGap);
            float craftGap = DefaultCraftGap;
            float gap = DefaultGap;
            // Capped at a third of the height, so the crafting band always keeps some vertical
            // room.
            float bottomClear = KitMath.Min(NonNegative(input.BottomClear), canvasHeight / 3f);

            // A measured edge is used when there is one, capped to a quarter of the
            // canvas; otherwise the plain margin.
            float leftMargin =
                input.LeftMargin > 0f && KitMapRules.Finite(input.LeftMargin)
                    ? KitMath.Min(input.LeftMargin, canvasWidth / 4f)
                    : margin;
            float topMargin =
                input.TopMargin > 0f && KitMapRules.Finite(input.TopMargin)
                    ? KitMath.Min(input.TopMargin, canvasHeight / 4f)
                    : margin;
            KitVector inventorySize = Size(input.Inventory);
            float statusWidth = NonNegative(input.StatusWidth);
            // Status height counts only when there is a status width, so a stale height does not
            // affect the vertical scale.
            float statusHeight = statusWidth > 0f ? NonNegative(input.StatusHeight) : 0f;
            KitVector equipmentSize = Size(input.Equipment);

            // An equipment size with one zero side is treated as absent altogether.
            if (equipmentSize.X <= 0f || equipmentSize.Y <= 0f)
            {
                equipmentSize = KitVector.Zero;
            }

            float headerHeight = NonNegative(input.HeaderHeight);

            float minWidth = Pos(input.MinCraftingWidth, DefaultMinCraftingWidth);
            float minHeight = Pos(input.MinCraftingHeight, DefaultMinCraftingHeight);
            // The crafting width never goes below the minimum, even when the input reports
            // something smaller.
            float craftingWidth = KitMath.Max(minWidth, Pos(input.Crafting.X, minWidth));

            // Zero is a valid gap here; only negative or non-finite values fall back to the side
            // gap.
            float inventoryGap = KitMapRules.Finite(input.InventoryGap) && input.InventoryGap >= 0f
                ? input.InventoryGap
                : sideGap;

            // The inventory gap applies once any column is present, and the side gap only when
            // both columns are.
            float between =
                (statusWidth > 0f || equipmentSize.X > 0f ? inventoryGap : 0f)
                + (statusWidth > 0f && equipmentSize.X > 0f ? sideGap : 0f);

            float rowWidth = inventorySize.X + statusWidth + equipmentSize.X;

            float stacked = KitMath.Max(
                inventorySize.Y,
                KitMath.Max(statusHeight, equipmentSize.Y));

            float scale = 1f;

            if (rowWidth + minWidth > 0f)
            {
                // Gaps and margins do not scale, so only the region widths are divided: 1920 - 16
                // - 16 - 16 - 8 = 1864 over 566 + 57 + 363 + 360 = 1346 gives a scale above 1, so
                // the scale stays 1.
                scale = KitMath.Min(
                    scale,
                    (canvasWidth - leftMargin - margin - craftGap - between) / (rowWidth + minWidth));
            }

            if (stacked > 0f)
            {
                // The tallest of inventory, status and equipment has to fit between the top and
                // bottom margins.
                scale = KitMath.Min(scale, (canvasHeight - topMargin - margin) / stacked);
            }

            if (headerHeight + gap + minHeight > 0f)
            {
                // The header, the gap and the minimum crafting height have to fit above the bottom
                // clearance.
                scale = KitMath.Min(
                    scale,
                    (canvasHeight - topMargin - bottomClear) / (headerHeight + gap + minHeight));
            }

            // Computed before the clamp, so a screen that needs a scale below 0.5 reports false
            // even though it is then drawn at 0.5.
            bool fits = scale >= DefaultMinScale - 0.0001f;

            // A NaN scale becomes 0.5, and the result always lies in 0.5..1.
            scale = KitMath.Clamp(
                KitMapRules.Finite(scale) ? scale : DefaultMinScale,
                DefaultMinScale,
                1f);

            Dictionary<KitRegion, KitRect> rects = new Dictionary<KitRegion, KitRect>();

            // Rects grow upward from this line: y is measured bottom-up, and each region's bottom
            // edge is its top minus its height.
            float bottom = canvasHeight - topMargin;
            float left = leftMargin;

            rects[KitRegion.Inventory] = Clip(
                new KitRect(left, bottom - inventorySize.Y * scale, inventorySize.X * scale, inventorySize.Y * scale),
                canvasWidth,
                canvasHeight);

            left += inventorySize.X * scale;

            bool firstColumn = true;

            if (statusWidth > 0f)
            {
                left += inventoryGap;
                firstColumn = false;

                rects[KitRegion.Status] = Clip(
                    new KitRect(left, bottom - statusHeight * scale, statusWidth * scale, statusHeight * scale),
                    canvasWidth,
                    canvasHeight);

                left += statusWidth * scale;
            }
            else
            {
                // An absent column still gets an empty rect at the cursor, so Dock can read it
                // without a missing key.
                rects[KitRegion.Status] = new KitRect(left, bottom, 0f, 0f);
            }

            if (equipmentSize.X > 0f)
            {
                // Equipment follows the inventory gap when status is absent, and the side gap when
                // status stands before it.
                left += firstColumn ? inventoryGap : sideGap;

                rects[KitRegion.Equipment] = Clip(
                    new KitRect(left, bottom - equipmentSize.Y * scale, equipmentSize.X * scale, equipmentSize.Y * scale),
                    canvasWidth,
                    canvasHeight);

                left += equipmentSize.X * scale;
            }
            else
            {
                rects[KitRegion.Equipment] = new KitRect(left, bottom, 0f, 0f);
            }

            float groupRight = left;

            // The crafting group takes the free space right of the group, up to its
            // natural width, anchored to the canvas's right margin.
            float craftingTargetWidth = KitMath.Max(minWidth * scale, craftingWidth * scale);
            // Can be negative when the group overruns; the header width below is floored at zero.
            float free =
                canvasWidth - margin - (groupRight + craftGap);

            float headerWidth =
                KitMath.Min(
                    KitMath.Max(0f, free),
                    craftingTargetWidth);

            // Anchored to the right margin, so any shortfall shows up as a narrower crafting
            // panel, never as overlap on the right.
            float right = canvasWidth - margin - headerWidth;

            // Capped so the header alone can never push past the bottom clearance.
            float scaledHeaderHeight = KitMath.Min(headerHeight * scale, canvasHeight - topMargin - bottomClear);

            rects[KitRegion.Header] = Clip(new KitRect(right, bottom - scaledHeaderHeight, headerWidth, scaledHeaderHeight), canvasWidth, canvasHeight);

            // The gap is taken only when there is a header; with no header the crafting panel
            // starts at the top line.
            float craftTop = bottom - scaledHeaderHeight - (scaledHeaderHeight > 0f ? gap : 0f);

            rects[KitRegion.Crafting] = Clip(
                new KitRect(right, bottomClear, headerWidth, KitMath.Max(0f, craftTop - bottomClear)),
                canvasWidth,
                canvasHeight);

            // The limit is the crafting group's left edge less the craft gap, so a dock beside the
            // inventory never reaches the crafting group.
            rects[KitRegion.Extras] = Dock(
                rects,
                groupRight,
                right - craftGap,
                bottom,
                bottomClear,
                canvasWidth,
                canvasHeight,
                statusWidth > 0f,
                equipmentSize.X > 0f);

            return new KitScreenPlan(rects, scale, fits, canvasWidth, canvasHeight);
        }

        /// <summary>
        /// The band for the extra panels: under the status column and equipment rows
        /// when either is on screen, otherwise beside the inventory. Empty when it
        /// would be too small to use.
        /// </summary>
        private static KitRect Dock(
            Dictionary<KitRegion, KitRect> rects,
            float groupRight,
            float limitRight,
            float top,
            float bottom,
            float canvasWidth,
            float canvasHeight,
            bool status,
            bool equipment)
        {
            // Plan writes Inventory, Status and Equipment before calling this, so these lookups
            // always find their keys.
            KitRect inventory = rects[KitRegion.Inventory];

            if (status || equipment)
            {
                KitRect flank = rects[KitRegion.Status];
                KitRect wing = rects[KitRegion.Equipment];

                // Spans the columns right of the inventory, and stops just under the
                // lower of them.
                float flankLeft = status ? flank.XMin : wing.XMin;
                float flankRight = equipment ? wing.XMax : flank.XMax;
                float flankTop = top;

                if (status)
                {
                    flankTop = KitMath.Min(flankTop, flank.YMin);
                }

                if (equipment)
                {
                    flankTop = KitMath.Min(flankTop, wing.YMin);
                }

                // Leaves 4 units between the lowest column and the dock.
                float slotTop = flankTop - 4f;

                float slotWidth = flankRight - flankLeft;
                float slotHeight = slotTop - bottom;

                // A dock too small to use is returned empty at its corner, so every flowed panel
                // is then hidden.
                if (slotWidth < MinDockWidth || slotHeight < MinDockHeight)
                {
                    return new KitRect(
                        KitMath.Clamp(flankLeft, 0f, canvasWidth),
                        KitMath.Clamp(slotTop, 0f, canvasHeight),
                        0f,
                        0f);
                }

                return Clip(
                    new KitRect(flankLeft, bottom, slotWidth, slotHeight),
                    canvasWidth,
                    canvasHeight);
            }

            // Beside the inventory, at most BesideDockWidth wide and never past the
            // crafting group.
            float dockLeft = inventory.XMax + DefaultGap;
            float dockRight = KitMath.Min(dockLeft + BesideDockWidth, limitRight);

            // Negative when the crafting group starts left of the dock; the minimum-width test
            // then leaves the dock empty.
            float width = dockRight - dockLeft;
            float height = top - bottom;

            if (width < MinDockWidth || height < MinDockHeight)
            {
                return new KitRect(
                    KitMath.Clamp(dockLeft, 0f, canvasWidth),
                    KitMath.Clamp(top, 0f, canvasHeight),
                    0f,
                    0f);
            }

            return Clip(new KitRect(dockLeft, bottom, width, height), canvasWidth, canvasHeight);
        }

        /// <summary>Keeps a rect on the canvas, so an inverted or overhanging rect never
        /// propagates downstream.</summary>
        private static KitRect Clip(KitRect rect, float canvasWidth, float canvasHeight)
        {
            float minX = KitMath.Clamp(rect.XMin, 0f, canvasWidth);
            float minY = KitMath.Clamp(rect.YMin, 0f, canvasHeight);
            float maxX = KitMath.Clamp(rect.XMax, 0f, canvasWidth);
            float maxY = KitMath.Clamp(rect.YMax, 0f, canvasHeight);

            // The max keeps the rect from inverting when it lies entirely off one side of the
            // canvas.
            return KitRect.MinMax(minX, minY, KitMath.Max(minX, maxX), KitMath.Max(minY, maxY));
        }
    }
}
