using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// One panel waiting to be placed in the dock.
    /// </summary>
    public readonly struct KitDockItem
    {
        /// <summary>Size in canvas units at full scale.</summary>
        public KitVector Size { get; }

        /// <summary>A stable identity, carried into the panel's slot.</summary>
        public string Id { get; }

        /// <summary>Extra margin the panel keeps, in canvas units at full scale. Zero
        /// unless the caller set one.</summary>
        public float Frame { get; }

        /// <summary>An item with no extra margin.</summary>
        public KitDockItem(string id, KitVector size)
        {
            Id = id;
            Size = size;
            Frame = 0f;
        }

        /// <summary>An item with an extra margin.</summary>
        public KitDockItem(string id, KitVector size, float frame)
        {
            Id = id;
            Size = size;
            Frame = frame;
        }
    }

    /// <summary>
    /// Where one dock item landed, or that it was left out.
    /// </summary>
    public readonly struct KitDockSlot
    {
        /// <summary>The item's own key, carried across so a caller can match it.</summary>
        public string Id { get; }

        /// <summary>Where the panel belongs. When <see cref="Shown"/> is false this is an
        /// empty rect at the dock's top-left corner.</summary>
        public KitRect Rect { get; }

        /// <summary>False when the panel has no usable size or does not fit: it is
        /// hidden rather than drawn outside the dock.</summary>
        public bool Shown { get; }

        /// <inheritdoc cref="KitDockSlot"/>
        public KitDockSlot(string id, KitRect rect, bool shown)
        {
            Id = id;
            Rect = rect;
            Shown = shown;
        }
    }

    /// <summary>
    /// Pure flow placement for the dock's band: wraps a row when the next panel would
    /// not fit, drops a panel that would not fit the band at all.
    /// </summary>
    public static class KitDock
    {
        /// <summary>Flows items into a dock, from the top-left to the right, wrapping
        /// downward. Panels wider than the dock are narrowed to it; panels that cannot
        /// fit are hidden.</summary>
        public static IReadOnlyList<KitDockSlot> Flow(KitRect dock, IReadOnlyList<KitDockItem> items, float gap)
        {
            // A new list on every call; the other overload lets a per-frame caller reuse one list.
            List<KitDockSlot> slots = new List<KitDockSlot>(items.Count);

            Flow(dock, items, gap, slots);

            return slots;
        }

        /// <summary>Flows items into a dock, writing into a list the caller reuses.</summary>
        public static void Flow(KitRect dock, IReadOnlyList<KitDockItem> items, float gap, List<KitDockSlot> slots)
        {
            // The caller's list is emptied first, so whatever it held before is lost.
            slots.Clear();

            // A negative or non-finite gap becomes zero instead of pulling panels together.
            float step = KitMapRules.Finite(gap) && gap > 0f
                ? gap
                : 0f;

            float left = dock.XMin;
            // Flow starts at the dock's top edge and moves down, the same bottom-up y the plan
            // uses.
            float cursor = dock.YMax;
            float band = 0f;

            for (int i = 0; i < items.Count; i++)
            {
                KitDockItem item = items[i];

                float width = item.Size.X;
                float height = item.Size.Y;

                // A panel with no usable size, or any panel in an empty dock, gets a hidden slot
                // so each item still has exactly one slot in order.
                if (!KitMapRules.Finite(width)
                    || !KitMapRules.Finite(height)
                    || width <= 0f
                    || height <= 0f
                    || dock.Width <= 0f
                    || dock.Height <= 0f)
                {
                    slots.Add(new KitDockSlot(item.Id, new KitRect(dock.XMin, dock.YMax, 0f, 0f), false));
                    continue;
                }

                // A panel wider than the dock is narrowed to it and keeps its height.
                width = KitMath.Min(width, dock.Width);

                // Wraps only when the row already holds a panel, so a full-width panel starts a
                // new row instead of looping; the 0.001 tolerance absorbs float rounding.
                if (left > dock.XMin + 0.001f
                    && left + width > dock.XMax + 0.001f)
                {
                    // Moves down by the tallest panel in the finished row plus the gap.
                    cursor -= band + step;
                    left = dock.XMin;
                    band = 0f;
                }

                // A panel that would run past the bottom is hidden, but the cursor stays, so a
                // shorter panel after it may still fit.
                if (cursor - height < dock.YMin - 0.001f)
                {
                    slots.Add(new KitDockSlot(item.Id, new KitRect(dock.XMin, dock.YMax, 0f, 0f), false));
                    continue;
                }

                slots.Add(new KitDockSlot(item.Id, new KitRect(left, cursor - height, width, height), true));

                left += width + step;
                band = KitMath.Max(band, height);
            }
        }
    }
}
