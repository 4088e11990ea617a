/*
 * Keeps one named thin horizontal image per panel. Each call reuses it by name, then positions,
 * sizes and shows or hides it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // A thin bronze rule that separates one grid from the next.
    public static class Divider
    {
        public const string DefaultName = "Crucible_divider";
        private static readonly Color Bronze = KitUnity.Colour(KitPalette.Divider);
        private const float Thickness = 2f;

        public static RectTransform Place(RectTransform panel, Vector2 left, float width, bool show, string name = DefaultName)
        {
            Transform existing = panel.Find(name);
            // A child already under this name is reused, so repeated calls move the same divider
            // instead of adding another one.
            RectTransform rect = existing != null ? (RectTransform)existing : Make(panel, name);
            rect.gameObject.SetActive(show);

            // Anchors are at the panel's top-left and the pivot is at the left middle. So left is
            // the line's starting point, measured from that corner, and the 2-unit thickness is
            // centred on it vertically.
            Vector2 anchor = new Vector2(0f, 1f);
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(width, Thickness);
            rect.anchoredPosition = left;
            return rect;
        }

        private static RectTransform Make(RectTransform panel, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(panel, false);

            Image image = go.GetComponent<Image>();
            image.color = Bronze;
            // It is not a raycast target, so it doesn't take pointer clicks aimed at whatever lies
            // beneath it.
            image.raycastTarget = false;
            return rect;
        }
    }
}
