using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// The vertical scroll area every sheet shares. Under the parent it builds a masked viewport
    /// named "scroll", inset by the padding on the left, right and bottom and by top from the
    /// top, with the ScrollRect on it, and a thin "scrollbar" in the right padding. The returned
    /// content is anchored across the viewport's top: its width follows the viewport, its height
    /// is the caller's to set, and its anchoredPosition.y is how far it is scrolled down.
    /// </summary>
    public static class SheetScroll
    {
        public const string ViewName = "scroll";
        public const string BarName = "scrollbar";
        public const string ContentName = "content";

        /// <summary>The scrollbar's thickness; it sits centred in the right padding.</summary>
        public const float BarWidth = 4f;

        /// <summary>Canvas units a wheel notch moves the content.</summary>
        public const float Sensitivity = 30f;

        public static RectTransform Make(RectTransform parent, float padding, float top)
        {
            if (parent == null) return null;
            int layer = parent.gameObject.layer;

            GameObject viewObject = new GameObject(ViewName, typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            viewObject.layer = layer;
            RectTransform view = (RectTransform)viewObject.transform;
            view.SetParent(parent, false);
            view.anchorMin = Vector2.zero;
            view.anchorMax = Vector2.one;
            view.pivot = new Vector2(0.5f, 1f);
            view.offsetMin = new Vector2(padding, padding);
            view.offsetMax = new Vector2(-padding, -top);
            // An invisible fill, so the wheel and drags over empty rows still reach the scroll.
            Image catcher = viewObject.GetComponent<Image>();
            catcher.color = new Color(0f, 0f, 0f, 0f);
            catcher.raycastTarget = true;

            GameObject contentObject = new GameObject(ContentName, typeof(RectTransform));
            contentObject.layer = layer;
            RectTransform content = (RectTransform)contentObject.transform;
            content.SetParent(view, false);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;

            ScrollRect scroll = viewObject.GetComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = Sensitivity;
            scroll.verticalScrollbar = Bar(parent, padding, top, layer);
            // The bar shows only while the content is taller than the view.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return content;
        }

        private static Scrollbar Bar(RectTransform parent, float padding, float top, int layer)
        {
            GameObject barObject = new GameObject(BarName, typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            barObject.layer = layer;
            RectTransform bar = (RectTransform)barObject.transform;
            bar.SetParent(parent, false);
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = Vector2.one;
            bar.pivot = new Vector2(1f, 0.5f);
            // Centred in the right padding; with padding 12 the bar runs from 8 to 4 units in
            // from the edge. A padding narrower than the bar lets it overlap the rows slightly.
            float right = Mathf.Max(0f, (padding - BarWidth) / 2f);
            bar.offsetMin = new Vector2(-right - BarWidth, padding);
            bar.offsetMax = new Vector2(-right, -top);
            Image track = barObject.GetComponent<Image>();
            track.color = KitUnity.Colour(KitPalette.ScrollTrack);

            GameObject handleObject = new GameObject("handle", typeof(RectTransform), typeof(Image));
            handleObject.layer = layer;
            RectTransform handle = (RectTransform)handleObject.transform;
            handle.SetParent(bar, false);
            handle.anchorMin = Vector2.zero;
            handle.anchorMax = Vector2.one;
            handle.offsetMin = handle.offsetMax = Vector2.zero;
            Image grip = handleObject.GetComponent<Image>();
            grip.color = KitUnity.Colour(KitPalette.ScrollHandle);

            Scrollbar scrollbar = barObject.GetComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = grip;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            return scrollbar;
        }
    }
}
