/*
 * Holds the translation tables for one product, with English as the reference: every built-in or
 * override table may use only English keys and must keep each key's placeholder set. Writers build
 * a new language map under a lock and swap the volatile reference, then bump Revision, so readers
 * use a snapshot without locking. TranslationOverrideWatcher turns observed override files into
 * apply or clear calls, skipping unchanged content by its SHA-256 hash. OverrideStamps tracks file
 * metadata per slot to detect changes. LocalizationRegistry maps product names to their
 * translations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class ProductTranslations
    {
        /// <summary>
        /// Example: "forge" and "my_tool2" pass, while "Forge", "1x" and "my-tool" fail.
        /// </summary>
        private static readonly Regex ProductShape = new Regex("^[a-z][a-z0-9_]*$", RegexOptions.CultureInvariant);
        private readonly object gate = new object();
        /// <summary>
        /// Tables given at construction, keyed case-insensitively. Overrides are merged over them,
        /// and ClearOverride restores them.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyDictionary<string, string>> builtins = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Built-in English, never replaced by overrides. It is the schema for Validate and the
        /// last fallback in Text.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> english;
        /// <summary>
        /// A published map is never changed afterwards, so a reader holding one reference sees a
        /// consistent set of languages.
        /// </summary>
        private volatile Dictionary<string, IReadOnlyDictionary<string, string>> tables;
        /// <summary>
        /// Counts publishes. It is read through Interlocked so the 64-bit read is atomic on every
        /// platform.
        /// </summary>
        private long revision;
        public string Product { get; }
        public long Revision => Interlocked.Read(ref revision);
        public ProductTranslations(string product, IReadOnlyDictionary<string, string> jsonByLanguage)
            : this(product, ParseAll(jsonByLanguage)) { }
        private ProductTranslations(string product, Dictionary<string, IReadOnlyDictionary<string, string>> parsed)
        {
            if (product == null || !ProductShape.IsMatch(product)) throw new ArgumentException("Invalid product translation namespace.");
            Product = product;
            // English must be found before Validate runs, because Validate checks every table
            // against it.
            if (!parsed.TryGetValue("English", out english)) throw new ArgumentException("English translations are required.");
            // English passes against itself. Other tables fail on a key English lacks or on a
            // different placeholder set. Missing keys are allowed, since Text falls back.
            foreach (var item in parsed) { Validate(item.Value, "built-in " + item.Key); builtins[item.Key] = item.Value; }
            tables = new Dictionary<string, IReadOnlyDictionary<string, string>>(builtins, StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Builds from already-parsed tables, checking key shape and placeholder syntax and copying
        /// each table into a read-only dictionary. Two names that canonicalise to the same language
        /// make Add throw ArgumentException.
        /// </summary>
        public static ProductTranslations FromTables(
            string product,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> tables)
        {
            if (tables == null) throw new ArgumentNullException(nameof(tables));
            var copy = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in tables)
            {
                var strings = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var item in pair.Value)
                {
                    if (!TranslationJson.IsValidKey(item.Key))
                        throw new ArgumentException("Invalid translation key: " + item.Key);
                    try
                    {
                        // The returned set is discarded; the call only checks syntax. Its
                        // FormatException is rethrown as ArgumentException so construction fails
                        // with one exception type.
                        TranslationJson.Placeholders(item.Value
                            ?? throw new ArgumentException("Null translation: " + item.Key));
                    }
                    catch (FormatException error) { throw new ArgumentException(error.Message, error); }
                    strings.Add(item.Key, item.Value);
                }
                copy.Add(Canonical(pair.Key), new ReadOnlyDictionary<string, string>(strings));
            }
            return new ProductTranslations(product, copy);
        }
        private static Dictionary<string, IReadOnlyDictionary<string, string>> ParseAll(IReadOnlyDictionary<string, string> jsonByLanguage)
        {
            if (jsonByLanguage == null) throw new ArgumentNullException(nameof(jsonByLanguage));
            var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in jsonByLanguage)
            {
                // Canonicalising first means two spellings of one language collide here and throw
                // from Add.
                try { result.Add(Canonical(item.Key), TranslationJson.Parse(item.Value)); }
                catch (FormatException error) { throw new ArgumentException("Built-in " + item.Key + " translations: " + error.Message, error); }
            }
            return result;
        }
        private static string Canonical(string language)
        {
            string canonical;
            if (!CyribexLanguages.TryCanonical(language, out canonical)) throw new ArgumentException("Unsupported language: " + language);
            return canonical;
        }
        /// <summary>
        /// ToArray returns a copy, so callers never see later publishes.
        /// </summary>
        public IReadOnlyCollection<string> Languages => tables.Keys.ToArray();
        public IReadOnlyCollection<string> Keys => english.Keys.ToArray();
        public string Token(string key)
        {
            if (!TranslationJson.IsValidKey(key)) throw new ArgumentException("Invalid translation key.");
            // Example: product "forge" and key "title" give "cyribex_forge_title".
            return "cyribex_" + Product + "_" + key;
        }
        /// <summary>
        /// Lookup order: the requested language, then the published English (which may be
        /// overridden), then built-in English, then the key itself. Example: a key missing
        /// everywhere returns the key text, such as "title".
        /// </summary>
        public string Text(string key, string language)
        {
            // One snapshot is read so that both lookups see the same publish.
            var table = tables;
            IReadOnlyDictionary<string, string> selected;
            string text;
            if (table.TryGetValue(CyribexLanguages.Normalize(language), out selected) && selected.TryGetValue(key, out text)) return text;
            if (table.TryGetValue("English", out selected) && selected.TryGetValue(key, out text)) return text;
            string fallback;
            return english.TryGetValue(key, out fallback) ? fallback : key;
        }
        public string Format(string key, string language, params object[] arguments)
        {
            // A placeholder index beyond the supplied arguments makes string.Format throw
            // FormatException.
            return string.Format(CultureInfo.InvariantCulture, Text(key, language), arguments);
        }
        public IReadOnlyDictionary<string, string> Table(string language)
        {
            IReadOnlyDictionary<string, string> table;
            return tables.TryGetValue(CyribexLanguages.Normalize(language), out table)
                ? table : new Dictionary<string, string>();
        }
        /// <summary>
        /// Parsing and validation run outside the lock, and only the merge and publish are
        /// serialised. Override entries win key by key over the built-in table. Example: built-in
        /// {a:"A1", b:"B1"} with override {b:"B2"} publishes {a:"A1", b:"B2"}. Only
        /// ArgumentException and FormatException become false with a message; others propagate.
        /// </summary>
        public bool TryOverride(string language, string json, out string error)
        {
            try
            {
                var canonical = Canonical(language);
                var parsed = TranslationJson.Parse(json);
                Validate(parsed, "override " + canonical);
                lock (gate)
                {
                    var strings = new Dictionary<string, string>(StringComparer.Ordinal);
                    IReadOnlyDictionary<string, string> builtin;
                    if (builtins.TryGetValue(canonical, out builtin)) foreach (var item in builtin) strings[item.Key] = item.Value;
                    foreach (var item in parsed) strings[item.Key] = item.Value;
                    Publish(canonical, new ReadOnlyDictionary<string, string>(strings));
                }
                error = ""; return true;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is FormatException)
            { error = exception.Message; return false; }
        }
        public void ClearOverride(string language)
        {
            var canonical = Canonical(language);
            // A language with a built-in table gets it back; one without is removed, so Text falls
            // back to English.
            lock (gate) { IReadOnlyDictionary<string, string> builtin; Publish(canonical, builtins.TryGetValue(canonical, out builtin) ? builtin : null); }
        }
        /// <summary>
        /// Callers hold gate. Copying the whole map leaves concurrent readers on their old
        /// snapshot; the volatile write publishes the new one before Revision is bumped.
        /// </summary>
        private void Publish(string language, IReadOnlyDictionary<string, string> table)
        {
            var next = new Dictionary<string, IReadOnlyDictionary<string, string>>(tables, StringComparer.OrdinalIgnoreCase);
            if (table == null) next.Remove(language); else next[language] = table;
            tables = next;
            Interlocked.Increment(ref revision);
        }
        /// <summary>
        /// Serialises the built-in English table only, never an override.
        /// </summary>
        public string ExportEnglish() { return TranslationJson.Write(english); }
        private void Validate(IReadOnlyDictionary<string, string> table, string source)
        {
            foreach (var item in table)
            {
                string value; if (!english.TryGetValue(item.Key, out value)) throw new ArgumentException("Unknown translation key in " + source + ": " + item.Key);
                // Comparison is by set, so "{0} of {1}" equals "{1}: {0}" and "{0}" equals "{0}
                // {0}". Alignment and format text are ignored.
                if (!TranslationJson.Placeholders(item.Value).SetEquals(TranslationJson.Placeholders(value)))
                    throw new ArgumentException("Translation placeholders differ in " + source + ": " + item.Key);
            }
        }
    }
    public readonly struct OverrideObservation
    {
        public OverrideOutcome Outcome { get; }
        public string Error { get; }
        /// <summary>
        /// A null error becomes "" so Error is never null.
        /// </summary>
        public OverrideObservation(OverrideOutcome outcome, string error = "") { Outcome = outcome; Error = error ?? ""; }
    }
    public sealed class TranslationOverrideWatcher
    {
        private const string TooLargeMarker = "too-large";
        private readonly ProductTranslations translations;
        /// <summary>
        /// Per canonical language, the last content hash or TooLargeMarker. It decides whether an
        /// observation is new.
        /// </summary>
        private readonly Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public TranslationOverrideWatcher(ProductTranslations translations)
        {
            this.translations = translations ?? throw new ArgumentNullException(nameof(translations));
        }
        /// <summary>
        /// Needs an existence flag and length first, so an absent or oversized file never calls
        /// read. For a present file, the bytes are hashed and compared with the last hash, then
        /// applied through TryOverride.
        /// </summary>
        public OverrideObservation Observe(string language, bool exists, long length, Func<byte[]> read)
        {
            string canonical;
            if (!CyribexLanguages.TryCanonical(language, out canonical)) throw new ArgumentException("Unsupported language: " + language);
            if (!exists)
            {
                // Remove returns false when nothing was recorded, so a file that is absent and was
                // never seen yields Unchanged without clearing.
                if (!seen.Remove(canonical)) return new OverrideObservation(OverrideOutcome.Unchanged);
                translations.ClearOverride(canonical);
                return new OverrideObservation(OverrideOutcome.Cleared);
            }
            if (length > TranslationJson.MaximumBytes)
            {
                // Oversize is reported once and then Unchanged until the file disappears or
                // shrinks.
                if (seen.TryGetValue(canonical, out var current) && current == TooLargeMarker)
                    return new OverrideObservation(OverrideOutcome.Unchanged);
                seen[canonical] = TooLargeMarker;
                return new OverrideObservation(
                    OverrideOutcome.TooLarge,
                    "Translation override exceeds 256 KiB.");
            }

            // A null result is treated as empty bytes, which Parse then rejects.
            var bytes = read() ?? Array.Empty<byte>();
            string fingerprint;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                fingerprint = Convert.ToBase64String(sha.ComputeHash(bytes));
            }
            if (seen.TryGetValue(canonical, out var previous) && previous == fingerprint)
            {
                return new OverrideObservation(OverrideOutcome.Unchanged);
            }
            // The hash is stored before TryOverride, so rejected content is reported once and then
            // Unchanged until its bytes change.
            seen[canonical] = fingerprint;
            // With throwOnInvalidBytes false, invalid UTF-8 is replaced instead of throwing. A
            // decoded leading BOM is trimmed.
            var json = new UTF8Encoding(false, false).GetString(bytes).TrimStart('\uFEFF');
            string error;
            return translations.TryOverride(canonical, json, out error)
                ? new OverrideObservation(OverrideOutcome.Applied)
                : new OverrideObservation(OverrideOutcome.Rejected, error);
        }
    }
    public sealed class OverrideStamps
    {
        /// <summary>
        /// One slot per watched file, indexed by the caller. An index outside 0..count-1 throws.
        /// </summary>
        private readonly (bool Recorded, bool Present, long Length, long WriteTicks)[] last;
        public OverrideStamps(int count) { if (count < 0) throw new ArgumentOutOfRangeException(nameof(count)); last = new (bool, bool, long, long)[count]; }
        public bool Changed(int index, bool exists, long length, long writeTicks)
        {
            // Recorded marks a slot that holds a stamp, so the first call reports a change even for an absent
            // file. The default slot is (false, false, 0, 0), and an absent file records (true,
            // false, 0, 0). Length and ticks are zeroed when absent, so absent reports always
            // compare equal.
            var stamp = (Recorded: true, Present: exists, Length: exists ? length : 0L, WriteTicks: exists ? writeTicks : 0L);
            var previous = last[index];
            if (previous.Recorded == stamp.Recorded && previous.Present == stamp.Present && previous.Length == stamp.Length && previous.WriteTicks == stamp.WriteTicks) return false;
            last[index] = stamp; return true;
        }
        /// <summary>
        /// Resets the slot to its default, so the next Changed call reports true.
        /// </summary>
        public void Forget(int index) { last[index] = default((bool, bool, long, long)); }
    }

    public sealed class LocalizationRegistry
    {
        private readonly object gate = new object();
        private readonly Dictionary<string, ProductTranslations> products = new Dictionary<string, ProductTranslations>(StringComparer.Ordinal);
        public ProductTranslations Register(ProductTranslations translations)
        {
            if (translations == null) throw new ArgumentNullException(nameof(translations));
            lock (gate)
            {
                // Product names are unique per registry; registering a second instance for a name
                // throws instead of replacing.
                if (products.ContainsKey(translations.Product)) throw new InvalidOperationException("Translations already registered: " + translations.Product);
                products.Add(translations.Product, translations);
            }
            return translations;
        }
        public bool TryGet(string product, out ProductTranslations translations) { lock (gate) return products.TryGetValue(product, out translations); }
        public bool Remove(string product) { lock (gate) return products.Remove(product); }
        /// <summary>
        /// An ordinally sorted copy taken under the lock.
        /// </summary>
        public IReadOnlyList<string> Products { get { lock (gate) return products.Keys.OrderBy(p => p, StringComparer.Ordinal).ToArray(); } }
    }
}
