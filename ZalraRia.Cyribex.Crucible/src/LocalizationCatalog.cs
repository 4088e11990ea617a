using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Immutable product-token translation table with English fallback.
    /// </summary>
    public sealed class LocalizationCatalog
    {
        private readonly string product;

        /// <summary>Table per language, keyed without the product prefix.</summary>
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Tables { get; }

        /// <summary>Creates a catalog for <paramref name="product"/> (ASCII snake_case) with English as fallback.</summary>
        public LocalizationCatalog(string product,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> tables)
        {
            if (product == null || !Regex.IsMatch(product, "^[a-z][a-z0-9_]*$"))
                throw new ArgumentException("Invalid product token namespace.");
            // English must exist because Text indexes it without a check.
            if (tables == null || !tables.ContainsKey("English"))
                throw new ArgumentException("English fallback is required.");
            this.product = product;
            // Language names match case-insensitively, while keys within a table match ordinally.
            var copy = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var language in tables)
            {
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var row in language.Value)
                {
                    // Called only to validate the key shape; the result is discarded.
                    Token(row.Key);
                    // Add throws on duplicate keys, and null translations are refused.
                    values.Add(row.Key, row.Value ?? throw new ArgumentException("Null translation."));
                }
                copy.Add(language.Key, new ReadOnlyDictionary<string, string>(values));
            }
            Tables = new ReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>(copy);
        }

        /// <summary>Returns the full product token for <paramref name="key"/> (ASCII snake_case).</summary>
        public string Token(string key)
        {
            if (key == null || !Regex.IsMatch(key, "^[a-z][a-z0-9_]*$"))
                throw new ArgumentException("Invalid translation key.");
            // Example: product "inv", key "open" gives "cyribex_inv_open".
            return "cyribex_" + product + "_" + key;
        }

        /// <summary>
        /// Translation of <paramref name="key"/> in <paramref name="language"/>, falling
        /// back to English's row, falling back to the key itself.
        /// </summary>
        public string Text(string key, string language)
        {
            IReadOnlyDictionary<string, string> values;
            string value;
            // An unknown language falls through to English rather than failing.
            if (Tables.TryGetValue(language, out values) && values.TryGetValue(key, out value)) return value;
            // A key missing from English too returns the bare key itself, not its token.
            return Tables["English"].TryGetValue(key, out value) ? value : key;
        }
    }
}
