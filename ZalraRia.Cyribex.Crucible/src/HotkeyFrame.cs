using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible {
    /// <summary>
    /// One frame's keyboard, captured: the keys pressed this frame, the keys
    /// held, and whether the player was typing.
    /// </summary>
    public sealed class HotkeyFrame {
        private readonly HashSet<string> down;
        private readonly HashSet<string> held;

        /// The game had a text field focused when the frame was captured.
        public bool Typing { get; }

        public HotkeyFrame(IEnumerable<string> down, IEnumerable<string> held, bool typing) {
            // Keys match case-insensitively, and null sequences count as no keys.
            this.down = new HashSet<string>(down ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            this.held = new HashSet<string>(held ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Typing travels with the frame, so rules evaluated on it refuse to fire while a field
            // has focus.
            Typing = typing;
        }

        public bool Down(string key) => down.Contains(key);
        public bool Held(string key) => held.Contains(key);
    }
}
