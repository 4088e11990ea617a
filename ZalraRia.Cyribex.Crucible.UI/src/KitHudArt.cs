/*
 * Lazily loads embedded hud bitmaps into bordered sprites, caching each by name, and builds or
 * refreshes fixed-size plates from those sprites. A separate helper copies the look of the game's
 * inventory take-all button onto any image.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Authored hud ornament loaded from embedded art, and iron borrowed from Valheim widgets.
    /// </summary>
    public static class KitHudArt
    {
        public const float CompassStripSourceHeight = 56f;
        public const float HeadingPlateSourceHeight = 46f;
        public const float PlankPixelsPerUnit = 4f;
        public const float CapRivetX = 11f;
        public const float CapRivetSize = 6.5f;

        /// <summary>
        /// Holds null for names whose load was tried and failed, so the lookup is not repeated on
        /// later reads.
        /// </summary>
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        public static Sprite CompassStrip => Read("compass_strip", 62f);
        public static Sprite HeadingPlate => Read("heading_plate", 42f);
        public static Sprite CompassPlank => Read("compass_plank", new Vector4(120, 40, 120, 40));
        public static Sprite CompassInset => Read("compass_inset", new Vector4(24, 0, 24, 0));
        public static Sprite IronRivet => Read("iron_rivet", Vector4.zero);
        /// <summary>
        /// Returns false and leaves the image untouched when the inventory screen, its button or
        /// the button's sprite is absent.
        /// </summary>
        public static bool DressAsGameIron(Image image)
        {
            Image source = InventoryGui.instance != null && InventoryGui.instance.m_takeAllButton != null ? InventoryGui.instance.m_takeAllButton.GetComponent<Image>() : null;
            if (image == null || source == null || source.sprite == null) return false;
            image.sprite = source.sprite;
            image.material = source.material;
            image.color = source.color;
            image.type = Image.Type.Sliced;
            image.raycastTarget = false;
            return true;
        }

        /// <summary>Creates or refreshes one fixed-size hud plate.</summary>
        public static Image Plate(RectTransform parent, string name, Sprite sprite, float sourceHeight, Vector2 at, Vector2 size)
        {
            if (parent == null || sprite == null) return null;
            // An existing child with this name is reused, so calling again refreshes the plate
            // instead of adding a duplicate.
            Transform existing = KitUnity.FindLive(parent, name);
            GameObject go = existing != null ? existing.gameObject : new GameObject(name, typeof(RectTransform), typeof(Image));
            if (existing == null) go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.raycastTarget = false;
            // The scale is source height over drawn height; a 56-high strip drawn 28 high gives 2.
            // The Max keeps a zero height from dividing by zero.
            KitAppearance.Fit(image, sourceHeight / Mathf.Max(1f, size.y));
            RectTransform rect = (RectTransform)go.transform;
            // Anchoring and pivoting at the top-left corner makes `at` an offset from the parent's
            // top-left, so negative y moves the plate down.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
            return image;
        }

        /// <summary>
        /// A single number borders only the left and right edges; 62 becomes (62, 0, 62, 0), so the
        /// sprite stretches in its middle horizontally.
        /// </summary>
        private static Sprite Read(string name, float border) => Read(name, new Vector4(border, 0f, border, 0f));

        /// <summary>Loads one embedded authored hud bitmap.</summary>
        internal static Sprite Read(string name, Vector4 border)
        {
            if (sprites.TryGetValue(name, out Sprite cached)) return cached;
            // The null here is returned before any cache entry is written, so a later call can
            // still load once the interface is allowed.
            if (!CyribexHeadless.AllowsUi) return null;
            sprites[name] = null;
            string resource = KitArtCatalog.Resource(name);
            if (typeof(KitHudArt).Assembly.GetManifestResourceInfo(resource) == null) return null;
            Sprite loaded = PlateColumn.EmbeddedSprite.Load(typeof(KitHudArt).Assembly, resource, KitArtCatalog.SpriteName(name));
            if (loaded == null) return null;
            Texture2D texture = loaded.texture;
            texture.wrapMode = TextureWrapMode.Clamp;
            // The texture is wrapped again as a full-rect, centre-pivoted sprite that carries the
            // nine-slice border.
            cached = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, border);
            cached.name = KitArtCatalog.SpriteName(name);
            Object.Destroy(loaded);
            sprites[name] = cached;
            return cached;
        }
    }
}
