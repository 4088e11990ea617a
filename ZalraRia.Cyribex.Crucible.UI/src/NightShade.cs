using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Darkens the kit's dressed wood at night the way the game's own panels darken, following
    /// <see cref="NightShadeCurve"/>. The shade is a grey on each image's renderer, so the colours
    /// the kit and the game assign stay untouched and the alpha is kept.
    /// </summary>
    public static class NightShade
    {
        private static readonly HashSet<Image> tracked = new HashSet<Image>();
        private static readonly List<Image> dead = new List<Image>();
        /// <summary>The exposure painted now: 1 is daylight.</summary>
        private static float current = 1f;

        /// <summary>Shades an image from now on; tracking twice is harmless.</summary>
        public static void Track(Image image)
        {
            if (image == null) return;
            if (tracked.Add(image) || current < 1f) Paint(image);
        }

        /// <summary>Moves the exposure one step toward the scene's light and repaints on a change.</summary>
        public static void Update()
        {
            float target = NightShadeCurve.Target(KitLook.Night, KitLook.On, Player.m_localPlayer != null,
                Ambient.r, Ambient.g, Ambient.b, Sun.r, Sun.g, Sun.b);
            if (!NightShadeCurve.Moves(current, target)) return;
            current = NightShadeCurve.Step(current, target, Time.unscaledDeltaTime);
            foreach (Image image in tracked)
            {
                if (image == null) dead.Add(image);
                else Paint(image);
            }
            foreach (Image image in dead) tracked.Remove(image);
            dead.Clear();
        }

        private static Color Ambient => RenderSettings.ambientLight;

        /// <summary>The sun's light: its colour at its intensity, black when there is no sun.</summary>
        private static Color Sun
        {
            get
            {
                Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                return sun != null && sun.enabled ? sun.color * sun.intensity : Color.black;
            }
        }

        private static void Paint(Image image)
        {
            CanvasRenderer renderer = image.canvasRenderer;
            renderer.SetColor(new Color(current, current, current, renderer.GetAlpha()));
        }
    }
}
