using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Applies the game's localization.
    /// </summary>
    public static class KitLocalize
    {
        /// <summary>
        /// A line through the game's localizer, or the text untouched where it is not yet ready.
        /// </summary>
        public static string Text(string text)
        {
            // Null becomes an empty string; an empty string is returned unchanged.
            if (string.IsNullOrEmpty(text))
            {
                return text ?? "";
            }
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

    }
}
