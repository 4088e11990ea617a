using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Dresses the game's own wood panels (crafting, character dialogs, settings) in the Timber
    /// look while "Theme Game Panels" asks for it: the wallpaper over the wood and the forged frame
    /// around it, both as children, so the game's own image is never changed. Panels are found by
    /// a scan of a bounded number of images per frame. A panel another theme claims is handed over
    /// through <see cref="TryRelease"/> and then left alone.
    /// </summary>
    public static class GamePanelTheme
    {
        private const float Rescan = 1f;
        private static readonly HashSet<Image> dressed = new HashSet<Image>();
        /// <summary>Panels handed to another theme; this one never dresses them again.</summary>
        private static readonly HashSet<Image> released = new HashSet<Image>();
        private static readonly List<Image> dead = new List<Image>();
        private static Image[] scan;
        private static int scanned;
        private static float next;
        private static bool initialized, dirty;

        public static void Initialize()
        {
            // Once, and only where UI is allowed; the first Update dresses what is on.
            if (initialized || !CyribexHeadless.AllowsUi) return;
            initialized = dirty = true;
            KitLook.Changed += Changed;
        }

        private static void Changed()
        {
            dirty = true;
            next = 0f;
        }

        public static void Update()
        {
            if (!initialized || !CrucibleUiPlugin.Active) return;
            if (!KitLook.On || !KitLook.ThemeGamePanels)
            {
                // Off: every dressed panel returns to the game's look, and the scan stops.
                foreach (Image image in dressed) if (image != null) Dress(image, false);
                dressed.Clear();
                scan = null;
                dirty = false;
                return;
            }
            if (dirty)
            {
                // A look change redraws what is already dressed.
                dirty = false;
                foreach (Image image in dressed) if (image != null) Dress(image, true);
            }
            if (scan == null || scanned >= scan.Length)
            {
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + Rescan;
                Prune();
                scan = Resources.FindObjectsOfTypeAll<Image>();
                scanned = 0;
            }
            int end = KitScan.End(scanned, scan.Length);
            for (; scanned < end; scanned++) Consider(scan[scanned]);
        }

        /// <summary>
        /// True when this theme does not hold the image or lets go of it, so the caller may restyle
        /// it; false when its frame was changed by someone else and cannot be handed over cleanly.
        /// </summary>
        public static bool TryRelease(Image image)
        {
            if (image == null) return true;
            if (dressed.Contains(image))
            {
                if (!KitForged.TryReleaseGamePanel(image)) return false;
                TimberBackground.Apply(image, false);
                dressed.Remove(image);
            }
            released.Add(image);
            return true;
        }

        private static void Consider(Image image)
        {
            if (image == null || dressed.Contains(image) || released.Contains(image)
                || !image.enabled || !image.gameObject.activeInHierarchy) return;
            Sprite sprite = image.sprite;
            bool marked = image.transform.Find(KitThemeRules.WoodMarker) != null;
            bool slicedOrTiled = image.type == Image.Type.Sliced || image.type == Image.Type.Tiled;
            if (!KitThemeRules.IsGamePanel(marked, slicedOrTiled, image.fillCenter,
                    sprite != null ? sprite.name : null, image.name)) return;
            // Only the game's own panels: not the kit's, not another mod's, and none that another
            // theme already holds or reserves.
            if (KitUiOwnership.Of(image.transform) != KitUiOwner.Native || KitSkin.Owns(image)
                || KitNativeMenus.Owns(image) || KitNativeMenus.Reserves(image) || KitNativeDialogs.Owns(image)) return;
            dressed.Add(image);
            Dress(image, true);
        }

        private static void Dress(Image image, bool on)
        {
            if (on) TimberBackground.RegisterForged(image);
            TimberBackground.Apply(image, on);
            KitForged.GamePanel(image, on);
        }

        private static void Prune()
        {
            foreach (Image image in dressed) if (image == null) dead.Add(image);
            foreach (Image image in dead) dressed.Remove(image);
            dead.Clear();
            released.RemoveWhere(image => image == null);
        }
    }
}
