using System;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // Resolve a reward name to a prefab's own in-game icon through ObjectDB alone.
    internal static class KitNoticeIcons
    {
        /// <summary>
        /// Returns the icon of the best name match across all items. It returns null on a tie
        /// between different icons, or when nothing matches.
        /// </summary>
        internal static Sprite Find(string text)
        {
            if (string.IsNullOrEmpty(text) || ObjectDB.instance == null ||
                ObjectDB.instance.m_items == null) return null;
            Sprite best = null;
            int bestScore = 0;
            bool ambiguous = false;
            foreach (var item in ObjectDB.instance.m_items)
            {
                if (item == null) continue;
                var shared = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared == null || shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null) continue;
                string localised = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name;
                // A named object is the prompt's subject. The localised name keeps non-English prompts
                // able to find their item; the plain prefab/shared names remain the source-name fallback.
                int score = Math.Max(Match(text, item.name),
                    Math.Max(Match(text, shared.m_name), Match(text, localised)));
                if (score == 0) continue;
                // A higher score clears an earlier tie. Two items with the same icon never count
                // as ambiguous.
                if (score > bestScore) { best = shared.m_icons[0]; bestScore = score; ambiguous = false; }
                else if (score == bestScore && best != shared.m_icons[0]) ambiguous = true;
            }
            return ambiguous ? null : best;
        }

        // Compare words, not substrings: "Stone" must not find "Stone Pot".
        private static int Match(string text, string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            // An exact match beats any partial match. A word match scores the name's length, so
            // for "Stone Pot" the full name (9) beats "Stone" (5).
            if (string.Equals(text, name, StringComparison.OrdinalIgnoreCase)) return int.MaxValue;
            for (int at = 0; at < text.Length;)
            {
                int i = text.IndexOf(name, at, StringComparison.OrdinalIgnoreCase);
                if (i < 0) break;
                int end = i + name.Length;
                if ((i == 0 || !Word(text[i - 1])) && (end == text.Length || !Word(text[end])))
                    return name.Length;
                // Steps one character forward, so a later bounded occurrence can still match after
                // an embedded one.
                at = i + 1;
            }
            return 0;
        }

        /// <summary>
        /// Underscore and '$' count as word characters, so names touching them do not match.
        /// </summary>
        private static bool Word(char value) =>
            char.IsLetterOrDigit(value) || value == '_' || value == '$';
    }
}
