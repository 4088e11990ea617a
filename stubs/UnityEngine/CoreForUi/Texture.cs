// Stand-in for UnityEngine.Texture, Texture2D, ImageConversion, Sprite, Material and Shader (Unity engine): textures keep their pixels in memory (PNG decoded for 8-bit non-interlaced images), sprites keep their geometry; nothing is uploaded or drawn.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, BGRA32 = 14 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public partial class Texture : Object
    {
        protected int widthValue;
        protected int heightValue;

        public virtual int width
        {
            get => widthValue;
            set => throw new NotSupportedException("Texture width can't be set on this texture.");
        }

        public virtual int height
        {
            get => heightValue;
            set => throw new NotSupportedException("Texture height can't be set on this texture.");
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>A texture whose pixels live in memory. SetPixel(s) write, GetPixel(s) read; Apply has nothing to upload.</summary>
    public sealed partial class Texture2D : Texture
    {
        Color32[] pixels;

        /// <summary>
        /// The mipChain argument is ignored and only one level of pixels is stored, while Unity
        /// allocates a mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("Texture dimensions must be positive.");
            Resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        bool isReadable = true;

        void Resize(int width, int height)
        {
            widthValue = width;
            heightValue = height;
            pixels = new Color32[width * height];
        }

        int Index(int x, int y)
        {
            // Out-of-range coordinates clamp or repeat as the wrap mode says.
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % widthValue) + widthValue) % widthValue;
                y = ((y % heightValue) + heightValue) % heightValue;
            }
            else
            {
                x = Mathf.Clamp(x, 0, widthValue - 1);
                y = Mathf.Clamp(y, 0, heightValue - 1);
            }
            return y * widthValue + x;
        }

        /// <summary>
        /// Pixels are written here even after Apply(…, true) made the texture non-readable, and
        /// SetPixels32 below does the same. Unity throws for a texture that is not readable.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("Array size must be width * height.");
            Array.Copy(colors, pixels, colors.Length);
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!isReadable)
                throw new UnityException("Texture '" + name + "' is not readable.");
            if (makeNoLongerReadable)
                isReadable = false;
        }

        /// <summary>Takes over an image: its size always, its pixels when it is a PNG of 8-bit grey, RGB, grey-alpha or RGBA without interlacing.</summary>
        internal bool Load(byte[] data, bool markNonReadable)
        {
            // Only PNG data loads here, so a JPG, which Unity also decodes, gives false. A PNG
            // that is palette-based, interlaced or of another bit depth takes its size but keeps
            // the zeroed pixels from Resize, while Unity decodes its colours.
            if (!Png.TryRead(data, out int w, out int h, out Color32[] decoded))
                return false;
            Resize(w, h);
            if (decoded != null)
                pixels = decoded;
            format = TextureFormat.RGBA32;
            if (markNonReadable)
                isReadable = false;
            return true;
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null)
                throw new ArgumentNullException(nameof(tex));
            return data != null && tex.Load(data, markNonReadable);
        }
    }

    /// <summary>Reads a PNG: the header always, the pixels for the plain 8-bit kinds (bottom row first, as textures store them).</summary>
    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        static int ReadInt(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

        internal static bool TryRead(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data.Length < 33)
                return false;
            for (int i = 0; i < Signature.Length; i++)
                if (data[i] != Signature[i])
                    return false;
            // The first chunk is IHDR.
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
                return false;
            width = ReadInt(data, 16);
            height = ReadInt(data, 20);
            if (width <= 0 || height <= 0)
                return false;
            int depth = data[24], colorType = data[25], interlace = data[28];
            int channels = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            if (depth != 8 || channels == 0 || interlace != 0)
                return true;

            var compressed = new MemoryStream();
            int at = 8;
            while (at + 8 <= data.Length)
            {
                int length = ReadInt(data, at);
                string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                if (length < 0 || at + 12 + length > data.Length)
                    break;
                if (type == "IDAT")
                    compressed.Write(data, at + 8, length);
                if (type == "IEND")
                    break;
                at += 12 + length;
            }
            int stride = width * channels;
            var raw = new byte[(stride + 1) * height];
            try
            {
                compressed.Position = 0;
                using var inflate = new ZLibStream(compressed, CompressionMode.Decompress);
                int read = 0;
                while (read < raw.Length)
                {
                    int n = inflate.Read(raw, read, raw.Length - read);
                    if (n <= 0)
                        break;
                    read += n;
                }
                if (read < raw.Length)
                    return true;
            }
            catch (InvalidDataException)
            {
                return true;
            }

            var rows = new byte[height][];
            var previous = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                var row = new byte[stride];
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? row[i - channels] : 0;
                    int up = previous[i];
                    int upLeft = i >= channels ? previous[i - channels] : 0;
                    int add = filter switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, upLeft),
                        _ => 0
                    };
                    row[i] = (byte)(row[i] + add);
                }
                rows[y] = row;
                previous = row;
            }

            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                byte[] row = rows[height - 1 - y];
                for (int x = 0; x < width; x++)
                {
                    int p = x * channels;
                    pixels[y * width + x] = channels switch
                    {
                        1 => new Color32(row[p], row[p], row[p], 255),
                        2 => new Color32(row[p], row[p], row[p], row[p + 1]),
                        3 => new Color32(row[p], row[p + 1], row[p + 2], 255),
                        _ => new Color32(row[p], row[p + 1], row[p + 2], row[p + 3])
                    };
                }
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc)
                return a;
            return pb <= pc ? b : c;
        }
    }

    /// <summary>A region of a texture with a pivot, a density and slicing borders.</summary>
    public sealed partial class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        /// <summary>Slicing borders: left, bottom, right, top, in pixels.</summary>
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero);

        /// <summary>Makes a sprite over a part of the texture; the pivot is given as a fraction of the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // extrude and meshType are ignored because no mesh is built here, while in Unity they
            // shape the sprite's generated mesh.
            if (texture == null)
            {
                Debug.LogError("Sprite.Create: the texture is null.");
                return null;
            }
            if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite: the rect lies outside the texture.");
                return null;
            }
            if (pixelsPerUnit <= 0f)
                pixelsPerUnit = 100f;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border
            };
        }
    }

    public sealed partial class Shader : Object
    {
        Shader() { }

        /// <summary>The engine's built-in shaders are always there; a shader is known by its name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            foreach (Object o in LiveObjects())
                if (o is Shader s && s.name == name)
                    return s;
            // Any non-empty name yields a shader here, created on the first request and found by
            // name afterwards. Unity returns null when no shader of that name exists.
            return new Shader { name = name };
        }
    }

    /// <summary>A material: the shader it draws with.</summary>
    public partial class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Shader shader { get; set; }
    }
}
