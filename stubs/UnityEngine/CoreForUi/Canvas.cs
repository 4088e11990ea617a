// Stand-in for UnityEngine.Canvas, CanvasGroup, CanvasRenderer, RenderMode and Screen (Unity engine, UI): a root overlay canvas covers the screen (scaled by its CanvasScaler); nothing renders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    /// <summary>The screen (1920 x 1080).</summary>
    public static partial class Screen
    {
        static int screenWidth = 1920;
        static int screenHeight = 1080;

        public static int width => screenWidth;

        public static int height => screenHeight;

        public static Rect safeArea => new Rect(0f, 0f, screenWidth, screenHeight);
    }

    /// <summary>
    /// A canvas. A root canvas in screen space is fitted to the screen: its RectTransform takes the screen size
    /// divided by <see cref="scaleFactor"/>, sits at the screen centre and is scaled by the factor, so world
    /// positions under it are screen pixels.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed partial class Canvas : Behaviour
    {
        static readonly List<Canvas> canvases = new List<Canvas>();

        RenderMode mode = RenderMode.ScreenSpaceOverlay;
        float scale = 1f;

        public RenderMode renderMode
        {
            get => mode;
            set
            {
                mode = value;
                Fit();
            }
        }

        public Camera worldCamera { get; set; }

        public bool overrideSorting { get; set; }

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }

        public float referencePixelsPerUnit { get; set; } = 100f;

        public float scaleFactor
        {
            get => scale;
            set
            {
                scale = value > 0f ? value : 1f;
                Fit();
            }
        }

        public bool isRootCanvas => ParentCanvas() == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas up = ParentCanvas(); up != null; up = up.ParentCanvas())
                    root = up;
                return root;
            }
        }

        Canvas ParentCanvas()
        {
            Transform up = transform != null ? transform.parent : null;
            return up != null ? up.GetComponentInParent<Canvas>(true) : null;
        }

        void OnEnable()
        {
            if (!canvases.Contains(this))
                canvases.Add(this);
            Fit();
        }

        void OnDisable() => canvases.Remove(this);

        void OnTransformParentChanged() => Fit();

        /// <summary>Fits a root screen-space canvas to the screen.</summary>
        internal void Fit()
        {
            if (!Object.IsAlive(this) || mode == RenderMode.WorldSpace || !isRootCanvas)
                return;
            if (!(transform is RectTransform rt))
                return;
            float w = Screen.width, h = Screen.height;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w / scale, h / scale);
            rt.localScale = new Vector3(scale, scale, scale);
            rt.position = new Vector3(w * 0.5f, h * 0.5f, 0f);
        }

        /// <summary>Brings every enabled root canvas in line with the screen and its scaler.</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (Canvas canvas in canvases.ToArray())
                canvas.Fit();
        }
    }

    /// <summary>Fades and gates a subtree: alpha multiplies down the tree, interactable and blocksRaycasts are and-ed unless a group ignores its parents.</summary>
    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }

        /// <summary>Whether the groups above a transform (itself included) allow interaction.</summary>
        internal static bool AllowsInteraction(Transform from)
        {
            for (Transform t = from; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.isActiveAndEnabled)
                        continue;
                    if (!group.interactable)
                        return false;
                    if (group.ignoreParentGroups)
                        return true;
                }
            }
            return true;
        }
    }

    /// <summary>Holds what a graphic would draw with: its colour and alpha.</summary>
    public sealed partial class CanvasRenderer : Component
    {
        float alphaValue = 1f;
        Color colorValue = Color.white;

        public bool cullTransparentMesh { get; set; }

        public float GetAlpha() => alphaValue;

        public void SetAlpha(float alpha) => alphaValue = alpha;

        public void SetColor(Color color) => colorValue = color;
    }
}
