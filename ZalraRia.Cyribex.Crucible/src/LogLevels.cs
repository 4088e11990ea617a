/*
 * Holds the shared rules for log verbosity. It decides which severities a verbosity lets through
 * and how a word becomes a verbosity. It also checks names and splits the key=value lists used by
 * LogPolicy and ConsoleFilter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    // One place that decides what a verbosity word means and whether a severity
    // passes it.
    public static class LogLevels
    {
        // A severity is shown only when the verbosity is at or above its tier.
        public static bool Shows(LogVerbosity verbosity, LogSeverity severity)
        {
            // Errors and warnings pass even at Quiet. The other tiers rely on the enum order of
            // LogVerbosity, so Info needs Normal or higher.
            switch (severity)
            {
                case LogSeverity.Error:
                case LogSeverity.Warning:
                    return true;
                case LogSeverity.Info:
                    return verbosity >= LogVerbosity.Normal;
                case LogSeverity.Verbose:
                    return verbosity >= LogVerbosity.Verbose;
                case LogSeverity.Debug:
                    return verbosity >= LogVerbosity.Debug;
                default:
                    return false;
            }
        }

        public static bool TryParse(string text, out LogVerbosity verbosity)
        {
            verbosity = LogVerbosity.Quiet;
            string word = text?.Trim() ?? "";
            // "trace" is an alias for Debug. Any other word must equal an enum name, ignoring
            // case; on failure, verbosity stays Quiet.
            if (string.Equals(word, "trace", StringComparison.OrdinalIgnoreCase))
            {
                verbosity = LogVerbosity.Debug;
                return true;
            }
            foreach (LogVerbosity candidate in Enum.GetValues(typeof(LogVerbosity)).Cast<LogVerbosity>())
            {
                if (string.Equals(word, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    verbosity = candidate;
                    return true;
                }
            }
            return false;
        }

        internal static void ValidateName(string name, string what)
        {
            // Rejects '=', ',' and ';', which separate entries and key=value pairs in the saved
            // text, plus line breaks and NUL.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || name.IndexOfAny(new[] { '=', ',', ';', '\r', '\n', '\0' }) >= 0)
            {
                throw new ArgumentException($"Invalid {what} name.", nameof(name));
            }
        }

        internal static IEnumerable<string> Entries(string text)
        {
            // Null reads as empty. Each piece is trimmed and blank pieces are dropped, so "a=1;,
            // b=2" yields "a=1" and "b=2".
            return (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim()).Where(e => e.Length > 0);
        }
    }
}
