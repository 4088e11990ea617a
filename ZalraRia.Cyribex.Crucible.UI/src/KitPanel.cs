/*
 * Creates centred panels, each with a stretched "Bkg" image as its first child that uses a wood
 * sprite taken from the game, and records every background in a static list. The first Create
 * subscribes RefreshAll to KitLook.Changed. After that, each look change reskins all live panels
 * and drops the destroyed ones. Circle panels are also registered with TimberBackground and kept
 * in the round set, so Skin can give them the ring sprite. Refresh reskins a single panel on
 * demand.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public static class KitPanel
    {
        /// <summary>
        /// Holds every background Create made. Entries for destroyed objects compare equal to null
        /// and are removed in RefreshAll.
        /// </summary>
        private static readonly List<Image> panels = new List<Image>();
        /// <summary>
        /// Holds the backgrounds created with circle set; Skin checks membership here before
        /// applying the ring sprite.
        /// </summary>
        private static readonly HashSet<Image> round = new HashSet<Image>();
        private static Sprite gameWood;
        /// <summary>
        /// Keeps the static event handler from being added again by each later Create.
        /// </summary>
        private static bool hooked;

        public static RectTransform Create(Transform parent, string name, Vector2 size, bool circle = false)
        {
            if (!CrucibleUiPlugin.Active || parent == null) return null;
            Hook();
            RectTransform panel = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            panel.SetParent(parent, false);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchorMax = panel.anchorMin = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = size;

            GameObject backgroundObject = new GameObject("Bkg", typeof(RectTransform), typeof(Image));
            RectTransform background = (RectTransform)backgroundObject.transform;
            background.SetParent(panel, false);
            // Kept as the first child, so it renders behind anything added to the panel.
            background.SetAsFirstSibling();
            background.anchorMin = Vector2.zero;
            // Anchors at 0 and 1 tie the background's edges to the panel, so it follows the
            // panel's size.
            background.anchorMax = Vector2.one;
            background.anchoredPosition = Vector2.zero;
            Image image = backgroundObject.GetComponent<Image>();
            image.sprite = GameWood();
            // Sliced drawing keeps the wood border's corners unstretched at any panel size.
            image.type = Image.Type.Sliced;
            if (circle)
            {
                TimberBackground.RegisterRound(image);
                round.Add(image);
            }
            // The ring override in Skin runs after KitSkin and KitForged, so it replaces whatever
            // sprite those two set.
            Skin(image);
            panels.Add(image);
            return panel;
        }

        public static Image Background(RectTransform panel)
        {
            return KitSkin.Background(panel);
        }

        public static void Refresh(RectTransform panel)
        {
            Image image = KitSkin.Background(panel);
            if (image != null) Skin(image);
        }

        private static void Skin(Image image)
        {
            KitSkin.Background(image);
            KitForged.SkinSidePlate(image);
            // The ring applies only to circle panels, only with the look on and not timber, and
            // only when the ring art loaded. Simple type stops the ring from being sliced.
            if (round.Contains(image) && KitLook.On && !KitLook.Timber && KitArt.RingPanel != null)
            {
                image.sprite = KitArt.RingPanel;
                image.type = Image.Type.Simple;
            }
        }

        private static void RefreshAll()
        {
            // Iterates backwards so RemoveAt does not skip the entry that follows.
            for (int i = panels.Count - 1; i >= 0; i--)
            {
                if (panels[i] == null) panels.RemoveAt(i);
                else Skin(panels[i]);
            }
        }

        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            KitLook.Changed += RefreshAll;
        }

        private static Sprite GameWood()
        {
            // Only a found sprite is cached. While no wood sprite exists, each call searches
            // again.
            if (gameWood != null) return gameWood;
            Image inventory = InventoryGui.instance != null ? KitSkin.Background(InventoryGui.instance.m_player) : null;
            Sprite sprite = inventory != null ? KitSkin.GameSprite(inventory) : null;
            // The inventory panel's sprite is used only when its name passes the wood check.
            if (sprite != null && KitThemeRules.IsWoodSprite(sprite.name)) return gameWood = sprite;

            // Falls back to scanning all loaded sprites; the first one whose name passes the check
            // is used.
            foreach (Sprite candidate in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (candidate != null && KitThemeRules.IsWoodSprite(candidate.name)) return gameWood = candidate;
            }
            return null;
        }
    }
}
