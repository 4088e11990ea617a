using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// The kit's own embedded art, named by <see cref="KitArtCatalog"/> and cut by its slice
    /// spec: the Brown panel, cell and button set, the ring, the large map frame and the Timber
    /// wallpaper and button.
    /// </summary>
    public static class KitArt
    {
        /// <summary>
        /// Sprites are built on first access and shared from the cache afterwards; a missing or
        /// unreadable resource is cached as null and not retried.
        /// </summary>
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        /// <summary>Whether the Timber look is live, so callers pick the Timber way of drawing.</summary>
        public static bool Timber => KitLook.Timber;

        /// <summary>The button face: the timber button under Timber where that art exists, else the ordinary one.</summary>
        public static Sprite Button => Load(KitThemeRules.ButtonArt(Timber, Load("timber_button") != null));
        public static Sprite ButtonHover => Load("button_hover");
        public static Sprite ButtonPressed => Load("button_pressed");
        public static Sprite Cell => Load("cell");
        /// <summary>The Brown window face.</summary>
        public static Sprite BrownPanel => Load(KitThemeRules.PanelArt(false));
        /// <summary>The Brown button face, whatever the theme.</summary>
        public static Sprite BrownButton => Load(KitThemeRules.ButtonArt(false, false));
        public static Sprite RingPanel => Load("ring_panel");
        public static Sprite MapFrameLarge => Load("map_frame_large");
        /// <summary>The shared Timber wallpaper.</summary>
        internal static Sprite Wallpaper => Load(KitThemeRules.PanelArt(true));

        private static Sprite Load(string name)
        {
            if (sprites.TryGetValue(name, out Sprite cached)) return cached;
            // Not stored, so a later call can still load once the interface is allowed.
            if (!CyribexHeadless.AllowsUi) return null;
            sprites[name] = null;
            string resource = KitArtCatalog.Resource(name);
            if (typeof(KitArt).Assembly.GetManifestResourceInfo(resource) == null) return null;
            Sprite loaded = PlateColumn.EmbeddedSprite.Load(typeof(KitArt).Assembly, resource, KitArtCatalog.SpriteName(name));
            if (loaded == null) return null;
            Texture2D texture = loaded.texture;
            KitSlice slice = KitArtCatalog.Slice(name, texture.width, texture.height);
            KitRect area = slice.Area;
            // A border can take at most half of the readable area, so a small image never gets
            // overlapping slices.
            float border = Mathf.Min(slice.Border, Mathf.Floor(Mathf.Min(area.Width, area.Height) / 2f));
            // The wallpaper repeats, so it wraps; sliced art is clamped so an edge never samples
            // the opposite side.
            texture.wrapMode = name == KitThemeRules.PanelArt(true) ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            cached = Sprite.Create(texture, KitUnity.Rect(area), new Vector2(0.5f, 0.5f), slice.PixelsPerUnit, 0u,
                SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            cached.name = KitArtCatalog.SpriteName(name);
            // Only the first sprite is destroyed; its texture lives on in the rebuilt one.
            Object.Destroy(loaded);
            sprites[name] = cached;
            return cached;
        }
    }
}
