namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Pad buttons as the game names them, and the D-pad as grid steps (up is row -1).
    /// </summary>
    public static class GamepadMap
    {
        /// <summary>The unit step of a D-pad button; any other button does not move.</summary>
        public static GridCell Direction(PadButton button)
        {
            switch (button)
            {
                case PadButton.DPadUp: return new GridCell(0, -1);
                case PadButton.DPadDown: return new GridCell(0, 1);
                case PadButton.DPadLeft: return new GridCell(-1, 0);
                case PadButton.DPadRight: return new GridCell(1, 0);
                default: return new GridCell(0, 0);
            }
        }

        /// <summary>The game's input-button name for a pad button.</summary>
        public static string ZInputName(PadButton button)
        {
            switch (button)
            {
                case PadButton.A: return "JoyButtonA";
                case PadButton.B: return "JoyButtonB";
                case PadButton.X: return "JoyButtonX";
                case PadButton.Y: return "JoyButtonY";
                case PadButton.LeftBumper: return "JoyLBumper";
                case PadButton.RightBumper: return "JoyRBumper";
                case PadButton.LeftTrigger: return "JoyLTrigger";
                case PadButton.RightTrigger: return "JoyRTrigger";
                case PadButton.Back: return "JoyBack";
                case PadButton.Start: return "JoyStart";
                case PadButton.LeftStick: return "JoyLStick";
                case PadButton.RightStick: return "JoyRStick";
                case PadButton.DPadUp: return "JoyDPadUp";
                case PadButton.DPadDown: return "JoyDPadDown";
                case PadButton.DPadLeft: return "JoyDPadLeft";
                default: return "JoyDPadRight";
            }
        }
    }
}
