// Stand-in for UnityEngine.Light, RenderSettings and Color.ToString(format) (Unity engine): scene lighting as values; nothing is lit.
using System.Globalization;

namespace UnityEngine
{
    /// <summary>A light: its colour, intensity and whether it is on.</summary>
    public sealed partial class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;
    }

    /// <summary>The scene's lighting settings.</summary>
    public static partial class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
    }

    public partial struct Color
    {
        /// <summary>The channels formatted with a numeric format ("F3", "R", ...).</summary>
        public string ToString(string format)
        {
            if (string.IsNullOrEmpty(format))
                format = "F3";
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0}, {1}, {2}, {3})",
                r.ToString(format, CultureInfo.InvariantCulture), g.ToString(format, CultureInfo.InvariantCulture),
                b.ToString(format, CultureInfo.InvariantCulture), a.ToString(format, CultureInfo.InvariantCulture));
        }
    }
}
