/*
 * Supplies inventory-screen controls and fits the game's inventory panels to a computed layout.
 * KitIconButton wraps a KitButton with a glyph child image, tints both from its on and usable
 * flags, and reports a click kind built from the Shift and Ctrl state. KitGlyphSprites builds a
 * 32×32 sprite for each glyph once and caches it, and KitWheel turns scroll input into integer
 * steps. KitInventoryScreen.Update runs while the inventory is visible: it measures the player
 * panel, asks the planner for a plan, moves and scales the crafting and info panels, scales the
 * player panel, and applies the plan to the registry. Close restores the saved positions and
 * scales, and the nested Contested class lets a panel axis give way to another writer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>Small persistent control whose click kind is derived at release.</summary>
    public sealed class KitIconButton
    {
        const string GlyphName = "Crucible_glyph";
        public Button Button { get; }
        public Image Glyph { get; }
        public KitGlyph Shape { get; private set; }
        bool on = true;
        bool usable = true;
        public bool On => on;
        public event Action<KitClickKind> Clicked;

        KitIconButton(Button button, Image glyph, KitGlyph shape)
        { Button = button; Glyph = glyph; Shape = shape; }

        /// <summary>Create an icon button centered at a point in the parent's space.</summary>
        public static KitIconButton Create(RectTransform parent, string name, KitGlyph glyph, Vector2 at, float size, Action<KitClickKind> click = null)
        {
            // The lambda captures made, which is still null until the constructor runs, so an
            // early click does nothing.
            KitIconButton made = null;
            var button = KitButton.Create(parent, name, "", () => made?.Click(), at, new Vector2(size, size));
            if (button == null) return null;
            // Reuses an existing child named GlyphName, if it has an Image, instead of adding a
            // second one.
            var image = GlyphImage(button.transform, size);
            made = new KitIconButton(button, image, glyph);
            if (click != null) made.Clicked += click;
            // Show applies the first tint with on and usable both true.
            made.SetGlyph(glyph); made.Show();
            return made;
        }

        public void SetGlyph(KitGlyph glyph)
        {
            Shape = glyph;
            if (Glyph != null) Glyph.sprite = KitGlyphSprites.Of(glyph);
        }
        /// <summary>Draw an existing sprite on the button, falling back to the glyph.</summary>
        public void SetSprite(Sprite sprite, bool tinted = true)
        {
            if (Glyph == null) return;
            // A null sprite falls back to the current shape's generated sprite.
            Glyph.sprite = sprite != null ? sprite : KitGlyphSprites.Of(Shape);
            Glyph.preserveAspect = true;
            // White holds only until the next Show, which sets the colour from the state.
            if (!tinted) Glyph.color = Color.white;
        }
        public void SetOn(bool value) { on = value; Show(); }
        public void SetUsable(bool value) { usable = value; if (Button != null) Button.interactable = value; Show(); }
        public void Tooltip(string topic, string text) { KitTooltip.Set(Button != null ? Button.gameObject : null, topic, text); }

        /// <summary>
        /// The field usable follows the decision's Interactable, not the parameter, which shadows
        /// it.
        /// </summary>
        public KitControlDecision Block(BlockedOption option, bool usable = true)
        {
            var decision = KitControls.Decide(usable, option, CrucibleUiPlugin.Language, null);
            KitButton.Apply(Button, decision);
            this.usable = decision.Interactable;
            Show();
            return decision;
        }

        public void Wheel(Action<int> step) { KitWheel.Add(Button != null ? Button.gameObject : null, step); }
        /// <summary>
        /// Shift and Ctrl are read when the button fires, so the kind reflects the keys held at
        /// that moment.
        /// </summary>
        void Click() { Clicked?.Invoke(KitClicks.Of(CyribexInput.ShiftHeld, CyribexInput.CtrlHeld)); }
        void Show()
        {
            if (Button == null) return;
            // Only the Lit state tints the button; the glyph colour follows every state.
            var state = KitClicks.Toggle(on, usable);
            GameButtons.Tint(Button, state == KitTabVisual.Lit);
            if (Glyph != null) Glyph.color = KitUnity.Colour(KitControls.TextColour(state));
        }
        static Image GlyphImage(Transform button, float size)
        {
            var child = KitUnity.FindLive(button, GlyphName);
            if (child != null)
            {
                var existing = child.GetComponent<Image>();
                if (existing != null) return existing;
            }
            var box = new GameObject(GlyphName, typeof(RectTransform), typeof(Image)) { layer = button.gameObject.layer };
            var rect = (RectTransform)box.transform;
            rect.SetParent(button, false);
            // Glyph size comes from KitIconLayout for a square button of this size.
            var placement = KitIconLayout.Glyph(new KitVector(size, size));
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(placement.Width, placement.Height);
            var image = box.GetComponent<Image>();
            // Keeps clicks on the button graphic instead of the glyph.
            image.raycastTarget = false;
            image.preserveAspect = true;
            return image;
        }
    }

    public static class KitGlyphSprites
    {
        /// <summary>
        /// One sprite per glyph; an entry whose sprite was destroyed is rebuilt, because Unity's
        /// null check fails for destroyed objects.
        /// </summary>
        static readonly Dictionary<KitGlyph, Sprite> sprites = new Dictionary<KitGlyph, Sprite>();
        public static Sprite Of(KitGlyph glyph)
        {
            if (sprites.TryGetValue(glyph, out var existing) && existing != null) return existing;
            string id = KitGlyphs.SpriteName(glyph);
            // DontUnloadUnusedAsset keeps cached textures alive through
            // Resources.UnloadUnusedAssets.
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = id, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
            texture.SetPixels32(KitPaintUnity.White(KitGlyphs.Alpha(glyph)));
            // Uploads without mipmaps and marks the texture non-readable, which frees its CPU
            // copy.
            texture.Apply(false, true);
            var made = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            made.name = id; made.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprites[glyph] = made;
        }
    }

    /// <summary>Wheel on a button; up steps up.</summary>
    public sealed class KitWheel : MonoBehaviour, IScrollHandler
    {
        Action<int> step;
        public static KitWheel Add(GameObject part, Action<int> step)
        {
            // Returns null and adds nothing for a null object or step.
            if (part == null || step == null) return null;
            var wheel = part.GetComponent<KitWheel>();
            if (wheel == null) wheel = part.AddComponent<KitWheel>();
            // Each object keeps one component; a later Add replaces the earlier step.
            wheel.step = step;
            return wheel;
        }

        public void OnScroll(PointerEventData data)
        {
            int delta = KitClicks.Wheel(data.scrollDelta.y);
            if (delta == 0 || step == null) return;
            // Errors are logged rather than passed back into the event system.
            try { step(delta); }
            catch (Exception ex) { CrucibleUiPlugin.Log?.Error($"Crucible.UI: wheel on {name} failed: {ex}"); }
        }
    }

    /// <summary>Fits the vanilla split screen below Cyribex HUD; never changes HUD or menu scale.</summary>
    public static class KitInventoryScreen
    {
        /// <summary>
        /// Records per panel what was last written and from where; if another writer moves an axis
        /// back to its earlier value, that axis keeps the other writer's value until Reset.
        /// </summary>
        sealed class Contested
        {
            const float Epsilon = 0.05f;
            bool wrote, yieldX, yieldY;
            Vector3 before, written;
            public static Contested For(RectTransform panel)
            {
                int id = panel.GetInstanceID();
                if (!panels.TryGetValue(id, out var existing)) panels[id] = existing = new Contested();
                return existing;
            }
            public static void Reset() { panels.Clear(); }
            public Vector3 Yield(Vector3 now, Vector3 at)
            {
                if (wrote)
                {
                    // Example: before.x 100, written 200, and the next frame shows now.x 100, so
                    // something restored it, and X yields from then on.
                    if (Mathf.Abs(written.x - before.x) > Epsilon && Mathf.Abs(now.x - before.x) <= Epsilon) yieldX = true;
                    if (Mathf.Abs(written.y - before.y) > Epsilon && Mathf.Abs(now.y - before.y) <= Epsilon) yieldY = true;
                }
                if (yieldX) at.x = now.x; if (yieldY) at.y = now.y;
                // A write counts only when the target differs from the current position by more
                // than 0.05 units, since 0.05² is 0.0025.
                wrote = (now - at).sqrMagnitude > .0025f; before = now; written = at;
                return at;
            }
        }
        /// <summary>
        /// Keyed by instance ID and cleared in Close, so yields last one inventory session.
        /// </summary>
        static readonly Dictionary<int, Contested> panels = new Dictionary<int, Contested>();
        /// <summary>
        /// Key holds the original localPosition and Value the original localScale, captured before
        /// the first change and restored in Close.
        /// </summary>
        static readonly Dictionary<RectTransform, KeyValuePair<Vector3, Vector3>> placed = new Dictionary<RectTransform, KeyValuePair<Vector3, Vector3>>();
        static bool wasVisible;
        static KitScreenPlan plan;
        static RectTransform root;
        static RectTransform crafting;
        static RectTransform info;
        static bool scaledPlayer;
        static readonly KitScreenPlanner planner = new KitScreenPlanner();
        static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Scale from the previous plan; Measure divides by it to recover the unscaled player
        /// panel.
        /// </summary>
        static float appliedScale = 1f;
        /// <summary>
        /// Crafting region size last announced through RegionsChanged.
        /// </summary>
        static KitVector lastCrafting;

        public static bool Active { get; private set; }
        public static float Scale => Active && plan != null ? plan.Scale : 1f;
        public static KitScreenPlan Plan => plan;
        /// <summary>Latest world-anchored right column in HUD-corner coordinates.</summary>
        public static KitRect CraftingRegion => Active && plan != null ? plan.Rect(KitRegion.Crafting) : new KitRect(0, 0, 0, 0);
        public static RectTransform Root => root;
        public static event Action RegionsChanged;
        public static bool Owns(RectTransform panel) => Active && panel != null && (panel == crafting || panel == info);

        internal static void Update()
        {
            var gui = InventoryGui.instance;
            // Closes once when the inventory is hidden, has no player, or the layout is off.
            if (gui == null || gui.m_player == null || !InventoryGui.IsVisible() || !KitLook.ScreenLayoutOn)
            {
                if (wasVisible || Active) Close(gui);
                wasVisible = false; return;
            }
            wasVisible = true;
            root = gui.m_player.parent as RectTransform;
            // A root under one unit wide or tall skips the frame and leaves the previous state in
            // place.
            if (root == null || root.rect.width < 1f || root.rect.height < 1f) return;
            crafting = gui.m_crafting; info = gui.m_infoPanel as RectTransform;
            plan = planner.Plan(Measure(gui));
            appliedScale = plan.Scale; Active = true;
            var region = plan.Rect(KitRegion.Crafting);
            // Fires only for changes above one unit: width 400 to 400.6 stays quiet, while 400 to
            // 402 raises RegionsChanged.
            if (Mathf.Abs(region.Width - lastCrafting.X) > 1f || Mathf.Abs(region.Height - lastCrafting.Y) > 1f)
            {
                lastCrafting = new KitVector(region.Width, region.Height); RaiseChanged();
            }
            // The crafting panel's top-right corner goes to the region's XMax and YMax.
            PlaceGamePanel(crafting, plan.Rect(KitRegion.Crafting), plan.Scale);
            PlaceGamePanel(info, plan.Rect(KitRegion.Header), plan.Scale);
            ScalePlayer(gui.m_player, plan.Scale);
            KitScreen.Registry.Apply(plan);
        }
        static void RaiseChanged()
        {
            // A failing subscriber is logged as a warning and does not stop the layout pass.
            try { RegionsChanged?.Invoke(); } catch (Exception ex) { CrucibleUiPlugin.Log?.Warning("Screen layout handler failed: " + ex.GetType().Name + ": " + ex.Message); }
        }
        static KitScreenInput Measure(InventoryGui gui)
        {
            gui.m_player.GetWorldCorners(corners);
            var center = gui.m_player.position;
            float renderedScale = Mathf.Max(0.01f, appliedScale);
            // Undoes the current scaling around the panel's position: at scale 0.8, a corner 80
            // units out maps to 100; the 0.01 floor prevents division by zero.
            var bottomLeft = ToRoot(center + (corners[0] - center) / renderedScale); var topRight = ToRoot(center + (corners[2] - center) / renderedScale);
            var registry = KitScreen.Registry;
            var input = registry.Input(root.rect.width, root.rect.height, new KitVector(Mathf.Max(1f, gui.m_player.rect.width), Mathf.Max(1f, gui.m_player.rect.height)));
            // LeftMargin is measured from the root's left edge, and TopMargin down from its top
            // edge.
            input.LeftMargin = bottomLeft.x; input.TopMargin = root.rect.height - topRight.y;
            // A size already reported to the registry takes precedence over the game panel's own
            // size.
            if (!registry.TryReported(KitRegion.Crafting, out _) && crafting != null) input.Crafting = new KitVector(crafting.rect.width, crafting.rect.height);
            if (!registry.TryReported(KitRegion.Header, out _) && info != null) input.HeaderHeight = info.rect.height;
            return input;
        }
        static Vector2 ToRoot(Vector3 world)
        {
            var local = root.InverseTransformPoint(world);
            // Returns Y-up coordinates from the root rect's bottom-left corner.
            return new Vector2(local.x - root.rect.xMin, local.y - root.rect.yMin);
        }
        static void PlaceGamePanel(RectTransform panel, KitRect region, float scale)
        {
            // Only crafting and info are moved, and only while Active.
            if (panel == null || !Owns(panel)) return;
            // Saves the original only on first placement, so later frames cannot overwrite it with
            // scaled values.
            if (!placed.ContainsKey(panel)) placed[panel] = new KeyValuePair<Vector3, Vector3>(panel.localPosition, panel.localScale);
            if (!Mathf.Approximately(panel.localScale.x, scale)) panel.localScale = new Vector3(scale, scale, 1f);
            PlaceCorner(panel, new Vector2(1f, 1f), region.XMax, region.YMax);
        }
        /// <summary>Shrink the player panel only while the plan scales down; restore it afterwards.</summary>
        static void ScalePlayer(RectTransform player, float scale)
        {
            // Restores scale one only if this code shrank the panel, leaving other scaling alone.
            if (scale < 1f) { scaledPlayer = true; if (!Mathf.Approximately(player.localScale.x, scale)) player.localScale = new Vector3(scale, scale, 1f); }
            else if (scaledPlayer) { scaledPlayer = false; player.localScale = Vector3.one; }
        }
        static void Close(InventoryGui gui)
        {
            // Also clears Contested, so axis yields do not carry into the next session.
            Active = false; appliedScale = 1f; lastCrafting = KitVector.Zero;
            KitScreen.Registry.HideAll();
            Contested.Reset();
            // Destroyed panels fail the null check and are skipped.
            foreach (var entry in placed) if (entry.Key != null) { entry.Key.localScale = entry.Value.Value; entry.Key.localPosition = entry.Value.Key; }
            placed.Clear();
            if (scaledPlayer && gui != null && gui.m_player != null) gui.m_player.localScale = Vector3.one;
            scaledPlayer = false;
        }
        /// <summary>Put a panel's top-left at a top-left rectangle in the HUD coordinate space.</summary>
        public static void PlaceTopLeft(RectTransform panel, KitRect rect)
        { PlaceCorner(panel, new Vector2(0f, 1f), rect.XMin, rect.YMax); }

        /// <summary>Put a panel's top-right at a top-left rectangle in the HUD coordinate space.</summary>
        public static void PlaceTopRight(RectTransform panel, KitRect rect)
        { PlaceCorner(panel, new Vector2(1f, 1f), rect.XMax, rect.YMax); }

        static void PlaceCorner(RectTransform panel, Vector2 corner, float x, float y)
        {
            if (panel == null || root == null || panel.parent == null) return;
            // x and y are measured from the root rect's lower-left corner, then converted to world
            // space and then to the parent's local space.
            var world = root.TransformPoint(new Vector3(root.rect.xMin + x, root.rect.yMin + y, 0f));
            var local = panel.parent.InverseTransformPoint(world);
            var size = Vector2.Scale(panel.rect.size, new Vector2(Mathf.Abs(panel.localScale.x), Mathf.Abs(panel.localScale.y)));
            // Shifts from the pivot to the chosen corner using the scaled size: pivot (0.5, 0.5),
            // corner (1, 1) and size 200×100 give local minus (100, 50).
            var at = new Vector3(local.x - (corner.x - panel.pivot.x) * size.x, local.y - (corner.y - panel.pivot.y) * size.y, panel.localPosition.z);
            at = Contested.For(panel).Yield(panel.localPosition, at);
            // Moves the panel only if it shifts more than 0.05 units, which avoids jitter and
            // needless writes.
            if ((panel.localPosition - at).sqrMagnitude > .0025f) panel.localPosition = at;
        }
    }
}
