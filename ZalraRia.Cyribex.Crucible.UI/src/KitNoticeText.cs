/*
 * Fits notice text into at most two lines using a width function supplied by the caller, and gives
 * card and text box heights for a line count. Fit returns text unchanged when it is a single line
 * that fits. Otherwise it splits on whitespace, fills lines greedily and cuts words that are too
 * wide into character fragments. If that yields more than two lines, it keeps the first and
 * ellipsizes the rest into the second. Unusable measurements fall back to length times font size.
 */
using System;
using System.Collections.Generic;
namespace ZalraRia.Cyribex.Crucible.UI {
    public readonly struct KitNoticeLineFit {
        public KitNoticeLineFit(string text, int lines, bool ellipsis) {
            Text = text ?? "";
            Lines = lines < 1 ? 1 : lines;
            Ellipsis = ellipsis;
        }
        public string Text { get; }
        public int Lines { get; }
        public bool Ellipsis { get; }
    }
    public static class KitNoticeText {
        public const int MaxLines = 2;
        public const float FontSize = 16f;
        public const float OneLineCard = 46f;
        public const float OneLineBox = 32f;
        public const float LineBox = 20f;
        public const float VerticalPad = 14f;
        const string Dots = "...";
        /// <summary>Card height for a measured line count.</summary>
        public static float CardHeight(int lines) => lines > 1 ? VerticalPad + Math.Max(1, lines) * LineBox : OneLineCard;
        public static float TextBoxHeight(int lines) => lines > 1 ? Math.Max(1, lines) * LineBox : OneLineBox;
        /// <summary>Wraps by measured width into at most two lines; text that fits one line is kept as is, overflow ellipsizes the second line.</summary>
        public static KitNoticeLineFit Fit(string text, float width, float fontSize, Func<string, float> widthOf) {
            if (widthOf == null) throw new ArgumentNullException(nameof(widthOf));
            // Null or empty text yields one empty line.
            if (string.IsNullOrEmpty(text)) return new KitNoticeLineFit("", 1, false);
            if (width < 1f) width = 1f;
            // fontSize matters only to the fallback width estimate.
            if (fontSize < 1f) fontSize = FontSize;
            // Text containing a newline never takes this shortcut; its newlines become spaces once
            // rewrapped.
            if (text.IndexOf('\n') < 0 && Width(text, widthOf, fontSize) <= width) return new KitNoticeLineFit(text, 1, false);
            var lines = new List<string>(4);
            string current = "";
            foreach (string word in Words(text)) AppendWord(lines, ref current, word, width, fontSize, widthOf);
            if (current.Length > 0) lines.Add(current);
            if (lines.Count == 0) return new KitNoticeLineFit("", 1, false);
            if (lines.Count <= 2) return new KitNoticeLineFit(string.Join("\n", lines), lines.Count, false);
            // Rest joins the words with single spaces and strips the first line from the front;
            // this also works when that line is a fragment of a cut word.
            string rest = Rest(text, lines[0]);
            return new KitNoticeLineFit(lines[0] + "\n" + Ellipsize(rest, width, fontSize, widthOf), 2, true);
        }
        static float Width(string text, Func<string, float> widthOf, float fontSize) {
            if (string.IsNullOrEmpty(text)) return 0f;
            float measured = widthOf(text);
            // NaN, infinite or negative measurements become text length times font size.
            return float.IsNaN(measured) || float.IsInfinity(measured) || measured < 0f ? text.Length * fontSize : measured;
        }
        static string Rest(string text, string first) {
            string trimmed = string.Join(" ", Words(text));
            return trimmed.StartsWith(first, StringComparison.Ordinal) ? trimmed.Substring(first.Length).TrimStart() : trimmed;
        }
        static string Ellipsize(string text, float width, float fontSize, Func<string, float> widthOf) {
            if (string.IsNullOrEmpty(text)) return Dots;
            if (Width(text, widthOf, fontSize) <= width) return text;
            float dotWidth = Width(Dots, widthOf, fontSize);
            float letter = width - dotWidth;
            // If the room left after the dots cannot hold an "n", the dots are returned alone if
            // they fit, else nothing.
            if (letter < Width("n", widthOf, fontSize)) return Width(Dots, widthOf, fontSize) <= width ? Dots : "";
            string shown = "";
            foreach (string word in Words(text)) {
                // Only a too-wide first word is cut by characters, keeping at least one; a later
                // one ends the line.
                if (Width(word, widthOf, fontSize) > letter) {
                    if (shown.Length > 0) break;
                    int n = 1;
                    while (n < word.Length && Width(word.Substring(0, n + 1), widthOf, fontSize) <= letter) n++;
                    shown = word.Substring(0, n);
                    break;
                }
                string candidate = shown.Length == 0 ? word : shown + " " + word;
                // Stops at the first word that would push past the room left for the dots.
                if (Width(candidate, widthOf, fontSize) > letter) break;
                shown = candidate;
            }
            return shown + Dots;
        }
        static void AppendWord(List<string> lines, ref string current, string word, float width, float fontSize, Func<string, float> widthOf) {
            // A word wider than the line flushes the current line and is cut into fragments as
            // wide as fit, each at least one character. The last fragment stays current so
            // following words can join it.
            if (Width(word, widthOf, fontSize) > width) {
                if (current.Length > 0) { lines.Add(current); current = ""; }
                int start = 0;
                while (start < word.Length) {
                    int n = 1;
                    while (start + n < word.Length && Width(word.Substring(start, n + 1), widthOf, fontSize) <= width) n++;
                    string fragment = word.Substring(start, n);
                    start += n;
                    if (start < word.Length) lines.Add(fragment); else current = fragment;
                }
                return;
            }
            if (current.Length == 0) { current = word; return; }
            string candidate = current + " " + word;
            // Greedy: a word joins the current line if the joined text fits, else it starts a new
            // line.
            if (Width(candidate, widthOf, fontSize) <= width) { current = candidate; return; }
            lines.Add(current);
            current = word;
        }
        static List<string> Words(string text) {
            var words = new List<string>(8);
            int i = 0;
            while (i < text.Length) {
                while (i < text.Length && (text[i] == ' ' || text[i] == '\n' || text[i] == '\r' || text[i] == '\t')) i++;
                if (i >= text.Length) break;
                int start = i;
                while (i < text.Length && text[i] != ' ' && text[i] != '\n' && text[i] != '\r' && text[i] != '\t') i++;
                words.Add(text.Substring(start, i - start));
            }
            return words;
        }
    }
}
