/*
 * Builds a hidden panel that ignores clicks, grows in height to fit its children and, on ShowAt,
 * sits near a screen point inside its parent. Create adds a sorting canvas above the parent's
 * canvas and a vertical layout. ShowAt activates and rebuilds the layout before measuring, so the
 * fitted size feeds the clamp in KitCardLayout.FloatTopLeft. Hide and Dispose do nothing after
 * disposal.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// A non-blocking informational card. The host supplies the point; the card
    /// clamps it after sizing.
    /// </summary>
    public sealed class KitFloatingCard : System.IDisposable
    {
        private bool disposed;
        public RectTransform Root { get; }
        public RectTransform Content => Root;
        public bool Visible => Root != null && Root.gameObject.activeSelf;

        private KitFloatingCard(RectTransform root)
        {
            Root = root;
        }

        /// <summary>
        /// Returns null in headless mode or when no panel is made; width is raised to at least 32.
        /// </summary>
        public static KitFloatingCard Create(RectTransform parent, string name, float width = KitCardLayout.FloatWidth)
        {
            if (!CyribexHeadless.AllowsUi)
            {
                return null;
            }
            var panel = KitPanel.Create(parent, name, new Vector2(Mathf.Max(32f, width), 32f), false);
            if (panel == null)
            {
                return null;
            }
            panel.pivot = new Vector2(0f, 1f);
            // Anchoring at the parent's bottom-left makes anchoredPosition an offset from
            // bounds.min, which ShowAt relies on; the top-left pivot matches the top-left point it
            // computes.
            panel.anchorMin = panel.anchorMax = new Vector2(0f, 0f);
            KitPanel.Background(panel).raycastTarget = false;
            // The card takes no clicks or focus, so it never blocks the UI beneath it.
            var group = panel.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            var canvas = panel.gameObject.AddComponent<Canvas>();
            // Its own canvas sorts 100 above the nearest parent canvas so it draws over sibling
            // content.
            canvas.overrideSorting = true;
            var inherited = parent.GetComponentInParent<Canvas>();
            if (inherited != null)
            {
                canvas.sortingLayerID = inherited.sortingLayerID;
                canvas.sortingOrder = inherited.sortingOrder + 100;
            }
            var layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
            var pad = Mathf.CeilToInt(KitCardLayout.Padding);
            layout.padding = new RectOffset(pad, pad, pad, pad);
            layout.spacing = 4f;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // Only height follows content; width stays as created.
            var fitter = panel.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            panel.gameObject.SetActive(false);
            return new KitFloatingCard(panel);
        }

        public void ShowAt(Vector2 screenPoint, Camera eventCamera = null)
        {
            if (disposed || Root == null)
            {
                return;
            }
            var parent = Root.parent as RectTransform;
            if (parent == null)
            {
                return;
            }
            Root.gameObject.SetActive(true);
            // Rebuilding after activation makes Root.rect hold the fitted height before the clamp.
            LayoutRebuilder.ForceRebuildLayoutImmediate(Root);
            // If the point cannot be mapped, the card stays visible at its previous position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenPoint, eventCamera, out var local))
            {
                return;
            }
            var bounds = parent.rect;
            var position = KitCardLayout.FloatTopLeft(
                KitUnity.Vector(local), KitUnity.Vector(Root.rect.size),
                KitUnity.Rect(bounds), KitSkin.PanelOverhang);
            // FloatTopLeft works in the parent's rect space, so bounds.min is subtracted; with min
            // (-400, -300) and position (-100, 200), anchoredPosition becomes (300, 500).
            Root.anchoredPosition = KitUnity.Vector(position) - bounds.min;
        }

        public void Hide()
        {
            if (!disposed && Root != null)
            {
                Root.gameObject.SetActive(false);
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (Root != null)
            {
                Object.Destroy(Root.gameObject);
            }
        }
    }
}
