/*
 * Maps font, colour and surface roles to assets for the themed menus. Sprites come from one of two
 * sets chosen by KitLook.Timber, and there are none when the theme is inactive. Fit scales an
 * Image's sprite tiling from the role's pixels-per-unit, its canvas and its sprite.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZalraRia.Cyribex.Crucible.UI
{
    ///<summary>Fonts, colours and surface sprites for the themed menus.</summary>
    public static class KitAppearance
    {
        /// <summary>
        /// The theme counts as active only when both the plugin and KitLook are on.
        /// </summary>
        public static bool Active => CrucibleUiPlugin.Active && KitLook.On;
        public static event Action Changed { add => KitLook.Changed += value; remove => KitLook.Changed -= value; }

        public static TMP_FontAsset Font(KitFontRole role) => role == KitFontRole.Title ? KitCanvas.Heading : KitCanvas.Font;
        public static Color Color(KitColorRole role) => KitUnity.Colour(KitAppearanceRules.Color(role));
        /// <summary>
        /// Field, cell and row roles use KitArt.Cell in both sets, and an unmapped role throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static Sprite Sprite(KitSurfaceRole role)
        {
            if (!Active) return null; // Vanilla defers to Jotunn; Codex-enabled themes use their folded named set.
            if (!KitLook.Timber)
                return role switch
                {
                    KitSurfaceRole.Window or KitSurfaceRole.Card => KitArt.BrownPanel,
                    KitSurfaceRole.Frame => null,
                    KitSurfaceRole.Inset or KitSurfaceRole.Field or KitSurfaceRole.Cell or KitSurfaceRole.Row => KitArt.Cell,
                    KitSurfaceRole.Button or KitSurfaceRole.ButtonDisabled or KitSurfaceRole.Tab => KitArt.BrownButton,
                    KitSurfaceRole.ButtonHover => KitArt.ButtonHover,
                    KitSurfaceRole.ButtonPressed => KitArt.ButtonPressed,
                    _ => throw new ArgumentOutOfRangeException(nameof(role))
                };
            // The Timber set gives disabled buttons their own sprite and frames a real sprite,
            // where the other set reuses the normal button sprite and returns no frame.
            return role switch
            {
                KitSurfaceRole.Window => KitForgedArt.WindowWood,
                KitSurfaceRole.Frame => KitForgedArt.WindowFrame,
                KitSurfaceRole.Inset => KitForgedArt.WindowInset,
                KitSurfaceRole.Card => KitForgedArt.SidePlate,
                KitSurfaceRole.Button or KitSurfaceRole.Tab => KitForgedArt.Button,
                KitSurfaceRole.ButtonHover => KitForgedArt.ButtonHover,
                KitSurfaceRole.ButtonPressed => KitForgedArt.ButtonPressed,
                KitSurfaceRole.ButtonDisabled => KitForgedArt.ButtonDisabled,
                KitSurfaceRole.Field or KitSurfaceRole.Cell or KitSurfaceRole.Row => KitArt.Cell,
                _ => throw new ArgumentOutOfRangeException(nameof(role))
            };
        }

        public static float PixelsPerUnit(KitSurfaceRole role) => KitAppearanceRules.PixelsPerUnit(role, KitLook.Timber);
        public static void Fit(Image image, KitSurfaceRole role) => Fit(image, PixelsPerUnit(role));
        /// <summary>
        /// A null image is ignored; with no canvas found or no sprite, 0 is passed to the
        /// multiplier rule in its place.
        /// </summary>
        public static void Fit(Image image, float pixelsPerUnit)
        {
            if (image == null) return;
            var root = image.canvas != null ? image.canvas : image.GetComponentInParent<Canvas>();
            float multiplier = KitAppearanceRules.Multiplier(pixelsPerUnit, root != null ? root.referencePixelsPerUnit : 0f, image.sprite != null ? image.sprite.pixelsPerUnit : 0f);
            // The image is written only when the value differs, so calling Fit again on an
            // unchanged image leaves it as it is.
            if (image.pixelsPerUnitMultiplier != multiplier) image.pixelsPerUnitMultiplier = multiplier;
        }
    }
}
