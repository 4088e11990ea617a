namespace ZalraRia.Cyribex.Crucible {
    /// <summary>
    /// Booleans describing what the player may be doing with the keyboard,
    /// read from the game and from the mod's own windows.
    /// </summary>
    public sealed class InputFacts {
        /// The game's chat field has the keyboard.
        public bool ChatFocused { get; set; }
        /// The game's console is open.
        public bool ConsoleVisible { get; set; }
        /// A text-entry element is visible.
        public bool TextInputVisible { get; set; }
        /// An input field is selected.
        public bool InputFieldSelected { get; set; }
        /// <summary>
        /// The menu, mod window and game UI flags never count as typing; they only narrow what may
        /// act.
        /// </summary>
        public bool TypingWindowOpen { get; set; }
        public bool ModWindowOpen { get; set; }
        public bool MenuVisible { get; set; }
        public bool InventoryVisible { get; set; }
        public bool OtherGameUiVisible { get; set; }

        /// <summary>
        /// Any one of these five facts counts as typing and blocks all keyboard action.
        /// </summary>
        public bool Typing =>
            ChatFocused || ConsoleVisible || TextInputVisible || InputFieldSelected || TypingWindowOpen;

        public InputFacts() { }
    }
}
