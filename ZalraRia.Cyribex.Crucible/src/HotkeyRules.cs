using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible {
    /// <summary>
    /// Pure rules for evaluating mod keyboard chords.
    /// </summary>
    public static class HotkeyRules {
        public static IReadOnlyList<string> ModifierKeys { get; } = Array.AsReadOnly(new[] {
            "LeftShift", "RightShift", "LeftControl", "RightControl", "LeftAlt", "RightAlt",
        });

        /// <summary>
        /// Whether a key is a modifier, which must also agree in the game's view.
        /// Any other key passes on its own.
        /// </summary>
        public static bool ReadsThroughGame(string key) => key != null && ModifierKeys.Contains(key);

        /// <summary>
        /// Whether <paramref name="key"/> is held: modifiers must be held in the game's view
        /// (<paramref name="gameHeld"/>) and in Unity's (<paramref name="unityHeld"/>), any
        /// other key in Unity's alone.
        /// </summary>
        public static bool KeyHeld(string key, bool gameHeld, bool unityHeld)
            => key != null && (ReadsThroughGame(key) ? gameHeld && unityHeld : unityHeld);

        public static bool Pressed(HotkeyChord chord, HotkeyFrame frame) =>
            Pressed(chord, frame.Typing, frame.Down, frame.Held);

        public static bool Held(HotkeyChord chord, HotkeyFrame frame) =>
            Held(chord, frame.Typing, frame.Held);

        /// <summary>
        /// True the frame the chord becomes fully held: the main key was pressed
        /// this frame, the modifiers already are, and no other modifier key is.
        /// Never while typing.
        /// </summary>
        public static bool Pressed(HotkeyChord chord, bool typing, Func<string, bool> isDown,
            Func<string, bool> isHeld) {
            // Typing blocks every chord, checked before any key is read.
            if (chord == null || chord.IsNone || typing) return false;
            if (!isDown(chord.Main)) return false;
            foreach (string m in chord.Modifiers) if (!isHeld(m)) return false;
            // Any modifier outside the chord vetoes it, so Ctrl+1 does not fire while Shift is
            // also held.
            foreach (string m in ModifierKeys) {
                // The main key is exempt, so a chord whose main key is itself a modifier is not
                // vetoed by it.
                if (m == chord.Main || Contains(chord.Modifiers, m)) continue;
                if (isHeld(m)) return false;
            }
            return true;
        }

        /// <summary>
        /// True while the chord's main key and all its modifiers are held.
        /// Never while typing.
        /// </summary>
        public static bool Held(HotkeyChord chord, bool typing, Func<string, bool> isHeld) {
            if (chord == null || chord.IsNone || typing) return false;
            // Unlike Pressed, extra held modifiers do not stop Held.
            if (!isHeld(chord.Main)) return false;
            foreach (string m in chord.Modifiers) if (!isHeld(m)) return false;
            return true;
        }

        /// <summary>
        /// Every key a frame source must capture for the given chords: the main
        /// key and modifiers of each, plus all modifier keys, sorted. Null chords
        /// and None are skipped.
        /// </summary>
        public static IReadOnlyList<string> KeysToPoll(IEnumerable<HotkeyChord> chords) {
            // All modifiers are always polled because Pressed checks every one of them for its
            // veto.
            var keys = new SortedSet<string>(ModifierKeys, StringComparer.Ordinal);
            foreach (HotkeyChord chord in chords) {
                if (chord == null || chord.IsNone) continue;
                keys.Add(chord.Main);
                foreach (string modifier in chord.Modifiers) keys.Add(modifier);
            }
            // Ordinal sort gives a stable order regardless of the input order or duplicates.
            return keys.ToArray();
        }

        private static bool Contains(IReadOnlyList<string> list, string value) {
            for (int i = 0; i < list.Count; i++) if (list[i] == value) return true;
            return false;
        }
    }
}
