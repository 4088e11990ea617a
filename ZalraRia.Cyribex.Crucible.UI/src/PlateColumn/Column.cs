using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI.PlateColumn
{
    /// <summary>The plate column's tie to the game's inventory: its tooltip banner.</summary>
    public static class Column
    {
        /// <summary>
        /// Gives a tooltip the banner the live inventory uses for its items, read from the player
        /// grid's element prefab. False, leaving the tooltip as it was, while the inventory has no
        /// placed grid or its element carries no tooltip banner.
        /// </summary>
        public static bool DressTooltip(InventoryGui gui, UITooltip tip)
        {
            if (gui == null || tip == null || gui.m_playerGrid == null) return false;
            GameObject element = gui.m_playerGrid.m_elementPrefab;
            UITooltip banner = element != null ? element.GetComponent<UITooltip>() : null;
            if (banner == null || banner.m_tooltipPrefab == null) return false;
            tip.m_tooltipPrefab = banner.m_tooltipPrefab;
            return true;
        }
    }
}
