namespace ZalraRia.Cyribex.Crucible {
    /// <summary>
    /// Whether the mod may act on the keyboard, given what the game and the
    /// player's screen show.
    ///
    /// While the player is typing nothing acts. While a menu is up, only
    /// global actions act. While another window or game UI is up, everything
    /// but a <see cref="InputContext.MirroredKey"/> acts.
    /// </summary>
    public static class InputGate {
        /// Why the keyboard is blocked, strongest first, or
        /// <see cref="InputBlock.None"/>. Null facts read as no block.
        public static InputBlock Reason(InputFacts facts) {
            if (facts == null) return InputBlock.None;
            // Checks run strongest first, so typing wins over an open menu and a menu over a mod
            // window.
            if (facts.Typing) return InputBlock.Typing;
            if (facts.MenuVisible) return InputBlock.Menu;
            if (facts.ModWindowOpen) return InputBlock.ModWindow;
            if (facts.InventoryVisible || facts.OtherGameUiVisible) return InputBlock.GameUi;
            return InputBlock.None;
        }

        public static bool Allows(InputFacts facts, InputContext context) {
            switch (Reason(facts)) {
                case InputBlock.None: return true;
                case InputBlock.Typing: return false;
                // Under a menu only global actions pass.
                case InputBlock.Menu:
                    return context == InputContext.Global;
                // ModWindow and GameUi both land here, letting everything through except mirrored
                // keys.
                default: return context != InputContext.MirroredKey;
            }
        }
    }
}
