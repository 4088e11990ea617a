using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// A grid cell that keeps its place but is barred: the cell is dimmed to
    /// <see cref="KitCells.BlockedAlpha"/> and crossed with <see cref="KitPaint"/>'s cross mark,
    /// inset <see cref="KitCells.CrossInset"/> from its edges. The cross child is the mark, so the
    /// state survives a re-skin and is read back from the cell itself.
    /// </summary>
    public static class BlockedCell
    {
        public const string CrossName = "Crucible_blocked_cross";

        private static Sprite cross;

        private static Sprite Cross
        {
            get
            {
                if (cross != null) return cross;
                cross = KitPaintUnity.Sprite("Crucible_blocked_cross", KitPaint.CrossAlpha(), KitPaint.CrossSize, 0f, 100f);
                return cross;
            }
        }

        /// <summary>Blocks or frees a cell; a missing cell is ignored.</summary>
        public static void Mark(GameObject cell, bool blocked)
        {
            if (cell == null) return;
            Transform existing = cell.transform.Find(CrossName);
            CanvasGroup group = cell.GetComponent<CanvasGroup>();
            if (!blocked)
            {
                // Freeing a cell that was never blocked adds nothing to it.
                if (existing != null) existing.gameObject.SetActive(false);
                if (group != null) group.alpha = 1f;
                return;
            }

            if (group == null) group = cell.AddComponent<CanvasGroup>();
            group.alpha = KitCells.BlockedAlpha;

            Image mark = existing != null ? existing.GetComponent<Image>() : null;
            if (mark == null)
            {
                var made = new GameObject(CrossName, typeof(RectTransform), typeof(Image));
                made.layer = cell.layer;
                made.transform.SetParent(cell.transform, false);
                mark = made.GetComponent<Image>();
                // The cross is a decoration: clicks still reach the cell beneath it.
                mark.raycastTarget = false;
                mark.preserveAspect = true;
                RectTransform rect = mark.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(KitCells.CrossInset, KitCells.CrossInset);
                rect.offsetMax = new Vector2(-KitCells.CrossInset, -KitCells.CrossInset);
            }
            mark.sprite = Cross;
            mark.color = KitUnity.Colour(KitPalette.BlockedCross);
            mark.transform.SetAsLastSibling();
            mark.gameObject.SetActive(true);
        }

        /// <summary>Whether the cell carries a shown cross.</summary>
        public static bool IsBlocked(GameObject cell)
        {
            if (cell == null) return false;
            Transform existing = cell.transform.Find(CrossName);
            return existing != null && existing.gameObject.activeSelf;
        }
    }
}
