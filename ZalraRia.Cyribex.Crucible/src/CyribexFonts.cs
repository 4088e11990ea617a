using System;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Resolves a font for dynamically built texts which do not inherit one.
    /// </summary>
    public static class CyribexFonts
    {
        /// <summary>
        /// Chooses the font for a language. Headless startup inspects no fonts and
        /// selects from an empty list of installed fonts.
        /// </summary>
        public static FontChoice Choose(string? language)
        {
            // Headless runs never touch Unity font objects and select from no installed fonts and
            // no game font.
            if (CyribexHeadless.IsHeadless)
            {
                return FontResolver.Select(
                    language,
                    Array.Empty<string>(),
                    false);
            }

            bool gameFont = false;
            // The loaded fonts are searched only when the language can use the game font.
            if (FontResolver.UsesGameFont(language))
            {
                foreach (Font font in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (font && font.name.IndexOf(
                            "AveriaSerifLibre",
                            StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        gameFont = true;
                        break;
                    }
                }
            }

            string[] installed;
            try
            {
                // Any exception from the platform query is treated as having no installed fonts.
                installed = Font.GetOSInstalledFontNames();
            }
            catch (Exception)
            {
                // A failing platform font query is not fatal.
                installed = Array.Empty<string>();
            }
            return FontResolver.Select(language, installed, gameFont);
        }

        /// <summary>
        /// Returns the resolved font as a <see cref="Font"/>,
        /// falling back to the built-in font.
        /// </summary>
        public static Font? For(string? language, int size = 18)
        {
            FontChoice choice = Choose(language);
            switch (choice.Kind)
            {
                case FontKind.Game:
                    // The game font is searched again here; if it has vanished since Choose, this
                    // falls through to the built-in font.
                    foreach (Font font in Resources.FindObjectsOfTypeAll<Font>())
                    {
                        if (font && font.name.IndexOf(
                                "AveriaSerifLibre",
                                StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return font;
                        }
                    }
                    break;
                case FontKind.OperatingSystem:
                    return Font.CreateDynamicFontFromOSFont(choice.Name, size);
            }
            // The built-in font is also the result for any choice kind not handled above.
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }
    }
}
