using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // Places a popup, starting beyond an open container's edge when one is open.
    public static class PopupPlace
    {
        private static readonly Vector3[] corners = new Vector3[4];
        private static RectTransform backgroundOf;
        private static UnityEngine.UI.Image background;

        public static void Under(InventoryGui gui, RectTransform popup, float slotLeft, float centre, float top, float gap)
        {
            // The popup goes beside the container only when the container is open and also active
            // in the hierarchy.
            bool beside = gui.IsContainerOpen() && gui.m_container.gameObject.activeInHierarchy;
            float x = KitPlacement.PopupX(slotLeft, centre, popup.sizeDelta.x,
                beside, beside ? RightEdge(gui, gui.m_container) : 0f, gap);

            Vector2 at = new Vector2(x, top);
            // Written only when the popup moves by more than 0.1 units, so an unchanged position
            // is not rewritten every frame.
            if ((popup.anchoredPosition - at).sqrMagnitude > 0.01f)
                popup.anchoredPosition = at;
        }

        // Measured from the panel's background art when it has one. Found once per panel and
        // kept by reference, rather than walking the children every frame.
        private static float RightEdge(InventoryGui gui, RectTransform panel)
        {
            // One cached background at a time, keyed on the panel. If the background is destroyed,
            // the check below falls back to the panel itself.
            if (panel != backgroundOf)
            {
                backgroundOf = panel;
                background = KitSkin.Background(panel);
            }

            RectTransform source = background != null ? background.rectTransform : panel;
            source.GetWorldCorners(corners);
            // corners[2] is the top-right world corner. In the player panel's space this gives how
            // far the container reaches past that panel's right edge: a right edge at 700 against
            // an xMax of 400 gives 300.
            return gui.m_player.InverseTransformPoint(corners[2]).x - gui.m_player.rect.xMax;
        }
    }
}
