/*
 * Shortens the build menu's piece view, and the image-bearing rects around it, so the active piece
 * buttons leave less empty space. It does this by raising each rect's bottom offset. Harmony field
 * refs read BuildUi's private view and button container. Each Fit first restores every rect it
 * moved before, then stops if the look is off or nothing needs shrinking. Otherwise it recomputes
 * the raises from the current layout.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

internal static class KitBuildFit
{
    private static readonly AccessTools.FieldRef<global::BuildUi, RectTransform> ViewRef =
        AccessTools.FieldRefAccess<global::BuildUi, RectTransform>("m_pieceView");
    private static readonly AccessTools.FieldRef<global::BuildUi, RectTransform> ContainerRef =
        AccessTools.FieldRefAccess<global::BuildUi, RectTransform>("m_pieceButtonsContainer");

    /// <summary>
    /// Holds each raised rect's original bottom offset, so repeated fits restore that value instead
    /// of stacking raises.
    /// </summary>
    private static readonly Dictionary<RectTransform, float> bottoms = new();
    /// <summary>
    /// Scratch buffer shared by every GetWorldCorners call here.
    /// </summary>
    private static readonly Vector3[] corners = new Vector3[4];

    internal static void Fit(global::BuildUi ui)
    {
        var view = ViewRef(ui);
        var container = ContainerRef(ui);
        var grid = container != null ? container.GetComponent<GridLayoutGroup>() : null;
        if (view == null || grid == null) return;

        // Iterates a copy of the keys because destroyed rects are removed from the dictionary
        // inside the loop.
        foreach (var rect in new List<RectTransform>(bottoms.Keys))
        {
            if (rect == null) { bottoms.Remove(rect); continue; }
            Restore(rect);
        }
        // Restoring runs before this check, so turning the look off puts every rect back.
        if (!KitLook.On) return;

        var columns = grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount ? grid.constraintCount
            : KitBuildTabRules.FitColumns(container.rect.width - grid.padding.horizontal, grid.cellSize.x, grid.spacing.x);
        var activeButtons = 0;
        foreach (Transform child in container) if (child.gameObject.activeSelf) activeButtons++;

        var shrink = KitBuildTabRules.FitShrink(activeButtons, columns,
            grid.cellSize.y, grid.spacing.y, grid.padding.vertical, view.rect.height);
        // A shrink of zero or less leaves the restored layout as it is.
        if (shrink <= 0f) return;

        // Corner 0 is bottom-left, 1 top-left and 2 top-right; the vertical world scale serves as
        // a one-pixel tolerance.
        view.GetWorldCorners(corners);
        var viewBottom = corners[0].y;
        var viewTop = corners[1].y;
        var viewX = (corners[0].x + corners[2].x) / 2f;
        var pixel = view.lossyScale.y;

        var enclosing = new List<(RectTransform rect, int depth, float baseHeight, float shrink)>();
        foreach (var rect in ui.GetComponentsInChildren<RectTransform>(false))
        {
            // Keeps the view itself plus image-bearing rects outside it, then only those spanning
            // the view's horizontal centre and covering its full height.
            if (rect != view && (rect.IsChildOf(view) || rect.GetComponent<Image>() == null)) continue;
            rect.GetWorldCorners(corners);
            if (corners[0].x > viewX || corners[2].x < viewX ||
                corners[1].y < viewTop - pixel || corners[0].y > viewBottom + pixel) continue;
            var depth = 0;
            for (var parent = rect.transform; parent != null && parent != ui.transform; parent = parent.parent) depth++;
            enclosing.Add((rect, depth,
                rect.rect.height,
                rect.lossyScale.y != 0f ? shrink * view.lossyScale.y / rect.lossyScale.y : shrink));
        }
        // Outer rects are handled first, so each inner rect's current height is checked after its
        // ancestors have moved.
        enclosing.Sort((a, b) => a.depth.CompareTo(b.depth));

        foreach (var entry in enclosing)
        {
            var target = entry.baseHeight - entry.shrink;
            // Raises only by the excess over the target, ignoring differences up to half a unit.
            if (entry.rect.rect.height > target + 0.5f) Raise(entry.rect, entry.rect.rect.height - target);
        }
    }

    private static void Restore(RectTransform rect)
    {
        if (rect == null || !bottoms.TryGetValue(rect, out var bottom)) return;
        rect.offsetMin = new Vector2(rect.offsetMin.x, bottom);
    }

    private static void Raise(RectTransform rect, float by)
    {
        if (rect == null) return;
        // The original bottom is stored only once, so every raise is measured from it.
        if (!bottoms.ContainsKey(rect)) bottoms[rect] = rect.offsetMin.y;
        rect.offsetMin = new Vector2(rect.offsetMin.x, bottoms[rect] + by);
    }
}
