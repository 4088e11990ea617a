/*
 * Docks registered command panels beneath Valheim's inventory player panel. Update closes the dock
 * when nothing is registered or the inventory is hidden. Otherwise it takes a Watch snapshot of
 * the inventory layout. Only when that snapshot, the dock root or the registry's dirty flag
 * changes does it measure the room below the panels and hand it to the registry. The chosen root
 * is shared state: PlaceTopLeft, InRoot, Drawn and ToRoot all work in root space, with the root's
 * bottom-left corner as origin, so they rely on Update having set root first.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Keeps an attached command dock below Valheim's inventory.
    /// </summary>
    public static class KitUnderInventoryDock
    {
        /// <summary>
        /// Reused by every InRoot call for GetWorldCorners, so no array is allocated per measure.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        private static bool open;
        /// <summary>
        /// Snapshot taken at the last applied measure; Update skips remeasuring while a new
        /// snapshot matches it.
        /// </summary>
        private static Watch last;
        private static RectTransform root;
        /// <summary>
        /// Guards the event subscriptions so the handlers are added once rather than on every
        /// Update.
        /// </summary>
        private static bool subscribed;

        /// <summary>
        /// Null while closed, so callers never place panels against a root from an earlier opening.
        /// </summary>
        public static RectTransform Root => open ? root : null;

        public static void PlaceTopLeft(RectTransform panel, KitRect rect)
        {
            if (panel == null || root == null || panel.parent == null)
            {
                return;
            }
            // rect.XMin counts from the root's left edge and rect.YMax from its bottom edge, so
            // this is the requested top-left corner in world space.
            Vector3 top = root.TransformPoint(new Vector3(
                root.rect.xMin + rect.XMin, root.rect.yMin + rect.YMax, 0f));
            Vector3 local = panel.parent.InverseTransformPoint(top);
            Vector2 size = Vector2.Scale(panel.rect.size, new Vector2(
                Mathf.Abs(panel.localScale.x), Mathf.Abs(panel.localScale.y)));
            // Shifts from the corner to the pivot: with pivot (0.5, 0.5) and a scaled size of 200
            // by 100, the pivot sits 100 right of and 50 below the corner, while z is kept.
            Vector3 target = new Vector3(
                local.x + panel.pivot.x * size.x, local.y - (1f - panel.pivot.y) * size.y,
                panel.localPosition.z);
            // Moves only when off by more than 0.05 units (0.0025 squared), so tiny drift does not
            // rewrite the position on every call.
            if ((panel.localPosition - target).sqrMagnitude > 0.0025f)
            {
                panel.localPosition = target;
            }

            Image background = KitSkin.Background(panel);
            if (background == null || !background.gameObject.activeInHierarchy)
            {
                return;
            }
            KitRect body = InRoot(panel);
            KitRect frame = InRoot(background.rectTransform);
            // Loss is the furthest the background frame reaches past the panel on any side; a
            // frame with XMin 10 around a body with XMin 14 gives 4, and a frame lying inside on
            // every side gives a negative value.
            float loss = Mathf.Max(
                Mathf.Max(body.XMin - frame.XMin, frame.XMax - body.XMax),
                Mathf.Max(body.YMin - frame.YMin, frame.YMax - body.YMax));
            KitUnderInventory.Registry.ReportFrame(loss);
        }

        internal static void Update()
        {
            KitUnderInventoryRegistry registry = KitUnderInventory.Registry;
            if (!registry.HasEntries)
            {
                if (open)
                {
                    Close(registry);
                }
                return;
            }

            // Layout or look changes mark the registry dirty, so the next Update remeasures even
            // when every watched value is unchanged.
            if (!subscribed)
            {
                subscribed = true;
                KitInventoryScreen.RegionsChanged += () => KitUnderInventory.MarkDirty();
                KitLook.Changed += () => KitUnderInventory.MarkDirty();
            }

            InventoryGui gui = InventoryGui.instance;
            RectTransform player = gui != null ? gui.m_player : null;
            // The pattern match also binds dockRoot, which becomes the dock root.
            if (player == null || !InventoryGui.IsVisible() ||
                !(player.parent is RectTransform dockRoot) ||
                !player.gameObject.activeInHierarchy)
            {
                if (open)
                {
                    Close(registry);
                }
                return;
            }

            // Each value here can move the space below the inventory, so a change in any one of
            // them forces a remeasure.
            var now = new Watch
            {
                RootSize = dockRoot.rect.size,
                PlayerPosition = player.localPosition,
                PlayerSize = player.rect.size,
                PlayerScale = player.localScale,
                ScreenWidth = Screen.width,
                ScreenHeight = Screen.height,
                Container = gui.IsContainerOpen(),
                ContainerPosition = gui.m_container != null
                    ? gui.m_container.localPosition : Vector2.zero,
                ContainerSize = gui.m_container != null
                    ? gui.m_container.rect.size : Vector2.zero,
                Layout = KitInventoryScreen.Active,
                CraftingLeft = KitInventoryScreen.CraftingRegion.XMin
            };
            // Nothing moved since the last apply, so the registry keeps its current room.
            if (open && ReferenceEquals(root, dockRoot) && !registry.Dirty && Same(now, last))
            {
                return;
            }

            open = true;
            root = dockRoot;
            last = now;
            registry.Apply(Measure(gui, player, now));
        }

        /// <summary>
        /// All eleven fields must match; a difference in any one of them counts as a change.
        /// </summary>
        private static bool Same(Watch a, Watch b)
            => a.RootSize == b.RootSize && a.PlayerPosition == b.PlayerPosition
               && a.PlayerSize == b.PlayerSize && a.PlayerScale == b.PlayerScale
               && a.ScreenWidth == b.ScreenWidth && a.ScreenHeight == b.ScreenHeight
               && a.Container == b.Container && a.ContainerPosition == b.ContainerPosition
               && a.ContainerSize == b.ContainerSize && a.Layout == b.Layout
               && a.CraftingLeft == b.CraftingLeft;

        private static KitUnderInventoryRoom Measure(
            InventoryGui gui, RectTransform player, Watch now)
        {
            KitRect equipment = Drawn(player);
            KitRect? container = null;
            if (now.Container && gui.m_container != null && gui.m_container.gameObject.activeInHierarchy)
            {
                container = Drawn(gui.m_container);
            }
            // By default the room reaches the root's full width. When the crafting region is
            // active and starts right of the player panel, the room stops 4 units short of it:
            // width 1920, crafting left 1400 and player right 600 give 1396.
            float rightLimit = root.rect.width;
            if (now.Layout)
            {
                KitRect bodyRight = InRoot(player);
                if (now.CraftingLeft > bodyRight.XMax)
                {
                    rightLimit = Mathf.Min(rightLimit, now.CraftingLeft - 4f);
                }
            }
            return KitUnderInventoryRoom.Under(
                equipment, container, 70f, 0f, rightLimit);
        }

        private static KitRect InRoot(RectTransform rect)
        {
            // Corners 0 and 2 are the bottom-left and top-right, so the two points become the
            // rectangle's min and max in root space.
            rect.GetWorldCorners(corners);
            Vector2 first = ToRoot(corners[0]);
            Vector2 second = ToRoot(corners[2]);
            return KitRect.MinMax(first.x, first.y, second.x, second.y);
        }

        private static KitRect Drawn(RectTransform panel)
        {
            KitRect body = InRoot(panel);
            Image background = KitSkin.Background(panel);
            if (background != null && background.gameObject.activeInHierarchy)
            {
                KitRect frame = InRoot(background.rectTransform);
                return KitRect.MinMax(
                    Mathf.Min(body.XMin, frame.XMin), Mathf.Min(body.YMin, frame.YMin),
                    Mathf.Max(body.XMax, frame.XMax), Mathf.Max(body.YMax, frame.YMax));
            }
            // Without a visible background, the body is padded by the skin's panel overhang,
            // scaled by the panel's y scale relative to the root's; a panel at lossy y 0.5 under a
            // root at 1 halves it, and a root with zero y scale falls back to ratio 1.
            float ratio = root.lossyScale.y != 0f
                ? Mathf.Abs(panel.lossyScale.y / root.lossyScale.y) : 1f;
            // KitSkin owns the common contact overhang; this no-region
            // fallback uses the same measure in the command surface's scale.
            float overhang = KitSkin.PanelOverhang * ratio;
            return KitRect.MinMax(
                body.XMin - overhang, body.YMin - overhang, body.XMax + overhang, body.YMax + overhang);
        }

        private static Vector2 ToRoot(Vector3 world)
        {
            Vector3 local = root.InverseTransformPoint(world);
            // Subtracting the rect minimum puts the origin at the root's bottom-left: with a
            // centred pivot and width 200, xMin is -100, so local x -100 becomes 0.
            return new Vector2(local.x - root.rect.xMin, local.y - root.rect.yMin);
        }

        private static void Close(KitUnderInventoryRegistry registry)
        {
            // Clears root along with open so Root reads null and the next Update starts fresh,
            // then hides every registered panel.
            open = false;
            root = null;
            registry.HideAll();
        }

        private struct Watch
        {
            public Vector2 RootSize;
            public Vector2 PlayerPosition;
            public Vector2 PlayerSize;
            public Vector2 PlayerScale;
            public int ScreenWidth;
            public int ScreenHeight;
            public bool Container;
            public Vector2 ContainerPosition;
            public Vector2 ContainerSize;
            public bool Layout;
            public float CraftingLeft;
        }
    }
}
