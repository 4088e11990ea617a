/*
 * Provides a shared front overlay parent, cached fonts and uniformly configured TextMeshPro labels
 * for the kit's panels. Font searches every loaded font asset for one whose name passes
 * KitFontRules.IsReading and falls back to Heading. Heading borrows the first font used by the
 * inventory GUI or, failing that, the start screen. Text builds a label with that font, and Fit
 * can later switch such a label to shrinking on one line with truncation.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
namespace ZalraRia.Cyribex.Crucible.UI {
    /// <summary>Thin factory: every panel gets its canvas and text the same way, once.</summary>
    public static class KitCanvas {
        static TMP_FontAsset font;
        static TMP_FontAsset heading;
        /// <summary>
        /// Null whenever the plugin is inactive or Jotunn's front GUI is absent, so callers must
        /// check it before parenting anything to it.
        /// </summary>
        public static Transform Front => !CrucibleUiPlugin.Active || GUIManager.CustomGUIFront == null ? null : GUIManager.CustomGUIFront.transform;
        /// <summary>The reading face when the game has one loaded, else the heading face.</summary>
        public static TMP_FontAsset Font {
            get {
                // Only a found reading font is cached; while none is loaded, every call repeats
                // the FindObjectsOfTypeAll search and returns Heading.
                if (font != null) return font;
                foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (asset != null && KitFontRules.IsReading(asset.name)) return font = asset;
                return Heading;
            }
        }
        public static TMP_FontAsset Heading {
            get {
                if (heading != null) return heading;
                // A null result is not cached, so later calls retry once the inventory GUI or
                // start screen exists.
                heading = FontOf(InventoryGui.instance != null ? InventoryGui.instance.gameObject : null);
                if (heading == null) heading = FontOf(FejdStartup.instance != null ? FejdStartup.instance.gameObject : null);
                return heading;
            }
        }
        static TMP_FontAsset FontOf(GameObject root) {
            if (root == null) return null;
            // Inactive children are included, and the first text with a non-null font wins.
            foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
                if (text.font != null) return text.font;
            return null;
        }
        internal static void HangulWordBreaks() {
            // Does nothing when TMP settings are not loaded or the flag is already on, so the
            // setter runs at most once per session.
            if (TMP_Settings.instance == null || TMP_Settings.useModernHangulLineBreakingRules) return;
            TMP_Settings.useModernHangulLineBreakingRules = true;
        }
        public static TMP_Text Text(Transform parent, string name, string words, float size, Color colour, TextAlignmentOptions alignment, bool wraps) {
            HangulWordBreaks();
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // The object stays inactive until the font is assigned, so the component's Awake runs
            // with the chosen font instead of the default.
            go.SetActive(false);
            var text = go.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset asset = Font;
            if (asset != null) text.font = asset;
            go.SetActive(true);
            text.fontSize = size;
            // Auto-sizing starts off; Fit is the only place here that turns it on.
            text.enableAutoSizing = false;
            text.color = colour;
            text.alignment = alignment;
            text.textWrappingMode = wraps ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = true;
            // Labels never intercept pointer events meant for controls beneath them.
            text.raycastTarget = false;
            text.text = words ?? "";
            return text;
        }
        /// <summary>Lets the text shrink on a single line, down to 9pt at most, and truncates what still overflows.</summary>
        public static TMP_Text Fit(TMP_Text text) {
            if (text == null) return null;
            float preferred = text.fontSize;
            text.fontSizeMax = preferred;
            // The minimum never exceeds the preferred size: a 16pt label may shrink to 9pt, while
            // a 7pt label stays at 7pt.
            text.fontSizeMin = Mathf.Min(preferred, 9f);
            text.enableAutoSizing = true;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Truncate;
            return text;
        }
    }
}
