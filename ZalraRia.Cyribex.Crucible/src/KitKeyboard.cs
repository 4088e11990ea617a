namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// When the produced text fields rely on the Steam keyboard over the host's
    /// own typing capture: a desktop player already holds a keyboard, while a
    /// field with no keyboard at all on a pad is unusable without it.
    /// </summary>
    public static class KitKeyboard
    {
        /// <summary>
        /// What should happen when a field fires its opener: the Steam
        /// keyboard where it opened, otherwise focus for a keyboard player, or
        /// neither for a gamepad player because nothing can type there at all.
        /// </summary>
        public static KitKeyboardOutcome Decide(bool gamepad, bool keyboardOpened)
        {
            if (keyboardOpened)
            {
                return KitKeyboardOutcome.SteamKeyboard;
            }

            // A gamepad with no Steam keyboard gets neither outcome, so the field is not focused.
            return gamepad ? KitKeyboardOutcome.Unavailable : KitKeyboardOutcome.Focused;
        }
    }
}
