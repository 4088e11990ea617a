/*
 * Exposes named sprites from the HUD art atlas; each property calls KitHudArt.Read on every get,
 * passing the sprite's name with a border vector.
 */
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Shared window and button sprites read from the HUD art atlas.
    /// </summary>
    public static class KitForgedArt
    {
        public const float WindowPixelsPerUnit = 2f;
        /// <summary>
        /// The four button states share one border, so they stretch alike.
        /// </summary>
        private static readonly Vector4 ButtonBorder = new Vector4(32f, 20f, 32f, 20f);

        public static Sprite WindowWood { get { return KitHudArt.Read("window_wood", Vector4.zero); } }
        public static Sprite WindowFrame { get { return KitHudArt.Read("window_frame", new Vector4(96f, 96f, 96f, 96f)); } }
        public static Sprite WindowInset { get { return KitHudArt.Read("window_inset", new Vector4(24f, 24f, 24f, 24f)); } }
        public static Sprite Button { get { return KitHudArt.Read("button_wood", ButtonBorder); } }
        public static Sprite ButtonHover { get { return KitHudArt.Read("button_wood_hover", ButtonBorder); } }
        public static Sprite ButtonPressed { get { return KitHudArt.Read("button_wood_pressed", ButtonBorder); } }
        public static Sprite ButtonDisabled { get { return KitHudArt.Read("button_wood_disabled", ButtonBorder); } }
        public static Sprite SidePlate { get { return KitHudArt.Read("side_plate", new Vector4(40f, 40f, 40f, 40f)); } }
        public static Sprite DialFrame { get { return KitHudArt.Read("dial_frame", Vector4.zero); } }
        public static Sprite EmptyBoar { get { return KitHudArt.Read("empty_boar", Vector4.zero); } }
    }
}
