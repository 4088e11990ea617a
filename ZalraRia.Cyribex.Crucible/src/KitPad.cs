using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// What a pad button does to an open panel. A button is an action, not a movement
    /// direction: B is menu back everywhere, confirm is activation, and a D-pad button
    /// may move focus.
    /// </summary>
    public enum KitPadAction
    {
        /// <summary>Changes nothing (bumpers, triggers, analog sticks, meta keys).</summary>
        None,
        /// <summary>A: click or toggle the focused control in place.</summary>
        Activate,
        /// <summary>B by default: close the panel without activating anything.</summary>
        Close,
        /// <summary>D-pad or arrows: move focus to a neighbour.</summary>
        Move
    }

    /// <summary>
    /// How a panel is driven by a pad: what each button means, and where focus goes.
    /// </summary>
    public static class KitPad
    {
        /// <summary>Meaning of a button. Buttons not listed here mean nothing to a panel.</summary>
        public static KitPadAction ActionOf(PadButton button)
        {
            // Only the four D-pad buttons and A and B carry a meaning; every other button,
            // including any added to the enum later, falls to None.
            switch (button)
            {
                case PadButton.DPadUp:
                case PadButton.DPadDown:
                case PadButton.DPadLeft:
                case PadButton.DPadRight:
                    return KitPadAction.Move;

                case PadButton.A:
                    return KitPadAction.Activate;

                case PadButton.B:
                    return KitPadAction.Close;

                default:
                    return KitPadAction.None;
            }
        }

        /// <summary>
        /// Where a D-pad press on the focused control leads. Pure: the caller moves the
        /// focus to what this returns.
        /// </summary>
        public static GridCell Next(
            GridNavigator navigator,
            GridCell from,
            PadButton button)
        {
            // A press that is not a move leaves focus where it is, so A or B can be passed in
            // without the caller filtering first.
            if (ActionOf(button) != KitPadAction.Move)
            {
                return from;
            }

            // The navigator decides what lies in that direction, including what happens at a grid
            // edge.
            return navigator.Move(from, GamepadMap.Direction(button));
        }

        /// <summary>
        /// The cell to focus when the panel opens, or null when there is nothing to
        /// land on.
        /// </summary>
        public static GridCell? Start(GridNavigator navigator)
        {
            // Null when the navigator has no cell to offer; the caller must not assume an empty
            // panel still has a focus.
            return navigator.First();
        }

        /// <summary>
        /// Every button a panel polls, in one place, so a new control never shadows one.
        /// </summary>
        public static IReadOnlyList<PadButton> Polled { get; } = new ReadOnlyCollection<PadButton>(
            new[]
            {
                PadButton.DPadUp, PadButton.DPadDown, PadButton.DPadLeft, PadButton.DPadRight,
                PadButton.A, PadButton.B
            });
    }
}
