using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// A keyboard chord read from a shortcut's saved text, such as "F + LeftAlt + LeftControl"
    /// or "None": the first key is the main key, the rest are held with it. Key names are the
    /// engine's key-code names, held as strings.
    /// </summary>
    public sealed class HotkeyChord
    {
        public static HotkeyChord None { get; } = new HotkeyChord("None", Array.Empty<string>());

        public string Main { get; }
        public IReadOnlyList<string> Modifiers { get; }
        public bool IsNone => Main == "None";

        private HotkeyChord(string main, string[] modifiers)
        {
            Main = main;
            Modifiers = Array.AsReadOnly(modifiers);
        }

        /// <summary>False for empty text, an unknown key name, or a key named twice.</summary>
        public static bool TryParse(string text, out HotkeyChord chord)
        {
            chord = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] keys = text.Split('+').Select(k => k.Trim()).ToArray();
            if (keys.Length == 1 && keys[0] == "None") { chord = None; return true; }
            if (keys.Any(k => !KeyNames.Contains(k)) || keys.Distinct(StringComparer.Ordinal).Count() != keys.Length) return false;
            chord = new HotkeyChord(keys[0], keys.Skip(1).ToArray());
            return true;
        }

        private static readonly HashSet<string> KeyNames = BuildKeyNames();

        private static HashSet<string> BuildKeyNames()
        {
            var names = new HashSet<string>(StringComparer.Ordinal)
            {
                "Backspace", "Delete", "Tab", "Clear", "Return", "Pause", "Escape", "Space",
                "KeypadPeriod", "KeypadDivide", "KeypadMultiply", "KeypadMinus", "KeypadPlus", "KeypadEnter", "KeypadEquals",
                "UpArrow", "DownArrow", "RightArrow", "LeftArrow", "Insert", "Home", "End", "PageUp", "PageDown",
                "Exclaim", "DoubleQuote", "Hash", "Dollar", "Percent", "Ampersand", "Quote", "LeftParen", "RightParen",
                "Asterisk", "Plus", "Comma", "Minus", "Period", "Slash", "Colon", "Semicolon", "Less", "Equals",
                "Greater", "Question", "At", "LeftBracket", "Backslash", "RightBracket", "Caret", "Underscore",
                "BackQuote", "LeftCurlyBracket", "Pipe", "RightCurlyBracket", "Tilde",
                "Numlock", "CapsLock", "ScrollLock", "RightShift", "LeftShift", "RightControl", "LeftControl",
                "RightAlt", "LeftAlt", "RightCommand", "RightApple", "LeftCommand", "LeftApple", "LeftWindows",
                "RightWindows", "AltGr", "Help", "Print", "SysReq", "Break", "Menu",
            };
            for (int i = 0; i <= 9; i++) { names.Add("Alpha" + i); names.Add("Keypad" + i); }
            for (int i = 1; i <= 15; i++) names.Add("F" + i);
            for (char c = 'A'; c <= 'Z'; c++) names.Add(c.ToString());
            for (int i = 0; i <= 6; i++) names.Add("Mouse" + i);
            for (int i = 0; i <= 19; i++)
            {
                names.Add("JoystickButton" + i);
                for (int pad = 1; pad <= 8; pad++) names.Add("Joystick" + pad + "Button" + i);
            }
            return names;
        }
    }
}
