// Stand-in for Jotunn's localization (Jotunn mod library): a mod's translations by language and token; the manager adds them to the game's Localization when its language is set up, and at once when they change.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace Jotunn.Entities
{
    public partial class CustomLocalization
    {
        readonly Dictionary<string, Dictionary<string, string>> map = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        public CustomLocalization() : this(null) { }

        public CustomLocalization(BepInPlugin sourceMod)
        {
            SourceMod = sourceMod;
        }

        public BepInPlugin SourceMod { get; }

        /// <summary>Raised when a translation is added or cleared (language, token).</summary>
        internal event Action<string, string> Changed;

        static string Token(string token) => (token ?? "").TrimStart('$');

        static string Language(string language) => string.IsNullOrWhiteSpace(language) ? "English" : language.Trim();

        public void AddTranslation(ref string language, ref string token, string translation)
        {
            language = Language(language);
            token = Token(token);
            if (token.Length == 0)
                throw new ArgumentException("A translation needs a token.", nameof(token));
            if (!map.TryGetValue(language, out Dictionary<string, string> words))
                map[language] = words = new Dictionary<string, string>(StringComparer.Ordinal);
            words[token] = translation ?? "";
            Changed?.Invoke(language, token);
        }

        public void ClearToken(ref string language, ref string token)
        {
            language = Language(language);
            token = Token(token);
            if (map.TryGetValue(language, out Dictionary<string, string> words) && words.Remove(token))
                Changed?.Invoke(language, token);
        }

        /// <summary>The language's words by token, or null when the language has none.</summary>
        public Dictionary<string, string> GetTranslations(ref string language)
        {
            language = Language(language);
            return map.TryGetValue(language, out Dictionary<string, string> words) ? words : null;
        }

        internal bool TryGet(string language, string token, out string text)
        {
            text = null;
            return map.TryGetValue(Language(language), out Dictionary<string, string> words) && words.TryGetValue(Token(token), out text);
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public partial class LocalizationManager
    {
        static LocalizationManager _instance;

        readonly List<CustomLocalization> localizations = new List<CustomLocalization>();

        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        LocalizationManager()
        {
            global::Localization.OnLanguageChange += (game, language) => AddAll(game, language);
        }

        /// <summary>Adds a mod's translations; their words go into the game's Localization now and on every language change.</summary>
        public void AddLocalization(CustomLocalization customLocalization)
        {
            if (customLocalization == null)
                throw new ArgumentNullException(nameof(customLocalization));
            if (localizations.Contains(customLocalization))
                return;
            localizations.Add(customLocalization);
            customLocalization.Changed += (language, token) => Refresh(token);
            AddAll(global::Localization.instance, global::Localization.instance.GetSelectedLanguage());
        }

        void AddAll(global::Localization game, string language)
        {
            var tokens = new HashSet<string>(StringComparer.Ordinal);
            foreach (CustomLocalization localization in localizations)
            {
                foreach (string l in new[] { "English", language })
                {
                    string mutable = l;
                    Dictionary<string, string> words = localization.GetTranslations(ref mutable);
                    if (words != null)
                        tokens.UnionWith(words.Keys);
                }
            }
            foreach (string token in tokens)
                Apply(game, language, token);
        }

        void Refresh(string token)
        {
            global::Localization game = global::Localization.instance;
            Apply(game, game.GetSelectedLanguage(), token);
        }

        void Apply(global::Localization game, string language, string token)
        {
            string text = null;
            bool found = false;
            for (int i = localizations.Count - 1; i >= 0 && !found; i--)
                found = localizations[i].TryGet(language, token, out text);
            for (int i = localizations.Count - 1; i >= 0 && !found; i--)
                found = localizations[i].TryGet("English", token, out text);
            if (found)
                game.AddWord(token, text);
        }
    }
}
