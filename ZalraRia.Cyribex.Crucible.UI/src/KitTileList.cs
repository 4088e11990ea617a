using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>The tile strategy: the one owner that turns a virtual range into positioned name-free cells.</summary>
/// <remarks>
/// Game rows carry their widgets positionally and the owning screen still fills
/// them, so this class moves and scales but never replaces. The icon is recoloured
/// later by the screen, so frame, tint and grey are separate channels here.
/// </remarks>
public sealed class KitTileList
{
    const string FrameName = "Crucible_tile_frame";
    const string MarkName = "Crucible_tile_mark";

    static bool hooked;
    static readonly List<KitTileList> lists = new();

    /// <summary>The content every position is measured against. Change this and retain, or nothing places at all.</summary>
    public RectTransform Content { get; }
    public KitTileParts Parts { get; }
    /// <summary>Policy may change between refreshes without losing the virtual state; call <see cref="Refresh"/> after.</summary>
    public KitTileView View { get; set; }
    public float ListSpace { get; set; }
    public float BaseHeight { get; set; }

    readonly List<RectTransform> rows = new();
    readonly Dictionary<RectTransform, Vector2> gameSizes = new();

    /// <summary>The columns a screen should ask <see cref="KitVirtual.Window"/> for.</summary>
    public int Columns => KitTileLayout.Columns(View);
    /// <summary>Cell pitch; zero for the game list until the content has a measurable width.</summary>
    public float Step { get; private set; }
    public IReadOnlyList<RectTransform> Rows => rows;

    KitTileList(RectTransform content, KitTileParts parts, float listSpace, float baseHeight)
    {
        Content = content;
        Parts = parts ?? KitTileParts.Game;
        ListSpace = listSpace;
        BaseHeight = baseHeight;
    }

    /// <summary>
    /// Null below the Crucible contract or without content. A null list is how a
    /// screen learns it must fall back to its own untouched path.
    /// </summary>
    public static KitTileList For(RectTransform content, float listSpace, float baseHeight,
        KitTileParts parts = null)
    {
        if (!CrucibleUiPlugin.Active || content == null) return null;
        Hook();
        var list = new KitTileList(content, parts, listSpace, baseHeight);
        // Each list stays registered for look changes until Forget is called or its content is
        // destroyed.
        lists.Add(list);
        return list;
    }

