/*
 * Builds a grid of cells under a parent, anchored at its top-left and spaced one step apart, and
 * looks cells up by column and row. Create sizes the root to columns times step by rows times
 * step. It then fills the cell list row by row, so At can map (x, y) to index y * Columns + x.
 * Navigator and Block both go through At: Block marks a cell with BlockedCell, and the navigator's
 * predicate reads that mark back. Refresh reapplies KitSkin to each cell's Image.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // A fixed-geometry cell grid for picker arrays. Cells are the game's inventory cell prefab when the inventory
    // exists; otherwise they are plain images sized to the step less the gap.
    public sealed class KitCellGrid
    {
        /// <summary>
        /// Only fallback cells subtract this gap. With the default step of 70, a fallback cell is
        /// 64 by 64.
        /// </summary>
        public const float CellGap = 6f;

        public int Columns { get; }
        public int Rows { get; }
        public float Step { get; }
        public RectTransform Root { get; }
        public IReadOnlyList<GameObject> Cells => cells;
        private readonly List<GameObject> cells = new List<GameObject>();

        private KitCellGrid(RectTransform root, int columns, int rows, float step)
        {
            Root = root;
            Columns = columns;
            Rows = rows;
            Step = step;
        }

        /// <summary>
        /// Uses the player grid's element spacing when the inventory GUI and its grid both exist,
        /// and 70 otherwise.
        /// </summary>
        public static float GameStep => global::InventoryGui.instance != null && global::InventoryGui.instance.m_playerGrid != null
            ? global::InventoryGui.instance.m_playerGrid.m_elementSpace : 70f;

        public static KitCellGrid Create(RectTransform parent, string name, int columns, int rows, Vector2 at, float step = 0f)
        {
            // Callers get null, not an empty grid, when the plugin is inactive, the parent is
            // missing or either dimension is zero or negative.
            if (!CrucibleUiPlugin.Active || parent == null || columns <= 0 || rows <= 0) return null;
            // A step of zero or less, which is the default, takes the game's spacing as it is at
            // the moment of the call.
            if (step <= 0f) step = GameStep;

            RectTransform root = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            root.SetParent(parent, false);
            root.pivot = new Vector2(0f, 1f);
            root.anchorMax = root.anchorMin = new Vector2(0f, 1f);
            root.anchoredPosition = at;
            // For example, 3 columns by 2 rows at step 70 give a 210 by 140 root.
            root.sizeDelta = new Vector2(columns * step, rows * step);

            KitCellGrid grid = new KitCellGrid(root, columns, rows, step);
            GameObject prefab = global::InventoryGui.instance != null && global::InventoryGui.instance.m_playerGrid != null
                ? global::InventoryGui.instance.m_playerGrid.m_elementPrefab : null;
            // Rows form the outer loop and columns the inner one, which is the order the index
            // formula in At relies on.
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < columns; x++) grid.cells.Add(grid.Cell(prefab, x, y));
            return grid;
        }

        public GameObject At(int x, int y)
        {
            // Out-of-range coordinates return null, so Block on such a cell passes null to
            // BlockedCell.Mark, and the navigator treats the cell as not selectable.
            if (x < 0 || y < 0 || x >= Columns || y >= Rows) return null;
            // With 4 columns, cell (1, 2) is at index 2 * 4 + 1 = 9.
            return cells[y * Columns + x];
        }

        // A blocked cell keeps its place but is not navigated to.
        public void Block(int x, int y, bool blocked) => BlockedCell.Mark(At(x, y), blocked);

        // Missing, inactive and blocked cells are skipped.
        public GridNavigator Navigator(bool wrap = false)
        {
            return new GridNavigator(Columns, Rows, c =>
            {
                GameObject go = At(c.X, c.Y);
                return go != null && go.activeInHierarchy && !BlockedCell.IsBlocked(go);
            }, null, wrap);
        }

        public void Refresh()
        {
            foreach (GameObject cell in cells)
            {
                if (cell != null) KitSkin.Cell(cell.GetComponent<Image>());
            }
        }

        private GameObject Cell(GameObject prefab, int x, int y)
        {
            // A prefab instance keeps its own pivot and size. Only the fallback object has them
            // set below.
            GameObject cell = prefab != null ? Object.Instantiate(prefab, Root) : new GameObject("cell", typeof(RectTransform), typeof(Image));
            cell.name = "cell_" + x + "_" + y;
            // Parents the fallback object, which is created without a parent, into Root's local
            // space. Passing false keeps local coordinates.
            cell.transform.SetParent(Root, false);
            // Forces the cell active whatever active state the source object had.
            cell.SetActive(true);
            RectTransform rect = (RectTransform)cell.transform;
            rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            // Places the cell's centre; y is negative because the grid grows down from the
            // top-left anchor. For example, x = 1, y = 0 at step 70 gives (105, -35).
            rect.anchoredPosition = new Vector2(x * Step + Step / 2f, -(y * Step + Step / 2f));
            if (prefab == null)
            {
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(Step - CellGap, Step - CellGap);
            }
            KitSkin.Cell(cell.GetComponent<Image>());
            return cell;
        }
    }
}
