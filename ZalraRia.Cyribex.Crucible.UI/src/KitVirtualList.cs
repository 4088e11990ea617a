/*
 * Virtualizes a vertical list inside a Unity scroll view. Only rows overlapping the viewport get a
 * live RectTransform, plus one row on each side and the focused row; every other rect is unbound,
 * deactivated and pooled for reuse. SetRows validates the rows and builds a prefix sum of their
 * heights. It keeps the top visible row and the focused row by key across the rebuild, then calls
 * Refresh. Scrolling, Tick and Focus also drive Refresh, which places each live rect from the
 * offsets and rebinds dirty ones to their row model.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

public sealed class KitVirtualList : IDisposable
{
	readonly Func<RectTransform, RectTransform> factory;

	/// <summary>
	/// Rows that currently own a rect, keyed by stable row key.
	/// </summary>
	readonly Dictionary<string, Bound> live = new(StringComparer.Ordinal);
	/// <summary>
	/// Unbound, deactivated rects waiting for reuse; AllocatedRows counts these plus the live ones.
	/// </summary>
	readonly Stack<Bound> pool = new();
	readonly Dictionary<string, int> index = new(StringComparer.Ordinal);
	readonly List<KitVirtualRow> rows = new();
	/// <summary>
	/// Scratch collections reused by every Refresh rather than allocated per call.
	/// </summary>
	readonly HashSet<string> wanted = new(StringComparer.Ordinal);
	readonly List<string> removed = new();

	/// <summary>
	/// offsets[i] is the top of row i and offsets[Count] is the total height, so the length is
	/// always Count + 1. Heights 20 and 30 give {0, 20, 50}; the initial {0} matches an empty list.
	/// </summary>
	float[] offsets = { 0 };
	long revision;
	/// <summary>
	/// refreshing stops a Refresh from starting while another is running.
	/// </summary>
	bool initialized, disposed, refreshing;

	public RectTransform Root { get; }
	public RectTransform Content { get; }
	public ScrollRect Scroll { get; }
	public int Count => rows.Count;
	public int AllocatedRows => live.Count + pool.Count;
	public string? FocusedKey { get; private set; }

	KitVirtualList(RectTransform root, RectTransform content, Func<RectTransform, RectTransform> factory)
	{
		Root = root;
		Content = content;
		this.factory = factory;
		Scroll = content.GetComponentInParent<ScrollRect>(true);
		// Scroll changes drive Refresh through Scrolled; Dispose removes this listener.
		Scroll.onValueChanged.AddListener(Scrolled);
	}

	public static KitVirtualList? Create(Transform parent, string name, Vector2 size,
		Func<RectTransform, RectTransform> rowFactory)
	{
		if (rowFactory == null) throw new ArgumentNullException(nameof(rowFactory));
		if (size.x <= 0 || size.y <= 0 || float.IsNaN(size.x) || float.IsNaN(size.y) ||
			float.IsInfinity(size.x) || float.IsInfinity(size.y))
			throw new ArgumentOutOfRangeException(nameof(size));
		// An inactive plugin or missing parent yields null rather than an exception, but bad
		// arguments above still throw.
		if (!CrucibleUiPlugin.Active || parent == null) return null;
		var rootObject = new GameObject(name, typeof(RectTransform));
		rootObject.layer = parent.gameObject.layer;
		var root = (RectTransform) rootObject.transform;
		root.SetParent(parent, false);
		root.sizeDelta = size;
		if (KitForged.InWindow(parent)) KitForged.Inset(root, KitForged.InsetPad);
		var content = SheetScroll.Make(root, 8, 0);
		return new KitVirtualList(root, content, rowFactory);
	}

	public void SetRows(IReadOnlyList<KitVirtualRow> source, long revision)
	{
		if (disposed) return;
		if (source == null) throw new ArgumentNullException(nameof(source));
		var revised = new float[source.Count + 1];
		var ordinals = new Dictionary<string, int>(StringComparer.Ordinal);
		// same can only start true when an earlier call had the same revision and row count. The
		// loop then also requires each key and height to match, and a full match skips the
		// rebuild. Validation runs either way.
		var same = initialized && this.revision == revision && source.Count == rows.Count;
		for (var i = 0; i < source.Count; i++)
		{
			var row = source[i] ?? throw new ArgumentException("Null row.", nameof(source));
			if (ordinals.ContainsKey(row.Key)) throw new ArgumentException("Duplicate stable row key: " + row.Key, nameof(source));
			ordinals.Add(row.Key, i);
			revised[i + 1] = revised[i] + row.Height;
			// Catches the running height sum overflowing to infinity.
			if (float.IsInfinity(revised[i + 1])) throw new ArgumentOutOfRangeException(nameof(source), "Content height overflow.");
			same &= i < rows.Count && rows[i].Key == row.Key && rows[i].Height == row.Height;
		}
		if (same) return;
		// Focus is captured before the rows change so the selected child can be found again
		// afterwards.
		var focus = CaptureFocus();
		// The old ordinal of the focused key is kept so that, if that key disappears, focus moves
		// to whichever row now sits at the same position, clamped to the last row.
		var focusOrdinal = FocusedKey != null && index.TryGetValue(FocusedKey, out var oldFocus) ? oldFocus : 0;
		var y = Content.anchoredPosition.y;
		// Anchors scrolling to the first visible row. With offsets {0, 20, 50} and y = 35, At
		// gives row 1 with firstOffset 15. If that key moves to a row starting at 100, y becomes
		// 115.
		var first = At(y);
		// first equals rows.Count for an empty list or a position past the end, leaving no anchor
		// key.
		var firstKey = first < rows.Count ? rows[first].Key : null;
		var firstOffset = y - offsets[first];
		rows.Clear();
		for (var i = 0; i < source.Count; i++) rows.Add(source[i]);
		index.Clear();
		foreach (var item in ordinals) index.Add(item.Key, item.Value);
		offsets = revised;
		this.revision = revision;
		initialized = true;
		if (FocusedKey != null && !index.ContainsKey(FocusedKey))
			FocusedKey = rows.Count > 0 ? rows[Mathf.Min(focusOrdinal, rows.Count - 1)].Key : null;
		// Every live rect is rebound on the next Refresh, since its model may have been replaced.
		foreach (var bound in live.Values) bound.Dirty = true;
		Content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, offsets[rows.Count]);
		// If the anchor row is gone, the old y is kept and Position clamps it.
		if (firstKey != null && index.TryGetValue(firstKey, out var found)) y = offsets[found] + firstOffset;
		Position(y);
		Refresh();
		RestoreFocus(focus);
	}

	public void Tick()
	{
		if (disposed || Root == null) return;
		// Keeps FocusedKey following the current selection; the returned path is not needed here.
		CaptureFocus();
		Refresh();
	}

	public void Focus(string? key)
	{
		if (disposed || key == null || !index.TryGetValue(key, out var ordinal)) return;
		FocusedKey = key;
		var top = Content.anchoredPosition.y;
		var height = Scroll.viewport.rect.height;
		// Scrolls the least distance needed to show the row. With top 0, a viewport of 100 and a
		// row spanning 150 to 180, the row's bottom is aligned and top becomes 80.
		if (offsets[ordinal] < top) top = offsets[ordinal];
		else if (offsets[ordinal + 1] > top + height) top = offsets[ordinal + 1] - height;
		Position(top);
		Refresh();
		// An empty path selects the row rect itself, or else its first interactable child.
		RestoreFocus(string.Empty);
	}

	void Position(float y)
	{
		Scroll.StopMovement();
		var position = Content.anchoredPosition;
		// Limits y to between 0 and the total height minus the viewport height; content shorter
		// than the viewport stays at 0.
		position.y = Mathf.Clamp(y, 0, Mathf.Max(0, offsets[rows.Count] - Scroll.viewport.rect.height));
		Content.anchoredPosition = position;
	}

	/// <summary>
	/// Binary search for the first row whose bottom edge is below y, which is the row containing y;
	/// a y exactly on a boundary gives the lower row. It returns Count when y is at or past the
	/// total height.
	/// </summary>
	int At(float y)
	{
		var low = 0;
		var high = rows.Count;
		while (low < high)
		{
			var middle = low + (high - low) / 2;
			if (offsets[middle + 1] <= y) low = middle + 1;
			else high = middle;
		}
		return low;
	}

	void Scrolled(Vector2 _) => Refresh();

	void Refresh()
	{
		if (disposed || refreshing || Content == null) return;
		refreshing = true;
		try
		{
			wanted.Clear();
			// One extra row is kept on each side of the visible range; an empty list makes last
			// −1, so nothing is added.
			var first = Mathf.Max(0, At(Mathf.Max(0, Content.anchoredPosition.y)) - 1);
			var last = Mathf.Min(rows.Count - 1, At(Content.anchoredPosition.y + Scroll.viewport.rect.height) + 1);
			for (var i = first; i <= last; i++) wanted.Add(rows[i].Key);
			// The focused row stays live even when scrolled away, so its selected object is not
			// deactivated.
			if (FocusedKey != null && index.ContainsKey(FocusedKey)) wanted.Add(FocusedKey);
			removed.Clear();
			foreach (var item in live.Keys)
				if (!wanted.Contains(item)) removed.Add(item);
			// Keys are collected first because live cannot change while its keys are being
			// enumerated.
			foreach (var item in removed)
			{
				var bound = live[item];
				live.Remove(item);
				Release(bound);
				pool.Push(bound);
			}
			foreach (var item in wanted)
			{
				var ordinal = index[item];
				if (!live.TryGetValue(item, out var bound))
				{
					// The factory is called only when the pool is empty, and it must return a
					// rect.
					bound = pool.Count > 0 ? pool.Pop() : new Bound { Rect = factory(Content)! };
					if (bound.Rect == null) throw new InvalidOperationException("The virtual row factory returned no owned rect.");
					bound.Rect.SetParent(Content, false);
					bound.Dirty = true;
					live.Add(item, bound);
				}
				var rect = bound.Rect;
				rect.anchorMin = new Vector2(0, 1);
				rect.anchorMax = Vector2.one;
				rect.pivot = new Vector2(0.5f, 1);
				rect.sizeDelta = new Vector2(0, rows[ordinal].Height);
				rect.anchoredPosition = new Vector2(0, -offsets[ordinal]);
				rect.SetSiblingIndex(ordinal);
				rect.gameObject.SetActive(true);
				// Rebinds only dirty rects. A different model object, even one with the same key,
				// first gets the old model's unbind callback.
				if (bound.Dirty)
				{
					if (!ReferenceEquals(bound.Model, rows[ordinal]))
					{
						Unbind(bound);
						bound.Model = rows[ordinal];
					}
					bound.Model.Bind(rect);
					bound.Dirty = false;
				}
			}
		}
		finally { refreshing = false; }
	}

	/// <summary>
	/// Sets FocusedKey to the live row containing the current selection. It returns the
	/// slash-joined child names from that row rect down to the selected object, empty when the rect
	/// itself is selected. It returns null and clears FocusedKey when nothing inside the list is
	/// selected.
	/// </summary>
	string? CaptureFocus()
	{
		var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
		if (selected == null)
		{
			FocusedKey = null;
			return null;
		}
		foreach (var item in live)
		{
			var rect = item.Value.Rect;
			if (rect == null || !selected.transform.IsChildOf(rect)) continue;
			FocusedKey = item.Key;
			var path = string.Empty;
			for (var transform = selected.transform; transform != rect; transform = transform.parent)
				path = path.Length == 0 ? transform.name : transform.name + "/" + path;
			return path;
		}
		FocusedKey = null;
		return null;
	}

	/// <summary>
	/// Reselects by path inside the focused row's rect. If that object is missing or not
	/// interactable, it falls back to the first interactable Selectable among active children, or
	/// clears the selection if there is none.
	/// </summary>
	void RestoreFocus(string? path)
	{
		if (path == null || FocusedKey == null || EventSystem.current == null || !live.TryGetValue(FocusedKey, out var bound)) return;
		var transform = path.Length > 0 ? bound.Rect.Find(path) : bound.Rect;
		var selectable = transform != null ? transform.GetComponent<Selectable>() : null;
		if (selectable == null || !selectable.IsInteractable())
			foreach (var candidate in bound.Rect.GetComponentsInChildren<Selectable>(false))
				if (candidate.IsInteractable()) { selectable = candidate; break; }
		EventSystem.current.SetSelectedGameObject(selectable != null ? selectable.gameObject : null);
	}

	sealed class Bound
	{
		internal RectTransform Rect = null!;
		internal KitVirtualRow? Model;
		internal bool Dirty;
	}

	/// <summary>
	/// Errors from the row's unbind callback are logged rather than thrown, and Model is cleared in
	/// every case.
	/// </summary>
	static void Unbind(Bound bound)
	{
		try { if (bound.Rect != null) bound.Model?.Unbind?.Invoke(bound.Rect); }
		catch (Exception exception) { CrucibleUiPlugin.Log?.Error("Crucible.UI: virtual row cleanup failed: " + exception); }
		finally { bound.Model = null; }
	}

	void Release(Bound bound)
	{
		Unbind(bound);
		bound.Dirty = true;
		if (bound.Rect != null) bound.Rect.gameObject.SetActive(false);
	}

	public void Dispose()
	{
		if (disposed) return;
		disposed = true;
		if (Scroll != null) Scroll.onValueChanged.RemoveListener(Scrolled);
		// Only live rects need releasing, since pooled ones were released when pooled.
		foreach (var bound in live.Values) Release(bound);
		live.Clear();
		pool.Clear();
		rows.Clear();
		index.Clear();
		FocusedKey = null;
		if (Root != null)
		{
			Root.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(Root.gameObject);
		}
	}
}
