/*
 * Builds short UI labels: a chord becomes its modifier labels followed by its main key label,
 * joined with "+".
 */
using System;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible {
    /// <summary>
    /// Turns a <see cref="HotkeyChord"/> into short text for the UI to show
    /// (e.g. <c>LeftControl</c>, <c>Alpha1</c> -> <c>Ctrl+1</c>).
    /// </summary>
    public static class KeyLabels {
        public static string Short(HotkeyChord chord) {
            if (chord == null || chord.IsNone) return "";
            return string.Join("+", chord.Modifiers.Select(Short).Concat(new[] { Short(chord.Main) }));
        }

        public static string Short(string key) {
            // Only six-character Alpha names lose the prefix, so "Alpha1" becomes "1".
            if (key.StartsWith("Alpha", StringComparison.Ordinal) && key.Length == 6) return key.Substring(5);
            // A side prefix is dropped only for Shift, Alt, Command and Control: "RightControl"
            // gives "Ctrl", while "LeftBracket" is returned whole.
            string side = key.StartsWith("Left", StringComparison.Ordinal) ? key.Substring(4)
                : key.StartsWith("Right", StringComparison.Ordinal) ? key.Substring(5) : "";
            switch (side) {
                case "Shift":
                case "Alt":
                case "Command":
                    return side;
                case "Control":
                    return "Ctrl";
                default:
                    return key;
            }
        }
    }
}
