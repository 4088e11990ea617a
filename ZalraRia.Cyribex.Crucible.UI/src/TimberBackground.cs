using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// The Timber wallpaper: a child laid over a panel's own art, under all of its content, and
    /// carrying the wood marker that makes the panel count as themed wood. Removing it hides the
    /// child, so the panel's own art shows again.
    /// </summary>
    public static class TimberBackground
    {
        /// <summary>Panels under a forged frame: they take the forged window wood.</summary>
        private static readonly HashSet<Image> forged = new HashSet<Image>();
        /// <summary>Round panels: a square wallpaper cannot follow their edge, so they keep their own art.</summary>
        private static readonly HashSet<Image> round = new HashSet<Image>();

        public static void RegisterForged(Image image) { Register(forged, image); }

        public static void RegisterRound(Image image) { Register(round, image); }

        /// <summary>Draws the wallpaper over the image when on, or takes it away.</summary>
        public static void Apply(Image image, bool on)
        {
            if (image == null) return;
            Transform existing = image.transform.Find(KitThemeRules.WoodMarker);
            Sprite wood = on && !round.Contains(image) ? Wood(image) : null;
            if (wood == null)
            {
                if (existing != null && existing.gameObject.activeSelf) existing.gameObject.SetActive(false);
                return;
            }
            GameObject go = existing != null ? existing.gameObject
                : new GameObject(KitThemeRules.WoodMarker, typeof(RectTransform), typeof(Image));
            go.layer = image.gameObject.layer;
            RectTransform rect = (RectTransform)go.transform;
            if (existing == null) rect.SetParent(image.transform, false);
            // First, so the wallpaper covers the panel's art and draws under everything else on it.
            rect.SetAsFirstSibling();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            Image paper = go.GetComponent<Image>();
            paper.sprite = wood;
            paper.material = null;
            // The shared wallpaper repeats at one scale on every panel; the forged wood is one
            // picture stretched over its window.
            paper.type = wood.border == Vector4.zero && !forged.Contains(image) ? Image.Type.Tiled : Image.Type.Sliced;
            paper.color = Color.white;
            // Never in the way of the panel's own controls.
            paper.raycastTarget = false;
            if (!go.activeSelf) go.SetActive(true);
            NightShade.Track(paper);
        }

        private static Sprite Wood(Image image)
        {
            // A forged panel is themed whenever its caller asks; it prefers the forged window wood.
            if (forged.Contains(image)) return KitForgedArt.WindowWood ?? KitArt.Wallpaper;
            return KitLook.Timber ? KitArt.Wallpaper : null;
        }

        private static void Register(HashSet<Image> set, Image image)
        {
            if (image == null) return;
            // Destroyed images compare equal to null and are swept now and then, before the set grows.
            if (set.Count > 0 && set.Count % 64 == 0) set.RemoveWhere(known => known == null);
            set.Add(image);
        }
    }
}
