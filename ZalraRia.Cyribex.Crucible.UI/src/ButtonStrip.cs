/*
 * Finds or lazily creates a full-width band along the bottom edge of a panel and switches it on or
 * off. A band is built only when it is first asked to be shown.
 */
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // A dedicated bottom band for the bulk-action buttons.
    public static class ButtonStrip
    {
        public const string OpenKeepName = "PackPanel_buttonstrip";
        public const float Height = 30f;

        public static RectTransform Mark(RectTransform panel, bool on, string name = OpenKeepName)
        {
            RectTransform strip = panel.Find(name) as RectTransform;
            if (strip == null)
            {
                // Hiding a band that was never built creates nothing and returns null, so callers
                // must handle null when on is false.
                if (!on)
                    return null;
                strip = Make(panel, name);
            }

            // The state is checked first so that an unchanged band does not get SetActive again.
            if (strip.gameObject.activeSelf != on)
                strip.gameObject.SetActive(on);
            return strip;
        }

        private static RectTransform Make(RectTransform panel, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = panel.gameObject.layer;

            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(panel, false);
            rect.anchorMin = Vector2.zero;
            // Both anchors sit on the bottom edge and the pivot is at bottom centre. A sizeDelta.x
            // of zero therefore fills the panel's width, and the band rises Height (30) units from
            // the bottom.
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(0f, Height);
            return rect;
        }
    }
}
