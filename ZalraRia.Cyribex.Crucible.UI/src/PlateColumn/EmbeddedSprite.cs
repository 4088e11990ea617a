using System.IO;
using System.Reflection;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI.PlateColumn
{
    /// <summary>Reads a PNG embedded in an assembly into a whole-image sprite.</summary>
    public static class EmbeddedSprite
    {
        /// <summary>
        /// Null when the resource is missing, empty or not an image. The sprite covers the whole
        /// texture, centred, at 100 pixels per unit; callers that slice rebuild it from its texture.
        /// </summary>
        public static Sprite Load(Assembly assembly, string resource, string spriteName)
        {
            if (assembly == null || string.IsNullOrEmpty(resource)) return null;
            byte[] data;
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) return null;
                using (MemoryStream copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    data = copy.ToArray();
                }
            }
            if (data.Length == 0) return null;
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(data))
            {
                Object.Destroy(texture);
                return null;
            }
            texture.name = spriteName;
            texture.filterMode = FilterMode.Bilinear;
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = spriteName;
            return sprite;
        }
    }
}
