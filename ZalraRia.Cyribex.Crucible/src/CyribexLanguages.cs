using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>The complete supported language policy.</summary>
    public static class CyribexLanguages
    {
        public const string English = "English";
        /// <summary>Languages in panel order.</summary>
        public static IReadOnlyList<string> Supported { get; } = Array.AsReadOnly(
            new[] { "English", "Korean", "Spanish", "Chinese", "Russian", "French", "German" });

        /// <summary>
        /// Accepts trimmed, case-insensitive exact names; any name starting with
        /// Chinese collapses to one Chinese policy. Anything else is false, with
        /// English as the language.
        /// </summary>
        public static bool TryCanonical(string requested, out string language)
        {
            // English is set before any check, so a false result still leaves a usable language.
            language = English;
            if (string.IsNullOrWhiteSpace(requested)) return false;
            string value = requested.Trim();
            // Any name starting with Chinese, such as a regional variant, maps to the single
            // Chinese policy.
            if (value.StartsWith("Chinese", StringComparison.OrdinalIgnoreCase))
            {
                language = "Chinese";
                return true;
            }
            foreach (string supported in Supported)
                if (string.Equals(supported, value, StringComparison.OrdinalIgnoreCase))
                {
                    // Returns the canonical spelling from Supported, not the caller's casing.
                    language = supported;
                    return true;
                }
            return false;
        }

        public static string Normalize(string requested)
        {
            string language;
            // Unrecognized input always becomes English, never an error.
            return TryCanonical(requested, out language) ? language : English;
        }
    }
}
