/*
 * Registers a product's translation tables with Jotunn's localization manager and answers lookups
 * against them. The constructor adds one CustomLocalization to the manager, then fills it with
 * every table, turning each key into a token through LocalizationCatalog. Text looks in the
 * requested language, then English, then returns the bare key. Dispose clears the same tokens
 * again.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// One CyriBex localization registration. Texts remain available if a game
    /// language setting contains an unexpected value.
    /// </summary>
    public sealed class CyribexLocalization : IDisposable
    {
        private readonly LocalizationCatalog catalog;
        private readonly CustomLocalization localization;
        private bool disposed;

        private CyribexLocalization(BepInPlugin metadata, string product,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> tables)
        {
            catalog = new LocalizationCatalog(product, tables);
            localization = new CustomLocalization(metadata);
            LocalizationManager.Instance.AddLocalization(localization);
            foreach (var table in catalog.Tables)
                foreach (var text in table.Value)
                {
                    // Both values go into locals because AddTranslation takes them by ref, and
                    // neither a foreach variable nor a method result can be passed by ref.
                    var schema = table.Key;
                    var token = catalog.Token(text.Key);
                    localization.AddTranslation(ref schema, ref token, text.Value);
                }
        }

        public static CyribexLocalization Register(BepInPlugin metadata, string product,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> tables) => new CyribexLocalization(metadata, product, tables);

        public string Text(string key, string language)
        {
            if (disposed) throw new ObjectDisposedException(nameof(CyribexLocalization));
            var token = catalog.Token(key);
            // Lookup order: requested language, then English, then the key itself; a key absent
            // from both, such as "$missing", comes back unchanged.
            var values = localization.GetTranslations(ref language);
            if (values != null && values.TryGetValue(token, out var localized))
                return localized;
            var english = "English";
            var fallback = localization.GetTranslations(ref english);
            return fallback != null && fallback.TryGetValue(token, out localized) ? localized : key;
        }

        public string Token(string key) => catalog.Token(key);

        public void Dispose()
        {
            // A second Dispose is a no-op, but Text afterwards throws; the CustomLocalization
            // stays registered and only its tokens are cleared.
            if (disposed) return;
            disposed = true;
            foreach (var table in catalog.Tables)
                foreach (var entry in table.Value)
                {
                    var schema = table.Key;
                    var token = catalog.Token(entry.Key);
                    localization.ClearToken(ref schema, ref token);
                }
        }
    }
}