    /// <summary>
    /// Place items in order. A row leaving the grid is reset to its game size first,
    /// so a pooled row never stays a square tile, and a missing row is skipped rather
    /// than shifting its neighbour.
    /// </summary>
    public void Arrange(IList<RectTransform> items)
    {
        rows.Clear();
        if (items != null)
        {
            for (var i = 0; i < items.Count; i++)
            {
                var row = items[i];
                if (row != null) rows.Add(row);
            }
        }
        if (gameSizes.Count > 0)
        {
            // The keys are copied first because removing from the dictionary while enumerating it
            // would throw.
            foreach (var row in new List<RectTransform>(gameSizes.Keys))
            {
                // Stale entries are dropped so a destroyed or recycled row does not keep its
                // recorded game size forever.
                if (row == null || !rows.Contains(row)) gameSizes.Remove(row);
            }
        }

        var columns = Columns;
        var width = Content.rect.width;
        Step = KitTileLayout.Step(View, width, ListSpace);
        for (var i = 0; i < rows.Count; i++) Place(rows[i], i, columns);
        Content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            KitTileLayout.ContentHeight(rows.Count, columns, Step, BaseHeight));
    }

    /// <summary>The corner plate's mark; the plate colour belongs to <see cref="KitSkin.Cell"/>.</summary>
    public void Mark(RectTransform row, bool shown, Sprite sprite = null,
        Color? colour = null)
    {
        if (row == null) return;
        var mark = Child(row, MarkName, last: true);
        mark.gameObject.SetActive(shown);
        if (!shown) return;
        mark.sprite = sprite != null ? sprite : KitGlyphSprites.Of(KitGlyph.Star);
        mark.color = colour ?? KitUnity.Colour(KitPalette.SheetValue);
        mark.preserveAspect = true;
        mark.transform.SetAsLastSibling();
        // Grid tiles are square at the step pitch; list rows use their own height for the corner
        // size.
        var stepSize = KitTileLayout.IsGrid(View) ? Step : row.rect.height;
        var area = KitTileLayout.CornerMark(stepSize);
        var rect = mark.rectTransform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
        // Indented off the rim so the plate frames the mark instead of vanishing into the edge.
        rect.anchoredPosition = new Vector2(-3f, -3f);
        rect.sizeDelta = new Vector2(area.Width, area.Height);
    }

    /// <summary>
    /// The tier or uses count. Empty text hides it, which is how a single recipe
    /// leaves the badge clear instead of printing a lone 1.
    /// </summary>
    public void Badge(RectTransform row, string text)
    {
        var label = row == null ? null : row.Find(Parts.Level)?
            .GetComponent<TMP_Text>();
        if (label == null) return;
        label.text = text ?? "";
        label.gameObject.SetActive(!string.IsNullOrEmpty(text));
    }

    /// <summary>
    /// Dim the icon for a when-used kit nobody has used. Greying only ever dims;
    /// the screen owns restoring colour when it sets a usable kit again.
    /// </summary>
    public void Greyed(RectTransform row, bool greyed)
    {
        var icon = row == null ? null : row.Find(Parts.Icon)?.GetComponent<Image>();
        if (icon == null) return;
        // Non-grey sets plain white, overwriting any tint the screen applied before.
        icon.color = greyed ? KitUnity.Colour(KitTileLayout.Greyed) : Color.white;
        // A grey tile keeps its icon visible in a grid.
        if (greyed && KitTileLayout.IsGrid(View)) icon.gameObject.SetActive(true);
    }

    /// <summary>Register the row's hover text so every screen shows the same box.</summary>
    public void Tooltip(RectTransform row, string topic, string text) =>
        KitTooltip.Set(row == null ? null : row.gameObject, topic, text);

    /// <summary>Gamepad movement over the visible rows, never into a hole a screen left.</summary>
    /// <remarks>
    /// The shown callback reads the rows' current activity each time it is asked,
    /// so a screen that hides or reveals rows needs no navigator of its own; the
    /// default counts every row as shown while the list is populated.
    /// </remarks>
    public GridNavigator Navigator(Func<int, bool> shows = null)
    {
        var shown = shows ?? (i => i < rows.Count && rows[i] != null && rows[i].gameObject.activeInHierarchy);
        return KitTileLayout.Navigator(rows.Count, Columns, shown);
    }

    /// <summary>The indexes that may own a game widget right now.</summary>
    public KitVirtualRange Visible(float scrollTop, float viewport, int count, int overscan = 1) =>
        KitVirtual.Window(scrollTop, viewport, count, Columns,
            Step > 0f ? Step : KitTileLayout.Step(View, Content.rect.width, ListSpace), overscan);

    /// <summary>Re-skin after a look change; geometry is deterministic and is not redone.</summary>
    public void Refresh()
    {
        foreach (var row in rows)
        {
            var frame = row == null ? null : row.Find(FrameName);
            if (frame != null) KitSkin.Cell(frame.GetComponent<Image>());
        }
    }

    /// <summary>Drop a list that is going away without waiting for its content to die.</summary>
    public void Forget() => lists.Remove(this);

    static void Hook()
    {
        // The look-change handler is attached once for all lists, not per list.
        if (hooked) return;
        hooked = true;
        KitLook.Changed += () =>
        {
            // Walked backwards so removing a list whose content was destroyed does not skip the
            // next entry.
            for (var i = lists.Count - 1; i >= 0; i--)
            {
                if (lists[i].Content == null) lists.RemoveAt(i);
                else lists[i].Refresh();
            }
        };
    }

    void Place(RectTransform row, int index, int columns)
    {
        // Only the first sighting records the game size; later passes leave it alone, so a
        // compacted row never becomes its own baseline.
        if (!gameSizes.ContainsKey(row)) gameSizes[row] = row.sizeDelta;
        row.anchoredPosition = KitUnity.Vector(KitTileLayout.Position(index, columns, Step));
        if (columns > 1)
        {
            Tile(row);
            return;
        }
        // A row leaving the grid still shows its frame: it gets back the game's size and the
        // name the tile hid.
        if (row.Find(FrameName) is { } frame && frame.gameObject.activeSelf)
        {
            row.sizeDelta = gameSizes[row];
            var name = row.Find(Parts.Name);
            if (name != null) name.gameObject.SetActive(true);
        }
        Frame(row, shown: false);
        if (View == KitTileView.CompactList) Compact(row);
    }

    void Tile(RectTransform row)
    {
        var step = Step;
        row.sizeDelta = new Vector2(step, step);
        Frame(row, shown: true);

        // An absent icon is allowed (name-only compaction); the labels reposition regardless.
        if (row.Find(Parts.Icon) is RectTransform icon)
        {
            var area = KitTileLayout.Icon(step);
            // The old anchors are swept so the icon's offsets are measured from the cell.
            icon.anchorMin = Vector2.zero;
            icon.anchorMax = Vector2.one;
            icon.pivot = new Vector2(0.5f, 0.5f);
            icon.offsetMin = new Vector2(area.X, area.Y);
            // The negative max offsets inset the icon's right and top edges to the layout area
            // inside the step-sized cell.
            icon.offsetMax = new Vector2(-(step - area.XMax), -(step - area.YMax));
        }

        // The item name is suppressed in a tile: the glyph plus the tier or uses
        // badge is the whole identity, and the description in the box names the rest.
        var name = row.Find(Parts.Name);
        if (name != null) name.gameObject.SetActive(false);

        if (row.Find(Parts.Level) is RectTransform level)
        {
            level.anchorMin = level.anchorMax = level.pivot = new Vector2(0f, 1f);
            level.anchoredPosition = new Vector2(3f, -1f);
            level.sizeDelta = KitUnity.Vector(KitTileLayout.LevelBox(step));
            var text = level.GetComponent<TMP_Text>();
            if (text != null)
            {
                text.enableAutoSizing = false;
                text.fontSize = KitTileLayout.LevelFont(step);
                text.alignment = TextAlignmentOptions.TopLeft;
            }
        }

        // The bar is scaled to its share of the cell rather than resized.
        if (row.Find(Parts.Durability) is RectTransform durability)
        {
            durability.anchorMin = durability.anchorMax = new Vector2(0.5f, 0f);
            durability.anchoredPosition = new Vector2(0f, 4f);
            durability.localScale = new Vector3(
                KitTileLayout.DurabilityScale(step, durability.sizeDelta.x), 1f, 1f);
        }
    }

    void Compact(RectTransform row)
    {
        var original = gameSizes[row];
        var height = KitTileLayout.CompactHeight(Step);
        var scale = KitTileLayout.CompactScale(Step, original.y);
        // A row already at compact height was shrunk by an earlier pass, so scaling again would
        // shrink its icon and labels a second time.
        if (Mathf.Approximately(row.sizeDelta.y, height)) return;

        // Everything sits left of centre, so only the right edge has to stay fixed.
        row.sizeDelta = new Vector2(row.sizeDelta.x, height);
        if (row.Find(Parts.Icon) is not RectTransform icon) return;
        var centre = row.sizeDelta.x / 2f;
        // Right edge of the icon measured from the row centre, taken before scaling so the badge
        // and bar can keep their distance from it.
        var oldEdge = icon.anchoredPosition.x + icon.sizeDelta.x / 2f - centre;
        icon.sizeDelta *= scale;
        var newEdge = icon.anchoredPosition.x + icon.sizeDelta.x / 2f - centre;

        if (row.Find(Parts.Name) is RectTransform name)
        {
            var x = name.anchoredPosition.x;
            name.anchoredPosition = new Vector2(x * scale, name.anchoredPosition.y);
            // The name's left edge moves in by x minus x times scale, so its width grows by the
            // same amount and its right edge stays put.
            name.sizeDelta = new Vector2(name.sizeDelta.x + x - x * scale,
                name.sizeDelta.y * scale);
        }
        foreach (var part in new[] { Parts.Level, Parts.Durability })
        {
            if (row.Find(part) is RectTransform widget)
            {
                var position = widget.anchoredPosition;
                // Offsets from the old icon edge are scaled and re-anchored to the new edge; with
                // a scale of 0.5, a badge 10 units right of the old edge lands 5 units right of
                // the new one.
                widget.anchoredPosition = new Vector2(newEdge + (position.x - oldEdge) * scale,
                    position.y * scale);
                widget.localScale *= scale;
            }
        }
    }

    static void Frame(RectTransform row, bool shown)
    {
        // A list row that never showed a frame gets no hidden child created just to switch off.
        if (row.Find(FrameName) == null && !shown) return;
        var frame = Child(row, FrameName, last: false);
        frame.gameObject.SetActive(shown);
        if (!shown) return;
        frame.transform.SetAsFirstSibling();
        var rect = frame.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        KitSkin.Cell(frame);
    }

    static Image Child(RectTransform row, string name, bool last)
    {
        var existing = row.Find(name);
        // An existing child is reused so repeated arranges and marks never stack duplicate frames
        // or marks.
        if (existing != null && existing.GetComponent<Image>() is { } found) return found;
        var child = new GameObject(name, typeof(RectTransform), typeof(Image));
        child.layer = row.gameObject.layer;
        child.transform.SetParent(row, false);
        if (last) child.transform.SetAsLastSibling();
        else child.transform.SetAsFirstSibling();
        var image = child.GetComponent<Image>();
        // Frame and mark are decorations and must not swallow clicks meant for the row.
        image.raycastTarget = false;
        return image;
    }
}
