/*
 * Reads and writes the translation file format: a JSON object holding exactly an integer "schema",
 * which must be 1, and a "strings" object of key to string. A small Reader accepts only this shape
 * (strings, unsigned integers and the two objects), not general JSON. Parse enforces size, key
 * shape, key count, value length and placeholder syntax. Write emits keys in sorted order,
 * indented, in a form Parse reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalraRia.Cyribex.Crucible
{
    public static class TranslationJson
    {
        public const int MaximumBytes = 256 * 1024;
        public const int MaximumKeys = 4096;
        public const int MaximumValueLength = 4096;
        /// <summary>
        /// Keys are 1 to 128 characters, starting with a lowercase letter. Example:
        /// "cfg_audio__volume_name".
        /// </summary>
        private static readonly Regex KeyShape = new Regex("^[a-z][a-z0-9_]{0,127}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Thirty-two empty strings, so placeholders {0} to {31} format and {32} or higher throws
        /// and is rejected.
        /// </summary>
        private static readonly object[] PlaceholderArguments = Enumerable.Range(0, 32).Select(i => (object)"").ToArray();

        public static bool IsValidKey(string key) { return key != null && KeyShape.IsMatch(key); }
        public static IReadOnlyDictionary<string, string> Parse(string json)
        {
            // A null input is reported with the same size message.
            if (json == null || json.Length > MaximumBytes) throw new FormatException("Translation file exceeds 256 KiB.");
            var reader = new Reader(json.TrimStart('\uFEFF'));
            int? schema = null;
            Dictionary<string, string> strings = null;
            reader.Expect('{');
            if (!reader.TryConsume('}'))
            {
                do
                {
                    var name = reader.String();
                    reader.Expect(':');
                    // Each property may appear once, in either order. A repeated or unknown name
                    // throws.
                    if (name == "schema" && schema == null) schema = reader.Integer();
                    else if (name == "strings" && strings == null) strings = Strings(reader);
                    else throw new FormatException("Unsupported translation schema property: " + name);
                } while (reader.TryConsume(','));
            }
            reader.Expect('}'); reader.End();
            // Both properties are required, and schema must equal 1 exactly.
            if (schema != 1 || strings == null) throw new FormatException("Unsupported translation schema.");
            return strings;
        }
        private static Dictionary<string, string> Strings(Reader reader)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            reader.Expect('{');
            if (reader.TryConsume('}')) return result;
            do
            {
                var key = reader.String();
                reader.Expect(':');
                if (!IsValidKey(key)) throw new FormatException("Invalid translation key: " + key);
                if (result.ContainsKey(key)) throw new FormatException("Duplicate translation key: " + key);
                // Checked before adding, so 4096 keys are accepted and the 4097th throws.
                if (result.Count >= MaximumKeys) throw new FormatException("Too many translation keys.");
                var value = reader.String();
                if (value.Length > MaximumValueLength) throw new FormatException("Translation value too long: " + key);
                Placeholders(value);
                result.Add(key, value);
            } while (reader.TryConsume(','));
            reader.Expect('}');
            return result;
        }
        /// <summary>
        /// string.Format first checks syntax: balanced braces, escaped {{ and }}, and indexes below
        /// 32. Escaped braces are then removed and the index digits collected. Example: "{0:N2} of
        /// {1,5} {{x}}" gives {"0", "1"}.
        /// </summary>
        public static ISet<string> Placeholders(string text)
        {
            try { string.Format(CultureInfo.InvariantCulture, text, PlaceholderArguments); }
            catch (FormatException) { throw new FormatException("Invalid placeholder syntax: " + text); }
            var masked = text.Replace("{{", "").Replace("}}", "");
            return new HashSet<string>(Regex.Matches(masked, "\\{(\\d+)(?:[^{}]*)\\}")
                .Cast<Match>().Select(m => m.Groups[1].Value), StringComparer.Ordinal);
        }
        /// <summary>
        /// Sorting by ordinal key makes the output stable. An empty table writes "strings": {} on
        /// one line.
        /// </summary>
        public static string Write(IReadOnlyDictionary<string, string> strings)
        {
            var builder = new StringBuilder();
            builder.Append("{\n  \"schema\": 1,\n  \"strings\": {");
            var first = true;
            foreach (var item in strings.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                builder.Append(first ? "\n" : ",\n"); first = false;
                builder.Append("    "); Quote(builder, item.Key); builder.Append(": "); Quote(builder, item.Value);
            }
            builder.Append(first ? "}\n}\n" : "\n  }\n}\n");
            return builder.ToString();
        }
        private static void Quote(StringBuilder builder, string value)
        {
            builder.Append('"');
            foreach (var c in value)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default: if (c < 0x20) builder.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture)); else builder.Append(c); break;
                }
            }
            builder.Append('"');
        }
        private sealed class Reader
        {
            private readonly string text; private int position;
            public Reader(string text) { this.text = text; }
            /// <summary>
            /// Only the four JSON whitespace characters are skipped.
            /// </summary>
            private void Skip() { while (position < text.Length && (text[position] == ' ' || text[position] == '\t' || text[position] == '\n' || text[position] == '\r')) position++; }
            public bool TryConsume(char c) { Skip(); if (position < text.Length && text[position] == c) { position++; return true; } return false; }
            public void Expect(char c) { if (!TryConsume(c)) throw new FormatException("Expected '" + c + "' at offset " + position + "."); }
            public void End() { Skip(); if (position != text.Length) throw new FormatException("Unexpected content after translation object."); }
            /// <summary>
            /// Digits only, with no sign. A value too large for int fails TryParse and throws
            /// FormatException.
            /// </summary>
            public int Integer()
            {
                Skip(); var start = position;
                while (position < text.Length && char.IsDigit(text[position])) position++;
                int value;
                if (start == position || !int.TryParse(text.Substring(start, position - start), NumberStyles.None, CultureInfo.InvariantCulture, out value)) throw new FormatException("Expected integer schema.");
                return value;
            }
            public string String()
            {
                // Decodes a quoted string with JSON escapes. An unescaped control character, a bad
                // escape or a missing closing quote throws.
                Skip(); if (position >= text.Length || text[position] != '"') throw new FormatException("Expected string at offset " + position + ".");
                position++; var builder = new StringBuilder();
                while (true)
                {
                    if (position >= text.Length) throw new FormatException("Unterminated string.");
                    var c = text[position++];
                    if (c == '"') return builder.ToString();
                    if (c < 0x20) throw new FormatException("Control character in string.");
                    if (c != '\\') { builder.Append(c); continue; }
                    if (position >= text.Length) throw new FormatException("Unterminated escape.");
                    var escaped = text[position++];
                    switch (escaped)
                    {
                        case '"': builder.Append('"'); break;
                        case '\\': builder.Append('\\'); break;
                        case '/': builder.Append('/'); break;
                        case 'b': builder.Append('\b'); break;
                        case 'f': builder.Append('\f'); break;
                        case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break;
                        case 't': builder.Append('\t'); break;
                        case 'u':
                            int code;
                            if (position + 4 > text.Length || !int.TryParse(text.Substring(position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) throw new FormatException("Invalid unicode escape.");
                            builder.Append((char)code); position += 4; break;
                        default: throw new FormatException("Invalid escape '\\" + escaped + "'.");
                    }
                }
            }
        }
    }
}
