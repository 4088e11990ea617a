using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible {
    // One object on the way from an image up to the root, with what is known about who
    // owns it.
    public readonly struct KitUiNode {
        public KitUiNode(string name, bool valheim, bool cyribex, bool foreign, bool foreignContainer) {
            Name = name; Valheim = valheim; Cyribex = cyribex;
            Foreign = foreign; ForeignContainer = foreignContainer;
        }
        public string Name { get; }
        public bool Valheim { get; }
        public bool Cyribex { get; }
        public bool Foreign { get; }
        public bool ForeignContainer { get; }
    }

    // The pure half of the Look switch. Every rule is here so it can be proved; Unity only
    // supplies the renderer and the atlas.
    public static class KitThemeRules {
        public const string WoodMarker = "Crucible_timberwood";
        public const string FrameName = "Crucible_frame";

        /// <summary>
        /// TIMBER applies only when the Look is on and the theme is Timber.
        /// </summary>
        public static bool Timber(bool lookOn, KitThemeKind theme) {
            return lookOn && theme == KitThemeKind.Timber;
        }

        // The window face for each Look, decided once.
        public static string PanelArt(bool timber) {
            return timber ? "timber_background" : "panel";
        }

        // TIMBER uses its own timber button where that art is available; otherwise the
        // ordinary button is kept.
        public static string ButtonArt(bool timber, bool timberButtonAvailable) {
            return timber && timberButtonAvailable ? "timber_button" : "button";
        }

        // A Valheim wood-panel sprite starts with "woodpanel_", excluding masks and the
        // "woodpanel_flik" family.
        public static bool IsWoodSprite(string name) {
            // Null is never wood. The tests are ordinal: "woodpanel_a" counts, while
            // "woodpanel_a_mask" and "woodpanel_flikx" do not.
            return name != null
                   && name.StartsWith("woodpanel_", StringComparison.Ordinal)
                   && !name.EndsWith("_mask", StringComparison.Ordinal)
                   && !name.StartsWith("woodpanel_flik", StringComparison.Ordinal);
        }

        // The wood marker, or a sliced/tiled wood sprite that fills its centre, makes a game
        // panel - except the frame's own image.
        public static bool IsGamePanel(bool hasWoodMarker, bool slicedOrTiled, bool fillCenter, string spriteName, string imageName) {
            // The frame's own image is never a game panel, even when it carries the wood marker.
            return (hasWoodMarker
                    || (slicedOrTiled && fillCenter && IsWoodSprite(spriteName)))
                   && imageName != FrameName;
        }

        // Walk the ancestors from the image toward the root. The FIRST one whose owner is
        // recognised decides: ours -> Cyribex, Valheim's -> native, foreign -> shared.
        // Anything unrecognised keeps walking upward.
        public static KitUiOwner UiOwner(IEnumerable<KitUiNode> fromImageUp) {
            foreach (KitUiNode node in fromImageUp) {
                // Within one node a foreign container wins over our own marks, then ours, then
                // Valheim's, then a plain foreign mark. A node marked both Valheim and Cyribex
                // counts as Cyribex.
                if (node.ForeignContainer) { return KitUiOwner.Foreign; }
                if (node.Cyribex || IsCyribexName(node.Name)) { return KitUiOwner.Cyribex; }
                if (node.Valheim) { return KitUiOwner.Native; }
                if (node.Foreign) { return KitUiOwner.Foreign; }
            }
            // An empty walk, or one with no recognised owner, is treated as foreign.
            return KitUiOwner.Foreign;
        }
        /// <summary>
        /// The prefix test is ordinal, so it is case-sensitive. WoodMarker and FrameName both start
        /// with "Crucible_", so objects with those names count as ours.
        /// </summary>
        public static bool IsCyribexName(string name) {
            return name != null
                   && (name.StartsWith("Crucible_", StringComparison.Ordinal)
                       || name.StartsWith("Cyribex_", StringComparison.Ordinal));
        }

        // Game panels are a third theme decision, separate from the UI Look.
        public static bool ThemeGamePanels(KitGamePanels setting, bool requested) {
            // Always ignores the request and Auto follows it. Any other setting never themes game
            // panels.
            return setting == KitGamePanels.Always
                   || (setting == KitGamePanels.Auto && requested);
        }
    }

    // How many objects a scan visits per frame.
    public static class KitScan {
        public const int PerFrame = 500;

        /// <summary>
        /// Capped at total. For example, scanned 1200 of 1500 ends at 1500, and scanned 0 of 2000
        /// ends at 500.
        /// </summary>
        public static int End(int scanned, int total) {
            return Math.Min(total, scanned + PerFrame);
        }
    }

    // The catalogue of every dressing this mod draws, as pure data. The art is embedded
    // under ResourcePrefix; the sprite names carry SpritePrefix.
    public static class KitArtCatalog {
        public const string ResourcePrefix = "Crucible.UI.assets.";
        public const string SpritePrefix = "Crucible_";

        private const float PanelPixelsPerUnit = 200f;
        private const float PanelBorder = 32f;
        private const float ButtonBorder = 12f;

        public static string Resource(string name) {
            // For example, "panel" becomes "Crucible.UI.assets.panel.png".
            return ResourcePrefix + name + ".png";
        }
        public static string SpriteName(string name) {
            return SpritePrefix + name;
        }

        public static readonly IReadOnlyList<string> SlotIcons = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] {
            "ammo", "back", "backpack", "chest", "food", "head", "key", "legs", "mead",
            "purse", "tackle", "tacklebox", "trinket", "utility"
        });
        public static readonly IReadOnlyList<string> UiArt = BuildArt();

        private static IReadOnlyList<string> BuildArt() {
            List<string> list = new List<string>(new[] {
                "timber_background", "timber_button", "panel", "cell", "button", "button_hover", "button_pressed",
                "ring_panel", "ring_line", "map_frame_large", "compass_strip", "heading_plate",
                "compass_plank", "compass_inset", "iron_rivet", "window_wood", "window_frame", "window_inset", "button_wood", "button_wood_hover", "button_wood_pressed", "button_wood_disabled",
                "side_plate", "dial_frame", "empty_boar"
            });
            // Slot icons follow the fixed art in SlotIcons order, as "icon_ammo" through
            // "icon_utility".
            foreach (string slot in SlotIcons) { list.Add("icon_" + slot); }
            return list.AsReadOnly();
        }

        // The 9-slice border of each panel art, in PIXELS. pixelsPerUnit decides how many
        // pixels the border occupies on screen. A negative border asks for a proportional one.
        public static void Spec(string name, out float pixelsPerUnit, out float border) {
            switch (name) {
                case "panel":
                    pixelsPerUnit = PanelPixelsPerUnit; border = PanelBorder;
                    break;
                case "timber_button":
                    // The negative border sends Slice down the proportional path, with 5 as the
                    // authored size.
                    pixelsPerUnit = 100f; border = -5f;
                    break;
                case "map_frame_large":
                    pixelsPerUnit = PanelPixelsPerUnit; border = 56f;
                    break;
                case "button": case "button_hover": case "button_pressed":
                    pixelsPerUnit = 100f; border = ButtonBorder;
                    break;
                default:
                    // No slice: the art is drawn as it is.
                    pixelsPerUnit = 100f; border = 0f;
                    break;
            }
        }

        public static KitSlice Slice(string name, int width, int height) {
            Spec(name, out float pixelsPerUnit, out float border);
            return Slice(name, width, height, pixelsPerUnit, border);
        }
        public static KitSlice Slice(string name, int width, int height, float pixelsPerUnit, float border) {
            // Checked before any border maths, so a zero or negative size never reaches the slice.
            if (width <= 0 || height <= 0) {
                throw new ArgumentException("An image has a positive size.", nameof(width));
            }
            KitRect area = new KitRect(0, 0, width, height);
            if (border < 0) {
                // A proportional border: 13% of the smaller edge of the image, with
                // pixelsPerUnit scaled so it lands at the authored size on screen.
                float authored = -border;
                // For example, a 400x100 image with border -5 gives border ceil(100 * 0.13) = 13
                // and pixelsPerUnit 13 * 100 / 5 = 260.
                border = KitMath.CeilToInt(KitMath.Min(width, height) * 0.13f);
                pixelsPerUnit = border * 100 / authored;
            }
            // This replaces whatever the proportional step produced, so the timber button's border
            // always comes from its inner face.
            if (name == "timber_button") {
                // The timber button's usable face is an inner rectangle of its image; the
                // border is a quarter of that face's height.
                area = new KitRect(width * 0.028744327f, height * 0.17276166f,
                                   width * 0.94301564f, height * 0.69482976f);
                border = area.Height * .25f;
                // For example, with height 200 the face is 138.97 tall, the border is 34.74 and
                // pixelsPerUnit is 694.8. The border then spans 5/100 of a unit, the same authored
                // size Spec gives.
                pixelsPerUnit = border * 100 / 5;
            }
            return new KitSlice(area, pixelsPerUnit, border);
        }
    }

    // One readable area of the art, plus the slice constants Unity needs to draw it.
    public readonly struct KitSlice {
        public KitSlice(KitRect area, float pixelsPerUnit, float border) {
            Area = area; PixelsPerUnit = pixelsPerUnit; Border = border;
        }
        public KitRect Area { get; }
        public float PixelsPerUnit { get; }
        public float Border { get; }
    }
}
