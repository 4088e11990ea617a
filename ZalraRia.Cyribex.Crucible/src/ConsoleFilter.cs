/*
 * Keeps a per-source table of console levels and answers whether a message of a given severity
 * from a source may reach the console. Rules are stored under trimmed, case-insensitive names, and
 * "*" serves as the fallback rule. Set and Remove edit single rules, while Format and Load turn
 * the whole table into one text line and back. When Enabled is false, every message passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    // Screens the in-game console per log source.
    public sealed class ConsoleFilter
    {
        public const string Wildcard = "*";
        private readonly Dictionary<string, ConsoleFilterLevel> rules = new Dictionary<string, ConsoleFilterLevel>(StringComparer.OrdinalIgnoreCase);

        public bool Enabled { get; set; }

        /// <summary>
        /// Returns a copy, so the rules change only through Set, Remove and Load.
        /// </summary>
        public IReadOnlyDictionary<string, ConsoleFilterLevel> Rules =>
            new Dictionary<string, ConsoleFilterLevel>(rules, StringComparer.OrdinalIgnoreCase);

        public ConsoleFilterLevel LevelFor(string source)
        {
            // Looks for the trimmed exact name, then the "*" rule, then falls back to All. For
            // rules {"*"=Error, "Unity Log"=All}, " unity log " gets All, while "Foo" and a null
            // source both get Error.
            return source != null && rules.TryGetValue(source.Trim(), out ConsoleFilterLevel exactLevel)
                ? exactLevel
                : rules.TryGetValue(Wildcard, out ConsoleFilterLevel wildcardLevel) ? wildcardLevel : ConsoleFilterLevel.All;
        }

        public bool Allows(string source, LogSeverity severity)
        {
            if (!Enabled)
            {
                return true;
            }
            switch (LevelFor(source))
            {
                case ConsoleFilterLevel.All:
                    return true;
                case ConsoleFilterLevel.Info:
                    return severity <= LogSeverity.Info;
                case ConsoleFilterLevel.Warning:
                    return severity <= LogSeverity.Warning;
                case ConsoleFilterLevel.Error:
                    return severity == LogSeverity.Error;
                default:
                    // None falls to this branch, as does any value outside the enum, and hides the
                    // message.
                    return false;
            }
        }

        public void Set(string source, ConsoleFilterLevel level)
        {
            LogLevels.ValidateName(source, "log source");
            if (!Enum.IsDefined(typeof(ConsoleFilterLevel), level))
            {
                throw new ArgumentException("Unknown filter level.", nameof(level));
            }
            // The name is trimmed before storing, so " Foo " and "foo" replace the same rule.
            rules[source.Trim()] = level;
        }

        public bool Remove(string source)
        {
            return source != null && rules.Remove(source.Trim());
        }

        public string Format()
        {
            // Lists the wildcard first, then the other names ignoring case, joined with ';', e.g.
            // "*=Error;Unity Log=All". Entries splits on ';', so Load can read this back.
            return string.Join(";", rules.OrderBy(r => r.Key == Wildcard ? 0 : 1).ThenBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
                .Select(r => $"{r.Key}={r.Value}"));
        }

        // Returns the entries that were not used.
        public IReadOnlyList<string> Load(string text)
        {
            // Parses into a separate table before clearing the rules, so an empty or all-bad text
            // leaves no rules at all. A later entry with the same name wins.
            List<string> bad = new List<string>();
            Dictionary<string, ConsoleFilterLevel> parsed = new Dictionary<string, ConsoleFilterLevel>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in LogLevels.Entries(text))
            {
                int sep = entry.IndexOf('=');
                string name = sep > 0 ? entry.Substring(0, sep).Trim() : "";
                // Entries such as "Foo" (no '='), "=Error" (no name) or "Foo=loud" (unknown level)
                // are returned as written.
                if (sep <= 0 || name.Length == 0 || name.Length > 128
                    || !TryParseLevel(entry.Substring(sep + 1), out ConsoleFilterLevel level))
                {
                    bad.Add(entry);
                    continue;
                }
                parsed[name] = level;
            }
            rules.Clear();
            foreach (var e in parsed)
            {
                rules[e.Key] = e.Value;
            }
            return bad;
        }

        public static bool TryParseLevel(string text, out ConsoleFilterLevel level)
        {
            // Accepts "off" for None and otherwise any enum name, ignoring case and outer spaces.
            // On failure, level is All and the result is false.
            string word = text?.Trim() ?? "";
            level = ConsoleFilterLevel.All;
            if (string.Equals(word, "off", StringComparison.OrdinalIgnoreCase))
            {
                level = ConsoleFilterLevel.None;
                return true;
            }
            foreach (ConsoleFilterLevel candidate in Enum.GetValues(typeof(ConsoleFilterLevel)).Cast<ConsoleFilterLevel>())
            {
                if (string.Equals(word, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    level = candidate;
                    return true;
                }
            }
            return false;
        }
    }
}
