/*
 * Creates a thin strip in the divider colour to separate cards and columns. Its LayoutElement
 * fixes the strip's thickness on one axis and lets it stretch on the other. Its sizeDelta repeats
 * that thickness for parents without a layout group.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Thin strips between cards and columns, in the divider colour.
    /// </summary>
    public static class KitDivider
    {
        /// <summary>A divider strip, horizontal unless vertical is set.</summary>
        public static Image Create(Transform parent, string name, bool vertical = false) {
            // Returns null when the plugin is inactive, UI is not allowed, or there is no parent.
            if (!CrucibleUiPlugin.Active || !CyribexHeadless.AllowsUi || parent == null) return null;

            GameObject host = new GameObject(name,
                typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            host.layer = parent.gameObject.layer;
            host.transform.SetParent(parent, false);

            Image image = host.GetComponent<Image>();
            image.color = KitUnity.Colour(KitCardLayout.DividerColour);
            // The strip takes no raycasts, so clicks pass through to whatever lies beneath it.
            image.raycastTarget = false;

            LayoutElement layout = host.GetComponent<LayoutElement>();
            float thickness = KitCardLayout.DividerThickness;
            if (vertical) {
                layout.minWidth = layout.preferredWidth = thickness;
                layout.flexibleWidth = 0f;
                layout.flexibleHeight = 1f;
            } else {
                layout.minHeight = layout.preferredHeight = thickness;
                layout.flexibleHeight = 0f;
                layout.flexibleWidth = 1f;
            }
            ((RectTransform)host.transform).sizeDelta = vertical
                ? new Vector2(thickness, 0f) : new Vector2(0f, thickness);
            return image;
        }
    }
}
