using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Dresses kit panel backgrounds and cells in the current look and returns them to the game's
    /// own art when the look is off. Every image dressed here is claimed, so the native-menu and
    /// dialog themes leave it alone.
    /// </summary>
    public static class KitSkin
    {
        /// <summary>The child that holds a panel's background, the game's name for it.</summary>
        private const string BackgroundName = "Bkg";
        private const float Overhang = 6f;

        /// <summary>The game's own look of each image, captured the first time it is dressed.</summary>
        private static readonly Dictionary<Image, (Sprite Sprite, Material Material, Color Color, Image.Type Type, float Ppu)> game = new();

        /// <summary>
        /// How far a dressed background reaches past its panel on each side; the frame's contact
        /// bleed. Zero while the game's own wood is shown.
        /// </summary>
        public static float PanelOverhang => KitLook.On ? Overhang : 0f;

        /// <summary>True for an image this class dressed, so no other theme may take it.</summary>
        public static bool Owns(Image image) => image != null && game.ContainsKey(image);

        /// <summary>A panel's background image: its "Bkg" child, else its own image.</summary>
        public static Image Background(RectTransform panel)
        {
            if (panel == null) return null;
            Transform child = panel.Find(BackgroundName);
            Image image = child != null ? child.GetComponent<Image>() : null;
            return image != null ? image : panel.GetComponent<Image>();
        }

        /// <summary>Dresses one background in the current look.</summary>
        public static void Background(Image image) => Panel(image, false);

        /// <summary>The sprite the game gave an image, even while it is dressed.</summary>
        public static Sprite GameSprite(Image image)
        {
            if (image == null) return null;
            return game.TryGetValue(image, out var look) ? look.Sprite : image.sprite;
        }

        /// <summary>
        /// Dresses a panel background: the game's wood under the Timber wallpaper, the Brown panel
        /// art, or the game's own look with the look off. A round panel keeps its outline.
        /// </summary>
        public static void Panel(Image image, bool round)
        {
            if (image == null) return;
            if (round) TimberBackground.RegisterRound(image);
            var look = Capture(image);
            RectTransform rect = image.rectTransform;
            // The background overhangs the panel by the same amount on every side.
            rect.offsetMin = new Vector2(-PanelOverhang, -PanelOverhang);
            rect.offsetMax = new Vector2(PanelOverhang, PanelOverhang);
            Sprite brown = KitLook.On && !KitLook.Timber ? KitArt.BrownPanel : null;
            TimberBackground.Apply(image, KitLook.Timber);
            if (brown != null)
            {
                image.sprite = brown;
                image.material = null;
                image.type = Image.Type.Sliced;
                image.color = KitUnity.Colour(KitPalette.PanelTint);
                KitAppearance.Fit(image, KitSurfaceRole.Window);
            }
            else
            {
                // Timber keeps the game's wood under its wallpaper; Brown without art and the look
                // off show the game's own art.
                image.sprite = look.Sprite;
                image.material = look.Material;
                image.type = look.Type;
                image.color = look.Color;
                image.pixelsPerUnitMultiplier = look.Ppu;
            }
            NightShade.Track(image);
        }

        /// <summary>
        /// Dresses one cell in the kit's cell art. Cells keep their colour at night, so they are
        /// never shaded. With the look off the game's own cell returns.
        /// </summary>
        public static void Cell(Image image)
        {
            if (image == null) return;
            var look = Capture(image);
            Sprite cell = KitLook.On ? KitArt.Cell : null;
            if (cell != null)
            {
                image.sprite = cell;
                image.material = null;
                image.type = Image.Type.Sliced;
                image.color = Color.white;
                KitAppearance.Fit(image, KitSurfaceRole.Cell);
                return;
            }
            image.sprite = look.Sprite;
            image.material = look.Material;
            image.type = look.Type;
            image.color = look.Color;
            image.pixelsPerUnitMultiplier = look.Ppu;
        }

        private static (Sprite Sprite, Material Material, Color Color, Image.Type Type, float Ppu) Capture(Image image)
        {
            if (game.TryGetValue(image, out var look)) return look;
            // Destroyed images compare equal to null and are swept before a new one is recorded.
            if (game.Count > 0 && game.Count % 64 == 0)
            {
                var dead = new List<Image>();
                foreach (Image known in game.Keys) if (known == null) dead.Add(known);
                foreach (Image known in dead) game.Remove(known);
            }
            look = (image.sprite, image.material, image.color, image.type, image.pixelsPerUnitMultiplier);
            game[image] = look;
            return look;
        }
    }
}
