/*
 * Builds one HUD panel with its own sorting canvas set above the inventory canvas, and registers
 * it with KitHudLayout. Products push visibility, scale, opacity and a default position into the
 * panel through SetPosition and Update, and each push calls KitHudLayout.Apply. The layout calls
 * Present back with a HudLayoutState whose set values override the product's own. KitHudLayoutDrag
 * forwards pointer drags on the panel to the same layout. KitHudOccupancy measures a panel as a
 * Y-down rectangle relative to a HUD root, and finds the lowest bottom edge among other products'
 * published rectangles that overlap a given x-range.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>Moves inventory panels that belong to the HUD; inventory screens keep visual authorship.</summary>
    public sealed class KitHudLayoutDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Passed unchecked to every drag callback; only OnDisable tests it for null.
        /// </summary>
        internal KitHudPanel Panel;
        public void OnBeginDrag(PointerEventData data) { KitHudLayout.BeginDrag(Panel, data); }
        public void OnDrag(PointerEventData data) { KitHudLayout.MoveDrag(Panel, data); }
        public void OnEndDrag(PointerEventData data) { KitHudLayout.EndDrag(Panel, false); }
        /// <summary>
        /// Ends an unfinished drag when the object is disabled, passing true where a normal release
        /// passes false.
        /// </summary>
        void OnDisable() { if (Panel != null) KitHudLayout.EndDrag(Panel, true); }
    }

    public static class KitHudOccupancy
    {
        /// <summary>
        /// Shared buffer filled by GetWorldCorners, so Measure allocates no array; calls must not
        /// overlap.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Result for a null root or panel, an inactive panel or an empty rectangle; the first item
        /// is the visibility flag and the rest are zero.
        /// </summary>
        static readonly Tuple<bool, float, float, float, float> Hidden = Tuple.Create(false, 0f, 0f, 0f, 0f);

        /// <summary>Rectangle of a visible HUD panel in that HUD's coordinate space.</summary>
        public static Tuple<bool, float, float, float, float> Measure(RectTransform root, RectTransform panel)
        {
            if (root == null || panel == null || !panel.gameObject.activeInHierarchy) return Hidden;
            panel.GetWorldCorners(corners);
            // GetWorldCorners fills the array clockwise from bottom-left, so index 0 is
            // bottom-left and index 2 is top-right, both mapped into root space.
            var bottomLeft = root.InverseTransformPoint(corners[0]); var topRight = root.InverseTransformPoint(corners[2]);
            // Min and Max keep left below right even if the panel is flipped; subtracting xMin
            // measures from the root's left edge.
            float left = Mathf.Min(bottomLeft.x, topRight.x) - root.rect.xMin, right = Mathf.Max(bottomLeft.x, topRight.x) - root.rect.xMin;
            // Y is flipped to run downward from the root's top edge: with yMax 540, a corner at
            // local y 500 gives top 40.
            float top = root.rect.yMax - Mathf.Max(bottomLeft.y, topRight.y), bottom = root.rect.yMax - Mathf.Min(bottomLeft.y, topRight.y);
            // Tuple order is visible, left, top, width, height.
            return right > left && bottom > top ? Tuple.Create(true, left, top, right - left, bottom - top) : Hidden;
        }

        /// <summary>Return a descending Y-down coordinate for a panel that reuses an occupied x-range.</summary>
        public static float Lowest(CapabilityRegistry registry, string ownProductId, float left, float right)
        {
            // -1 means no overlapping panel, or no registry.
            float stack = -1f;
            if (registry == null) return stack;
            HudLayoutRules.Rect candidate;
            bool visible = false;
            float x = 0f, y = 0f, width = 0f, height = 0f;
            foreach (var provider in registry.ResolveEach<Func<Tuple<bool, float, float, float, float>>>(
                "cyribex.hud.occupied", Cyribex.Contracts.HudOccupiedContract.ContractVersion))
            {
                // Skips this product's own entry, unreadable or hidden entries, and rectangles
                // outside the x-range; touching edges do not overlap: with left 100 and right 200,
                // x 200 is skipped, as is x 50 with width 50.
                if (provider.Key == ownProductId || !Cyribex.Contracts.HudOccupiedContract.TryRead(provider.Value, out visible, out x, out y, out width, out height)
                    || !visible || x >= right || x + width <= left) continue;
                candidate = new HudLayoutRules.Rect(x, y, width, height);
                // Keeps the largest bottom edge, because in Y-down space a larger value is lower
                // on screen.
                if (candidate.Y + candidate.Height > stack) stack = candidate.Y + candidate.Height;
            }
            return stack;
        }
    }

    /// <summary>
    /// One stable panel under HudRoot in Valheim space. No UI Toolkit; no private HUD fields.
    /// </summary>
    public sealed class KitHudPanel : IDisposable
    {
        /// <summary>
        /// Controls raycast blocking and interactivity for the whole panel in Present.
        /// </summary>
        readonly CanvasGroup group;
        bool disposed;
        /// <summary>
        /// Last alpha given to the background; Present compares against it so Restyle runs only on
        /// a change.
        /// </summary>
        float opacity = 1f;
        /// <summary>
        /// Stored Y-down, so y grows downward; Present negates it.
        /// </summary>
        Vector2 automaticPosition;
        bool productVisible, cursorFree;
        float productScale = 1f, productOpacity = 1f;

        public RectTransform Root { get; }
        public RectTransform Content => Root;
        internal Vector2 AutomaticPosition => automaticPosition;
        internal bool ProductVisible => productVisible;
        internal float ProductScale => productScale;
        internal float ProductOpacity => productOpacity;
        /// <summary>
        /// Adds the CanvasGroup and subscribes Restyle to look changes; Dispose removes the
        /// subscription.
        /// </summary>
        KitHudPanel(RectTransform root)
        {
            Root = root;
            group = root.gameObject.AddComponent<CanvasGroup>();
            KitPanel.Background(root).raycastTarget = false;
            KitLook.Changed += Restyle;
        }

        /// <summary>Create a child named exactly as the product's HUD root transform.</summary>
        public static KitHudPanel Create(Transform hudRoot, string name, Vector2 size, Vector2 position)
            => Create(hudRoot, name, size, position, "com.cyribex.crucible.ui", name);

        /// <summary>Create an identity-bearing panel and register it with the shared arbiter.</summary>
        public static KitHudPanel Create(Transform hudRoot, string name, Vector2 size, Vector2 position, string owner, string id)
        {
            // Identity is checked before any object is created.
            KitHudLayout.ValidateIdentity(owner, id);
            RectTransform root = KitPanel.Create(hudRoot, name, size, false);
            // Callers must handle a null panel when KitPanel.Create fails.
            if (root == null) return null;
            KitForged.SidePlate(root);
            // Pivot at top-left so the position reads as left/top.
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0f, 1f);
            var hudCanvas = hudRoot.GetComponentInParent<Canvas>();
            Canvas inventoryCanvas = InventoryGui.instance != null ? InventoryGui.instance.GetComponentInParent<Canvas>() : null;
            var canvas = root.gameObject.AddComponent<Canvas>();
            // Sort above the inventory canvas so the panel stays visible over it.
            canvas.overrideSorting = true;
            if (hudCanvas != null) canvas.sortingLayerID = hudCanvas.sortingLayerID;
            // Uses the inventory canvas order plus 50, or 650 if no inventory canvas exists: an
            // inventory at 10 gives 60.
            canvas.sortingOrder = (inventoryCanvas != null ? inventoryCanvas.sortingOrder : 600) + 50;
            // A canvas that overrides sorting needs its own raycaster for its graphics to receive
            // pointer events.
            root.gameObject.AddComponent<GraphicRaycaster>();
            var panel = new KitHudPanel(root);
            panel.SetPosition(position);
            KitHudLayout.Register(panel, owner, id);
            return panel;
        }

        /// <summary>Publish whether an owned HUD control may receive rebinding input.</summary>
        public void SetInteractive(UnityEngine.UI.Graphic graphic, bool interactive)
        { if (graphic != null) graphic.raycastTarget = interactive; }

        /// <summary>Set the old default position only; the user override remains unchanged.</summary>
        public void SetPosition(Vector2 position)
        {
            if (disposed || Root == null) return;
            // A default only; a user placement remains authoritative.
            automaticPosition = position;
            KitHudLayout.Apply(this);
        }

        /// <summary>Give the shared arbiter the product's current visibility and non-mutating appearance.</summary>
        public void Update(bool visible, bool cursorFree, float scale, float backgroundOpacity)
        {
            if (disposed || Root == null) return;
            productVisible = visible; this.cursorFree = cursorFree;
            // Out-of-range scale is clamped, so 5 becomes 3 and 0.2 becomes 0.5; a value that
            // fails Finite falls back to 1.
            productScale = HudLayoutRules.Finite(scale) ? Mathf.Clamp(scale, 0.5f, 3f) : 1f;
            productOpacity = HudLayoutRules.Finite(backgroundOpacity) ? Mathf.Clamp01(backgroundOpacity) : 1f;
            KitHudLayout.Apply(this);
        }

        /// <summary>
        /// Layout values win when set: Scale above 0, Opacity at or above 0, and Placed means the
        /// layout owns the position.
        /// </summary>
        internal void Present(HudLayoutState state, bool editing)
        {
            if (disposed || Root == null) return;
            Root.gameObject.SetActive(productVisible && !state.Hidden);
            // Input is accepted only while the cursor is free or while the layout is being edited.
            group.blocksRaycasts = group.interactable = cursorFree || editing;
            var background = KitPanel.Background(Root);
            if (background != null) background.raycastTarget = editing;
            Root.localScale = Vector3.one * (state.Scale > 0f ? state.Scale : productScale);
            // With a top-left anchor, the stored (10, 40) becomes anchored (10, -40), which is 40
            // units down.
            if (!state.Placed) Root.anchoredPosition = new Vector2(automaticPosition.x, -automaticPosition.y);
            float effective = state.Opacity >= 0f ? state.Opacity : productOpacity;
            if (!Mathf.Approximately(opacity, effective)) { opacity = effective; Restyle(); }
            // Runs after any Restyle in this call, because Restyle forces blocksRaycasts off; this
            // lets the background take raycasts while editing.
            if (background != null) { var fade = background.GetComponent<CanvasGroup>(); if (fade != null) fade.blocksRaycasts = editing; }
        }

        /// <summary>
        /// Runs on KitLook.Changed and on opacity changes; it refreshes the panel, then applies
        /// opacity to a CanvasGroup on the background, creating one if needed.
        /// </summary>
        void Restyle()
        {
            if (disposed || Root == null) return;
            KitPanel.Refresh(Root);
            var background = KitPanel.Background(Root);
            if (background == null) return;
            var fade = background.GetComponent<CanvasGroup>();
            if (fade == null) fade = background.gameObject.AddComponent<CanvasGroup>();
            fade.alpha = opacity;
            fade.blocksRaycasts = false;
        }

        /// <summary>
        /// Safe to call twice; deactivates first because Destroy takes effect only at the end of
        /// the frame.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return; disposed = true;
            KitHudLayout.Unregister(this);
            KitLook.Changed -= Restyle;
            if (Root != null) { Root.gameObject.SetActive(false); UnityEngine.Object.Destroy(Root.gameObject); }
        }
    }
}
