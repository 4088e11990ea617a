using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Registers one product-owned string table, watches per-language override files
    /// and mirrors the resulting table into Jotunn.
    /// </summary>
    [SuppressMessage(
        "Design",
        "CA1001",
        Justification = "Dispose removes Cyribex' mirror from the shared Jotunn singleton.")]
    public sealed class CyribexTranslations : IDisposable
    {
        /// <summary>Bounds the background scan to about one poll every two seconds.</summary>
        private const float PollSeconds = 2f;

        private readonly string pluginGuid;

        /// <summary>Registered translation table.</summary>
        public ProductTranslations Translations => translations;

        /// <summary>Directory where this product should place language override files.</summary>
        public string OverridesDirectory { get; }

        private readonly ProductTranslations translations;
        private readonly HashSet<(string Language, string Token)> mirrored =
            new HashSet<(string Language, string Token)>();
        private readonly TranslationOverrideWatcher watcher;
        private readonly CustomLocalization jotunn;
        private readonly ManualLogSource? log;
        private long mirroredRevision = -1;

        /// <summary>
        /// Public language: "Auto" follows the game; any other value is normalised
        /// as a language name.
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1056",
            Justification = "Product configuration documents and persists language as a string.")]
        public string LanguageSetting { get; set; } = "Auto";

        private readonly Dictionary<int, string> readProblems = new Dictionary<int, string>();
        private float nextPoll;
        private bool disposed;
        private string[]? overridePaths;
        private OverrideStamps? stamps;
        private Task<List<Scan>>? pending;

        private CyribexTranslations(
            BepInPlugin metadata,
            ProductTranslations translations,
            string? overridesDirectory,
            ManualLogSource? log)
        {
            // Registration happens first, so a failure in any later step must undo it before the
            // exception escapes.
            this.translations = Registry.Register(translations);
            pluginGuid = metadata?.GUID ?? "";
            try
            {
                this.log = log;
                watcher = new TranslationOverrideWatcher(translations);
                OverridesDirectory = overridesDirectory
                    ?? Path.Combine(Paths.ConfigPath, "Cyribex", translations.Product, "localization");
                jotunn = new CustomLocalization(metadata);
                LocalizationManager.Instance.AddLocalization(jotunn);
                Mirror();
                SettingTranslations.Add(pluginGuid, translations);
            }
            catch
            {
                // Undo the registry entry so the same product can be registered again after a
                // failed construction.
                Registry.Remove(translations.Product);
                throw;
            }
        }

        /// <summary>Creates a product-owned translation table.</summary>
        public static CyribexTranslations Register(
            BepInPlugin metadata,
            ProductTranslations translations,
            string? overridesDirectory = null,
            ManualLogSource? log = null)
        {
#pragma warning disable CA2000 // The returned product owner is disposed by the caller.
            return new CyribexTranslations(metadata, translations, overridesDirectory, log);
#pragma warning restore CA2000
        }

        /// <summary>Registers the supported language files found in a built-in directory.</summary>
        public static CyribexTranslations Register(
            BepInPlugin metadata,
            string product,
            string builtinDirectory,
            string? overridesDirectory = null,
            ManualLogSource? log = null)
        {
            var tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only languages in the supported list are loaded; a missing file simply leaves that
            // language out of the table.
            foreach (string language in CyribexLanguages.Supported)
            {
                string path = Path.Combine(builtinDirectory, language + ".json");
                if (File.Exists(path))
                {
                    // Add throws on a duplicate name, but the comparer is case-insensitive and
                    // each supported language is visited once.
                    tables.Add(language, File.ReadAllText(path));
                }
            }
            return Register(
                metadata,
                new ProductTranslations(product, tables),
                overridesDirectory,
                log);
        }

        /// <summary>Process registry from which all translation ownerships are discovered.</summary>
        public static LocalizationRegistry Registry { get; } = new LocalizationRegistry();

        /// <summary>Resolves the game's class once after assembly publication.</summary>
        internal static readonly ResolveOnce<Type?> LocalizationType =
            new ResolveOnce<Type?>(() => AccessTools.TypeByName("Localization"));

        /// <summary>Resolves its static instance once after assembly publication.</summary>
        private static readonly ResolveOnce<FieldInfo?> LocalizationInstance =
            new ResolveOnce<FieldInfo?>(() =>
            {
                // Resolved lazily, so a game type that is absent yields null and every dependent
                // lookup stays null instead of throwing.
                Type? type = LocalizationType.Get();
                return type == null ? null : AccessTools.Field(type, "m_instance");
            });

        /// <summary>Resolves its selected-language method once after assembly publication.</summary>
        private static readonly ResolveOnce<MethodInfo?> SelectedLanguage =
            new ResolveOnce<MethodInfo?>(() =>
            {
                Type? type = LocalizationType.Get();
                return type == null ? null : AccessTools.Method(type, "GetSelectedLanguage");
            });

        /// <summary>Resolves the game's selected language, or null when it is unavailable.</summary>
        public static string? GameLanguage()
        {
            Type? type = LocalizationType.Get();
            // Each step short-circuits to null, so before the game's localisation exists this
            // returns the normalised form of null.
            object? instance = type == null ? null : LocalizationInstance.Get()?.GetValue(null);
            object? selected = instance == null ? null : SelectedLanguage.Get()?.Invoke(instance, null);
            return CyribexLanguages.Normalize(selected?.ToString());
        }

        /// <summary>Resolves the selected public language.</summary>
        public string? Language
        {
            get
            {
                // "Auto" is matched case-insensitively; any other value, including an unknown one,
                // goes through normalisation.
                return string.Equals(LanguageSetting, "Auto", StringComparison.OrdinalIgnoreCase)
                    ? GameLanguage()
                    : CyribexLanguages.Normalize(LanguageSetting);
            }
        }

        /// <summary>Returns a localised value or its key.</summary>
        public string Text(string key) => translations.Text(key, Language);

        /// <summary>Formats a localised value with invariant numbers.</summary>
        public string Format(string key, params object[] arguments) => translations.Format(key, Language, arguments);

        /// <summary>Returns the Jotunn token for a product key.</summary>
        public string Token(string key) => translations.Token(key);

        /// <summary>
        /// Main-thread update. Applies a finished override scan and starts a new one
        /// once per poll interval.
        /// </summary>
        public void Update()
        {
            if (disposed)
            {
                return;
            }
            // At most one scan is in flight; a running scan suspends polling until the main thread
            // has applied its results.
            if (pending != null)
            {
                if (!pending.IsCompleted)
                {
                    return;
                }
                Task<List<Scan>> task = pending;
                pending = null;
                // A faulted or cancelled scan is dropped without applying anything, but the mirror
                // is still refreshed.
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    foreach (Scan scan in task.Result)
                    {
                        Apply(scan);
                    }
                }
                Mirror();
            }
            // Unscaled time keeps polling at every two seconds even when the game is paused or
            // time-scaled.
            if (Time.unscaledTime < nextPoll)
            {
                return;
            }
            nextPoll = Time.unscaledTime + PollSeconds;
            IReadOnlyList<string> supported = CyribexLanguages.Supported;
            // Paths and stamps are built once on the first poll and reused, so the supported list
            // must not change afterwards.
            if (overridePaths == null)
            {
                overridePaths = new string[supported.Count];
                for (int i = 0; i < supported.Count; i++)
                {
                    overridePaths[i] = Path.Combine(OverridesDirectory, supported[i] + ".json");
                }
                stamps = new OverrideStamps(supported.Count);
            }
            // Copy, scan off the main thread, hand the snapshots over; nothing else
            // prepares the next poll until this one is applied.
            string[] paths = overridePaths;
            // The stamps object is shared with the background task; nothing else touches it while
            // a scan is pending.
            OverrideStamps known = stamps!;
            pending = Task.Run(() => ScanFiles(paths, known));
            Mirror();
        }

        /// <summary>
        /// Reads every changed override. Runs off the main thread: it touches
        /// no Unity or game state and no shared watcher state. Unchanged files cost one
        /// stat each and are never read.
        /// </summary>
        private static List<Scan> ScanFiles(string[] paths, OverrideStamps known)
        {
            var results = new List<Scan>();
            for (int index = 0; index < paths.Length; index++)
            {
                try
                {
                    var file = new FileInfo(paths[index]);
                    bool exists = file.Exists;
                    long length = exists ? file.Length : 0;
                    // Unchanged existence, length and write time skip the file, so a rewrite that
                    // keeps all three goes unnoticed.
                    if (!known.Changed(index, exists, length, exists ? file.LastWriteTimeUtc.Ticks : 0))
                    {
                        continue;
                    }
                    results.Add(new Scan
                    {
                        Index = index,
                        Exists = exists,
                        Length = length,
                        Bytes = exists && length <= TranslationJson.MaximumBytes
                            ? File.ReadAllBytes(paths[index])
                            : null,
                    });
                }
                catch (Exception ex)
                {
                    // Report it once, and re-observe it later instead of concealing it.
                    known.Forget(index);
                    results.Add(new Scan { Index = index, Error = ex });
                }
            }
            return results;
        }

        /// <summary>One off-thread scan result. Bytes is null when the file is absent or oversized.</summary>
        private sealed class Scan
        {
            public int Index;
            public bool Exists;
            public long Length;
            public byte[]? Bytes;
            public Exception? Error;
        }

        private void Apply(Scan scan)
        {
            string language = CyribexLanguages.Supported[scan.Index];
            if (scan.Error != null)
            {
                // Report a read failure once until the problem changes or the file reads again.
                string problem = scan.Error is UnauthorizedAccessException
                    ? "access denied"
                    : "could not be read";
                // The same problem on consecutive polls is logged only once; a different kind of
                // problem is logged again.
                if (readProblems.TryGetValue(scan.Index, out string? previous) && previous == problem)
                {
                    return;
                }
                readProblems[scan.Index] = problem;
                log?.LogWarning($"[Cyribex:{translations.Product}] translation override {problem}: {language}");
                return;
            }
            // A successful read clears the remembered problem, so a later failure is reported
            // afresh.
            readProblems.Remove(scan.Index);
            byte[]? bytes = scan.Bytes;
            OverrideObservation observation = watcher.Observe(
                language,
                scan.Exists,
                scan.Length,
                () => bytes ?? Array.Empty<byte>());
            if (observation.Outcome == OverrideOutcome.Rejected
                || observation.Outcome == OverrideOutcome.TooLarge)
            {
                log?.LogWarning($"[Cyribex:{translations.Product}] translation override {language}: {observation.Error}");
            }
        }

        /// <summary>Writes the English reference file and returns its path.</summary>
        public string ExportEnglish()
        {
            Directory.CreateDirectory(OverridesDirectory);
            string path = Path.Combine(OverridesDirectory, "English.reference.json");
            File.WriteAllText(path, translations.ExportEnglish());
            return path;
        }

        /// <summary>Mirrors the current table into Jotunn when its revision changed.</summary>
        private void Mirror()
        {
            // The revision guard makes repeated calls cheap; the mirror is rebuilt only after the
            // table changed.
            if (mirroredRevision == translations.Revision)
            {
                return;
            }
            mirroredRevision = translations.Revision;
            // Every previously mirrored token is cleared first, so keys removed from the table
            // also vanish from Jotunn.
            foreach ((string Language, string Token) entry in mirrored)
            {
                // The tuple is copied because ClearToken takes its arguments by reference.
                var key = entry;
                jotunn.ClearToken(ref key.Language, ref key.Token);
            }
            mirrored.Clear();
            foreach (string language in translations.Languages)
            {
                string mutableLanguage = language;
                foreach (KeyValuePair<string, string> entry in translations.Table(language))
                {
                    string token = translations.Token(entry.Key);
                    jotunn.AddTranslation(ref mutableLanguage, ref token, entry.Value);
                    // The language and token are recorded after the call, since AddTranslation may
                    // rewrite them through ref.
                    mirrored.Add((mutableLanguage, token));
                }
            }
        }

        /// <summary>
        /// Removes this product's remaining Jotunn token mirror and registry entry.
        /// Safe to call more than once.
        /// </summary>
        /// <inheritdoc />
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            // Set before cleanup so Update stops polling and a second Dispose returns at once.
            disposed = true;
            foreach ((string Language, string Token) in mirrored)
            {
                var key = (Language, Token);
                jotunn.ClearToken(ref key.Language, ref key.Token);
            }
            mirrored.Clear();
            Registry.Remove(translations.Product);
            SettingTranslations.Remove(pluginGuid, translations);
        }
    }
}
