/*
 * Picks a font for a language in three tiers: the bundled game font, then an installed system font
 * from a per-language preference list, then the built-in runtime font. Select tries the tiers in
 * that order, and both helpers first pass the language through CyribexLanguages.Normalize, so a
 * blank or unknown name is handled as English.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>A chosen font: where it comes from and its name.</summary>
    public readonly struct FontChoice
    {
        public FontKind Kind { get; }
        public string Name { get; }

        public FontChoice(FontKind kind, string name)
        {
            Kind = kind;
            Name = name;
        }

        public override string ToString() => Kind + ":" + Name;
    }

    /// <summary>Pure font-choice rules for the settings panel.</summary>
    public static class FontResolver
    {
        public const string GameFont = "AveriaSerifLibre";
        public const string BuiltinFont = "LegacyRuntime.ttf";
        private static readonly string[] Latin = { "Noto Sans", "DejaVu Sans", "Liberation Sans", "Arial", "Segoe UI" };
        private static readonly string[] Korean = { "Noto Sans CJK KR", "Noto Sans KR", "NanumGothic", "Malgun Gothic" };
        private static readonly string[] Chinese = { "Noto Sans CJK SC", "Noto Sans SC", "WenQuanYi Micro Hei",
            "WenQuanYi Zen Hei", "Microsoft YaHei UI", "Microsoft YaHei" };

        public static bool UsesGameFont(string language)
        {
            string normalized = CyribexLanguages.Normalize(language);
            // Only these four languages take the game font, and Korean, Chinese and Russian return
            // false; unknown names normalize to English and so return true.
            return normalized == "English" || normalized == "Spanish" || normalized == "French" || normalized == "German";
        }

        public static IReadOnlyList<string> Preferences(string language)
        {
            switch (CyribexLanguages.Normalize(language))
            {
                case "Korean": return Array.AsReadOnly(Korean);
                case "Chinese": return Array.AsReadOnly(Chinese);
                // Russian and every name that normalizes to English share the Latin list.
                default: return Array.AsReadOnly(Latin);
            }
        }

        public static FontChoice Select(string language, IEnumerable<string> installedFonts, bool gameFontAvailable)
        {
            if (gameFontAvailable && UsesGameFont(language)) return new FontChoice(FontKind.Game, GameFont);
            // The set ignores case, so the preference "Noto Sans" matches an installed "noto
            // sans"; null or empty names are skipped, and only the first spelling of a repeated
            // name is kept.
            var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (installedFonts != null) foreach (var font in installedFonts) if (!string.IsNullOrEmpty(font) && !installed.Contains(font)) installed.Add(font);
            foreach (string preference in Preferences(language))
            {
                string actual;
                // TryGetValue returns the installed spelling, so installed "noto sans" gives
                // OperatingSystem:noto sans; the first preference found in list order wins.
                if (installed.TryGetValue(preference, out actual)) return new FontChoice(FontKind.OperatingSystem, actual);
            }
            return new FontChoice(FontKind.Builtin, BuiltinFont);
        }
    }
}
