using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Pure behaviour of the produced controls: classifying clicks, cycling a
    /// one-of-a-multistate index, and reflecting state in appearance. Keeping
    /// it out of the base game is what lets it be tested without a running
    /// game.
    /// </summary>
    public static class KitClicks
    {
        // Scroll, either direction, beyond this is one notch however firmly
        // the device reports it.
        private const float WheelEpsilon = 1e-5f;

        /// <summary>What the modifier keys select on a tile.</summary>
        public static KitClickKind Of(bool shift, bool ctrl)
        {
            // Ctrl is checked first, so Ctrl with Shift counts as Ctrl.
            if (ctrl)
            {
                return KitClickKind.Ctrl;
            }

            if (shift)
            {
                return KitClickKind.Shift;
            }

            return KitClickKind.Plain;
        }

        /// <summary>
        /// One notch stepping a one-of-a-multistate: +1, -1, or 0. Crucible
        /// steps every control one state per notch, including the sort control,
        /// and the multistate modulo cycles either way.
        /// </summary>
        public static int Wheel(float delta)
        {
            // Any magnitude beyond the epsilon counts as one notch, so 0.1 and 3 both step once.
            if (delta > WheelEpsilon)
            {
                return 1;
            }

            if (delta < -WheelEpsilon)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>Next index through a modulo cycle of <paramref name="count"/> results.</summary>
        public static int Cycle(int index, int count, bool backward)
        {
            if (count <= 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            // Normalise rather than trust the incoming index: the widget may
            // hand back whatever stale value the bound target held.
            int current = ((index % count) + count) % count;

            if (backward)
            {
                // Adding count before subtracting keeps the value non-negative, so 0 steps back to
                // count - 1.
                return (current + count - 1) % count;
            }

            return (current + 1) % count;
        }

        /// <summary>
        /// On-state of a two-state toggle: lit when active, unlit when not.
        /// </summary>
        public static KitTabVisual Toggle(bool on, bool usable)
        {
            return KitControls.Tab(on, usable);
        }
    }
}
