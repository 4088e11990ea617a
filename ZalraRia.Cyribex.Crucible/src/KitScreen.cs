using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The application's single screen layout. Every crafting-dock panel registers
    /// here and asks this plan where it belongs, so the panels cannot disagree about
    /// how much room the inventory needs and leave it clipped.
    /// </summary>
    public static class KitScreen
    {
        /// <summary>The shared registry.</summary>
        public static KitScreenRegistry Registry { get; } = new KitScreenRegistry();

        /// <summary>Registers a panel against a band of the crafting screen.</summary>
        public static IDisposable Register(
            string id,
            KitRegion region,
            int order,
            Func<KitVector> size,
            Action<KitRect> place,
            Func<bool> visible = null,
            Action hide = null)
        {
            // visible and hide are optional here: no visible hook means always shown, and no hide
            // hook means hiding only updates the registry's own state.
            return Registry.Register(id, region, order, size, place, visible, hide);
        }

        /// <summary>Reports what a region actually fills, measured from its rects.
        /// See <see cref="KitScreenRegistry.Report"/>.</summary>
        public static void Report(KitRegion region, KitVector size)
        {
            // A non-finite or negative size is dropped by the registry, without an error.
            Registry.Report(region, size);
        }
    }
}
