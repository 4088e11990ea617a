/*
 * Holds a global verbosity plus per-product overrides, and decides through LogLevels.Shows whether
 * a message of a given severity from a product is written. Every change made through this class
 * raises Revision, so comparing two readings tells whether anything changed in between.
 * FormatOverrides and LoadOverrides turn the override table into one comma-separated line and
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    // Decides whether anything is written at all, per product.
    public sealed class LogPolicy
    {
        private readonly Dictionary<string, LogVerbosity> overrides = new Dictionary<string, LogVerbosity>(StringComparer.OrdinalIgnoreCase);
        private LogVerbosity level;

        public LogVerbosity Level
        {
            get => level;
            set
            {
                if (!Enum.IsDefined(typeof(LogVerbosity), value))
                {
                    throw new ArgumentException("Unknown log level.", nameof(value));
                }
                // Setting the same level again leaves Revision unchanged.
                if (level != value)
                {
                    level = value;
                    Revision++;
                }
            }
        }

        public long Revision { get; private set; }

        /// <summary>
        /// Returns a copy, so the table changes only through this class.
        /// </summary>
        public IReadOnlyDictionary<string, LogVerbosity> Overrides =>
            new Dictionary<string, LogVerbosity>(overrides, StringComparer.OrdinalIgnoreCase);

        public LogVerbosity LevelFor(string product)
        {
            // An override for the trimmed name, compared ignoring case, wins; otherwise the global
            // level applies.
            return product != null && overrides.TryGetValue(product.Trim(), out LogVerbosity v) ? v : level;
        }

        public bool Allows(string product, LogSeverity severity)
        {
            return LogLevels.Shows(LevelFor(product), severity);
        }

        public void SetOverride(string product, LogVerbosity verbosity)
        {
            LogLevels.ValidateName(product, "product");
            if (!Enum.IsDefined(typeof(LogVerbosity), verbosity))
            {
                throw new ArgumentException("Unknown log level.", nameof(verbosity));
            }
            overrides[product.Trim()] = verbosity;
            // Raises Revision even when the same value is stored again.
            Revision++;
        }

        public bool ClearOverride(string product)
        {
            // Revision changes only when an override was actually removed.
            if (product == null || !overrides.Remove(product.Trim()))
            {
                return false;
            }
            Revision++;
            return true;
        }

        public string FormatOverrides()
        {
            return string.Join(",", overrides.OrderBy(o => o.Key, StringComparer.OrdinalIgnoreCase)
                .Select(o => $"{o.Key}={o.Value}"));
        }

        // Returns the entries that were not used, so one bad entry never
        // cancels the others.
        public IReadOnlyList<string> LoadOverrides(string text)
        {
            List<string> bad = new List<string>();
            Dictionary<string, LogVerbosity> parsed = new Dictionary<string, LogVerbosity>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in LogLevels.Entries(text))
            {
                int sep = entry.IndexOf('=');
                string name = sep > 0 ? entry.Substring(0, sep).Trim() : "";
                // Entries such as "Foo=loud" (unknown word) and "=Debug" (no name) land here as
                // written.
                if (sep <= 0 || name.Length == 0 || name.Length > 128
                    || !LogLevels.TryParse(entry.Substring(sep + 1), out LogVerbosity v))
                {
                    bad.Add(entry);
                    continue;
                }
                parsed[name] = v;
            }
            // All overrides are replaced, so an empty text clears them, and Revision rises even
            // when nothing differs.
            overrides.Clear();
            foreach (var e in parsed)
            {
                overrides[e.Key] = e.Value;
            }
            Revision++;
            return bad;
        }
    }
}
