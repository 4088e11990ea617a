using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Turns the pure alpha masks of <see cref="KitPaint"/> and <see cref="KitGlyphs"/> into
    /// pixels and sprites. The masks carry shape only; every pixel is white, so an Image's colour
    /// tints the result.
    /// </summary>
    public static class KitPaintUnity
    {
        /// <summary>One white pixel per alpha byte, in the mask's own row order.</summary>
        public static Color32[] White(byte[] alpha)
        {
            if (alpha == null) return new Color32[0];
            var pixels = new Color32[alpha.Length];
            for (int i = 0; i < alpha.Length; i++) pixels[i] = new Color32(255, 255, 255, alpha[i]);
            return pixels;
        }

        /// <summary>
        /// A square sprite from a square mask, kept for the mod's life. The border slices the
        /// sprite so it stretches without bending its corners; zero leaves it simple.
        /// </summary>
        internal static Sprite Sprite(string name, byte[] alpha, int side, float border, float pixelsPerUnit)
        {
            var texture = new Texture2D(side, side, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            texture.SetPixels32(White(alpha));
            texture.Apply(false, true);
            var sprite = UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, side, side), new Vector2(0.5f, 0.5f),
                pixelsPerUnit, 0u, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            sprite.name = name;
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }
}
