using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// The empty half of the adopted panel's wide side: a picture and two lines, placed in the
    /// space the layout branch already reserves and never filled.
    /// </summary>
    public sealed class KitEmptyState
    {
        /// <summary>The whole block, drawn over the space it is given.</summary>
        public RectTransform Root { get; }
        /// <summary>The picture, or <c>null</c> where no artwork shipped.</summary>
        public Image Picture { get; }
        /// <summary>The line that says what the place is.</summary>
        public TMP_Text Headline { get; }
        /// <summary>The line that says what a player does with it.</summary>
        public TMP_Text Hint { get; }

        /// <summary>Built once, inside the surface, empty.</summary>
        internal KitEmptyState(RectTransform area, string name, Sprite picture, string headline, string hint, float pictureWidth)
        {
            GameObject block = new GameObject(name, typeof(RectTransform));
            block.layer = area.gameObject.layer;
            Root = (RectTransform)block.transform;
            Root.SetParent(area, false);
            Root.anchorMin = Vector2.zero;
            Root.anchorMax = Vector2.one;
            Root.offsetMin = Root.offsetMax = Vector2.zero;

            // A stack of three, centred on the space given to it, so the whole lot stands in the
            // middle of the page. The offsets are kept in plain numbers because the picture's own
            // shape is what decides its height, and a layout group cannot say that of a sprite
            // while preserving its aspect.
            float aspect = picture != null && picture.rect.width > 0f ? picture.rect.height / picture.rect.width : 2f / 3f;
            // The drawn height is pictureWidth scaled by height over width; a 300 by 450 sprite
            // at pictureWidth 200 gives 300.
            float pictureHeight = picture != null ? pictureWidth * aspect : 0f;
            float headlineSize = 18f;
            float hintSize = 14f;
            float gap = 10f;
            // The hint wraps onto two lines at its present width, which the fixed height below
            // accounts for.
            float stackHeight = pictureHeight + (pictureHeight > 0f ? gap : 0f) + headlineSize + 6f + hintSize * 2.4f;
            // Starting half the stack above centre and walking down keeps the stack centred on the
            // block's middle.
            float top = -(stackHeight / 2f);

            if (picture != null)
            {
                GameObject imageObject = new GameObject("Picture", typeof(RectTransform), typeof(Image));
                imageObject.layer = block.layer;
                imageObject.transform.SetParent(Root, false);
                Picture = imageObject.GetComponent<Image>();
                Picture.sprite = picture;
                Picture.preserveAspect = true;
                Picture.raycastTarget = false;
                // The picture keeps its given width and is centred; the headline and hint below
                // stretch across the block instead.
                Place(Picture.rectTransform, top, pictureWidth, pictureHeight);
                NightShade.Track(Picture);
                top += pictureHeight + gap;
            }

            Headline = KitCanvas.Text(Root, "Headline", headline, headlineSize, KitUnity.Colour(KitPalette.TabLitText), TextAlignmentOptions.Center, false);
            Place(Headline.rectTransform, top, 0f, headlineSize + 6f);
            top += headlineSize + 6f;

            Hint = KitCanvas.Text(Root, "Hint", hint, hintSize, new Color(0.86f, 0.80f, 0.68f, 0.85f), TextAlignmentOptions.Top, true);
            // The hint takes a 24 margin each side, wider than the default 12, so its wrapping
            // matches the two lines allowed above.
            Place(Hint.rectTransform, top, 0f, hintSize * 2.4f, 24f);

            // Built hidden; Show decides when it appears.
            block.SetActive(false);
        }

        /// <summary>Shows or hides the block with the state it describes.</summary>
        public void Show(bool shown)
        {
            if (Root == null) return;
            if (Root.gameObject.activeSelf != shown) Root.gameObject.SetActive(shown);
            // Re-read on every call so the picture follows the current KitLook setting even when
            // visibility does not change.
            if (Picture != null) Picture.enabled = KitLook.On;
        }

        /// <summary>
        /// Says what the place is and what to do with it.
        /// </summary>
        public void Words(string headline, string hint)
        {
            // Null becomes empty text, so a missing line clears the old words rather than keeping
            // them.
            if (Headline != null) Headline.text = headline ?? string.Empty;
            if (Hint != null) Hint.text = hint ?? string.Empty;
        }

        private static void Place(RectTransform rect, float top, float width, float height, float margin = 12f)
        {
            // A zero width means stretch between the block's sides; any other width pins the
            // centre at a fixed size.
            rect.anchorMin = new Vector2(width > 0f ? 0.5f : 0f, 0.5f);
            rect.anchorMax = new Vector2(width > 0f ? 0.5f : 1f, 0.5f);
            rect.pivot = new Vector2(0.5f, 1f);
            // Top runs downward from centre, so it is negated for the upward anchored position.
            rect.anchoredPosition = new Vector2(0f, -top);
            // With stretched anchors a negative size insets both sides by the margin.
            rect.sizeDelta = new Vector2(width > 0f ? width : -margin * 2f, height);
        }
    }
}
