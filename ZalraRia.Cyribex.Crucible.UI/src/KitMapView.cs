using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// A pin on a map panel: a position, an icon, an optional label, a tint and a
/// heading. Strings are the caller's vocabulary; the view interprets no icons.
/// </summary>
public struct KitMapPin
{
    public Vector2 At;
    public Sprite Icon;
    public string Label;
    public Color Tint;
    public float Rotation;

    /// <summary>Shown even where the explored mask has not reached it.</summary>
    public bool AlwaysShow;

    /// <summary>Screen size; zero uses the view's pin size.</summary>
    public float Size;

    public KitMapPin(Vector2 at, Sprite icon, string label, bool alwaysShow = false)
    {
        At = at;
        Icon = icon;
        Label = label;
        Tint = Color.white;
        Rotation = 0f;
        AlwaysShow = alwaysShow;
        Size = 0f;
    }
}

/// <summary>
/// A navigable map face: a host's own square textures, centred pins with
/// optional labels, wheel zoom and drag pan under the cursor, a selection
/// ring, and pad-driven cursor movement and selection. The view owns no art,
/// color or projection rule; <see cref="KitMapCamera"/> does the arithmetic
/// and this class only draws the camera's answers.
/// </summary>
public sealed class KitMapView : IDisposable
{
    readonly List<KitMapPin> pins = new();
    /// <summary>
    /// The pin positions converted once to KitVector, kept in step with pins index for index for
    /// hit testing and projection.
    /// </summary>
    readonly List<KitVector> points = new();
    /// <summary>
    /// Pin objects are reused by index. Extra ones are hidden rather than destroyed, so the pool
    /// never shrinks.
    /// </summary>
    readonly List<(RectTransform rect, Image icon, TMP_Text label)> pool = new();

    readonly RawImage map;
    readonly RawImage fog;
    readonly RectTransform pinLayer;
    readonly RectTransform ring;
    readonly RectTransform cursor;
    Func<KitVector, bool> explored;
    bool disposed;

    bool labels = true;

    KitMapView(RectTransform root, RawImage map, RawImage fog, RectTransform pinLayer,
        RectTransform ring, RectTransform cursor)
    {
        Root = root;
        this.map = map;
        this.fog = fog;
        this.pinLayer = pinLayer;
        this.ring = ring;
        this.cursor = cursor;
        // The camera is sized from the root rect at construction. Refresh resizes it later, once
        // layout gives a real size.
        Camera = new KitMapCamera(KitUnity.Vector(root.rect.size));
    }

    public RectTransform Root { get; }

    public KitMapCamera Camera { get; }

    /// <summary>Fires with the chosen pin index on click and pad selection.</summary>
    public Action<int> OnSelect { get; set; }

    public bool ShowLabels
    {
        get => labels;
        set { labels = value; Refresh(); }
    }

    /// <summary>Current selection, -1 for none.</summary>
    public int Selected { get; private set; } = -1;

    public IReadOnlyList<KitMapPin> Pins => pins;

    /// <summary>
    /// Creates the view under <paramref name="parent"/> at the given size,
    /// anchored top-left. Null where the host forbids UI, so hosts can stay
    /// headless unchanged.
    /// </summary>
    public static KitMapView Create(RectTransform parent, string name, Vector2 at, Vector2 size)
    {
        if (!CrucibleUiPlugin.Active || !CyribexHeadless.AllowsUi || parent == null)
            return null;

        var root = Child(parent, name);
        root.pivot = new Vector2(0f, 1f);
        root.anchorMin = root.anchorMax = root.pivot;
        root.anchoredPosition = at;
        // Each side is at least 32, so the camera never starts with a zero or tiny view.
        root.sizeDelta = new Vector2(Mathf.Max(32f, size.x),
            Mathf.Max(32f, size.y));

        // Backing colour behind the map.
        var backing = root.gameObject.AddComponent<Image>();
        backing.color = KitUnity.Colour(KitMapLayout.Frame);
        // The backing is the raycast target that lets KitMapInput receive drag, scroll and click.
        // Every child image turns raycasts off so they do not block it.
        backing.raycastTarget = true;
        // RectMask2D clips the map, the pins and the ring to the view's bounds while the map is
        // panned or zoomed.
        root.gameObject.AddComponent<RectMask2D>();

        var mapImage = Corner(Child(root, "Map")).gameObject.AddComponent<RawImage>();
        mapImage.raycastTarget = false;
        // The images stay disabled until SetMap gives them a texture, so an empty RawImage never
        // draws.
        mapImage.enabled = false;
        var fogImage = Corner(Child(root, "Fog")).gameObject.AddComponent<RawImage>();
        fogImage.raycastTarget = false;
        fogImage.enabled = false;

        var pinLayer = Stretch(Child(root, "Pins"));
        var ring = Outline(root, "Selection", KitMapLayout.SelectionSize,
            KitUnity.Colour(KitMapLayout.Selection), 2f);
        var cursor = Outline(root, "PadCursor", 12f,
            KitUnity.Colour(KitMapLayout.Cursor), 2f);

        var view = new KitMapView(root, mapImage, fogImage, pinLayer, ring, cursor);
        // The input component holds the view, so pointer events reach it only once construction is
        // complete.
        root.gameObject.AddComponent<KitMapInput>().View = view;
        view.Refresh();
        return view;
    }

    /// <summary>
    /// Shows host-owned textures: the map square and its fog mask, each
    /// independently nullable.
    /// </summary>
    public void SetMap(Texture texture, Texture fogTexture = null)
    {
        if (disposed) return;
        map.texture = texture;
        map.enabled = texture != null;
        fog.texture = fogTexture;
        fog.enabled = fogTexture != null;
        // Unlike the other setters, SetExplored does not check disposed before calling Refresh.
        // Refresh then returns early.
        Refresh();
    }

    /// <summary>Sets the predicate deciding whether a pin is shown at all,
    /// by its map position.</summary>
    public void SetExplored(Func<KitVector, bool> mask)
    {
        explored = mask;
        Refresh();
    }

    public void SetPins(IReadOnlyList<KitMapPin> next)
    {
        if (disposed) return;
        pins.Clear();
        points.Clear();
        if (next != null)
            foreach (var pin in next)
            {
                pins.Add(pin);
                points.Add(KitUnity.Vector(pin.At));
            }
        // A selection index past the new pin count is cleared. An index that is still in range
        // keeps pointing at whichever pin now holds that position.
        if (Selected >= pins.Count)
            Selected = -1;
        Refresh();
    }

    /// <summary>Replaces one pin's position and heading, keeping everything
    /// else: how a host moves a placed thing (a trap, a charm) on its map
    /// face as it is turned, without rebuilding the whole pin set.</summary>
    public void MovePin(int index, Vector2 at, float rotation)
    {
        if (disposed || index < 0 || index >= pins.Count) return;
        var pin = pins[index];
        pin.At = at;
        pin.Rotation = rotation;
        pins[index] = pin;
        points[index] = KitUnity.Vector(at);
        // Only this pin and the ring are placed again. Everything else keeps its layout.
        Place(index);
        if (index == Selected)
            PlaceRing();
    }

    /// <summary>Selects a pin programmatically, optionally recentring on it.</summary>
    public void Select(int index, bool centre = false)
    {
        if (disposed) return;
        Selected = index >= 0 && index < pins.Count ? index : -1;
        // Recentring only happens when the index was valid, because an invalid index has already
        // been turned into -1.
        if (centre && Selected >= 0)
            Camera.CenterOn(points[Selected]);
        Refresh();
    }

    /// <summary>
    /// Pad-driven navigation for hosts that drive the view directly: a stick
    /// vector moving the cursor, a zoom axis, and a select button picking the
    /// pin under the cursor. The caller supplies these values from its own
    /// input read; the view claims no button.
    /// </summary>
    public void Pad(Vector2 stick, float zoomAxis, bool select, float deltaTime)
    {
        if (disposed) return;
        Camera.MoveCursor(KitUnity.Vector(stick), deltaTime);
        Camera.ZoomCursor(zoomAxis, deltaTime);
        // Any pad input shows the cursor. Pointer drag, scroll and click hide it again.
        cursor.gameObject.SetActive(true);
        if (select)
            Pick(Camera.Cursor, KitMapLayout.PadHitRadius);
        Refresh();
    }

    /// <summary>Lays out selection, pins, cursor and texture rects from the
    /// camera. Safe before any texture is set.</summary>
    public void Refresh()
    {
        if (disposed || Root == null) return;
        // A rect that has not been laid out yet reports zero; keep the old
        // camera rather than zooming everything away.
        var size = KitUnity.Vector(Root.rect.size);
        // The camera is resized only for a real change, with both sides at least 1.
        if (size != Camera.ViewSize && size.X >= 1f && size.Y >= 1f)
            Camera.Resize(size);

        var rect = KitUnity.Rect(Camera.ImageRect);
        var uv = KitUnity.Rect(Camera.VisibleMap);
        // The map and the fog share one rect and one UV window, so the mask always lines up with
        // the terrain.
        foreach (var image in new[] { map, fog })
        {
            var target = image.rectTransform;
            target.anchoredPosition = rect.position;
            target.sizeDelta = rect.size;
            image.uvRect = uv;
        }

        // The pool grows to match the pin count here, so Place can index pool[i] for every pin.
        while (pool.Count < pins.Count)
            pool.Add(NewPin(pool.Count));
        for (int i = 0; i < pool.Count; i++)
        {
            if (i < pins.Count) Place(i);
            else pool[i].rect.gameObject.SetActive(false);
        }

        PlaceRing();
        cursor.anchoredPosition = KitUnity.Vector(Camera.Cursor);
    }

    internal bool Shows(int index) => index >= 0 && index < pins.Count
        && KitMapRules.Shows(points[index], pins[index].AlwaysShow, explored);

    internal void Pick(KitVector view, float radius)
    {
        // Hidden pins, the ones the Shows test turns down, cannot be hit.
        int hit = Camera.HitTest(view, points, Shows, radius);
        if (hit < 0) return;
        Selected = hit;
        Refresh();
        // An exception from the host's handler is logged, so a failing callback cannot break the
        // input event, and the selection is kept.
        try { OnSelect?.Invoke(hit); } catch (Exception error) {
            CrucibleUiPlugin.Log?.Error($"Crucible.UI: map selection on {Root.name} failed: {error}");
        }
    }

    internal void HidePadCursor()
    {
        if (!disposed) cursor.gameObject.SetActive(false);
    }

    void Place(int index)
    {
        var (rect, icon, label) = pool[index];
        var pin = pins[index];
        var view = Camera.MapToView(points[index]);
        // Zero or negative sizes fall back to 20.
        float size = pin.Size > 0f ? pin.Size : KitMapLayout.PinSize;
        // A pin is hidden both when the mask turns it down and when its box falls outside the
        // view, so off-screen pins cost no drawing.
        bool show = Shows(index) && Camera.InView(view, size);
        rect.gameObject.SetActive(show);
        if (!show)
            return;
        rect.anchoredPosition = KitUnity.Vector(view);
        icon.rectTransform.sizeDelta = new Vector2(size, size);
        icon.rectTransform.localEulerAngles = new Vector3(0f, 0f, pin.Rotation);
        icon.sprite = pin.Icon;
        icon.enabled = pin.Icon != null;
        icon.color = pin.Tint;
        label.text = pin.Label ?? "";
        // An empty or null label hides the text object as well as blanking it.
        label.gameObject.SetActive(labels && !string.IsNullOrEmpty(pin.Label));
        label.rectTransform.anchoredPosition = new Vector2(0f,
            -(size / 2f + KitMapLayout.LabelGap));
    }

    void PlaceRing()
    {
        bool show = Selected >= 0 && Selected < pins.Count && Shows(Selected);
        ring.gameObject.SetActive(show);
        if (!show)
            return;
        ring.anchoredPosition = KitUnity.Vector(Camera.MapToView(points[Selected]));
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        OnSelect = null;
        if (Root != null)
            UnityEngine.Object.Destroy(Root.gameObject);
    }

    // --- construction helpers -------------------------------------------

    static RectTransform Child(Transform parent, string name)
    {
        // Children take the parent's layer so cameras that cull by layer still draw them.
        var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        return rect;
    }

    static RectTransform Corner(RectTransform rect)
    {
        rect.pivot = Vector2.zero;
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        return rect;
    }

    static RectTransform Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = Vector2.zero;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return rect;
    }

    public void SetMapMaterial(Material material)
    {
        if (!disposed) map.material = material;
    }

    static RectTransform Outline(RectTransform parent, string name, float size, Color colour,
        float thickness)
    {
        var rect = Corner(Child(parent, name));
        // Corner set a bottom-left pivot. Here it is moved to the centre so anchoredPosition marks
        // the middle of the ring or cursor.
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(size, size);
        // Four bars of the given thickness lie along the inside of the square: the top, the
        // bottom, the left and the right.
        Bar(rect, new Vector2(0f, 1f), new Vector2(1f, 1f),
            new Vector2(0f, -thickness), Vector2.zero, colour);
        Bar(rect, Vector2.zero, new Vector2(1f, 0f),
            Vector2.zero, new Vector2(0f, thickness), colour);
        Bar(rect, Vector2.zero, new Vector2(0f, 1f),
            Vector2.zero, new Vector2(thickness, 0f), colour);
        Bar(rect, new Vector2(1f, 0f), Vector2.one,
            new Vector2(-thickness, 0f), Vector2.zero, colour);
        // Outlines start hidden. PlaceRing and Pad decide when they show.
        rect.gameObject.SetActive(false);
        return rect;
    }

    static void Bar(RectTransform parent, Vector2 min, Vector2 max,
        Vector2 offsetMin, Vector2 offsetMax, Color colour)
    {
        var rect = Child(parent, "Bar");
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = offsetMin;
        rect.offsetMax = offsetMax;
        var image = rect.gameObject.AddComponent<Image>();
        image.color = colour;
        image.raycastTarget = false;
    }

    (RectTransform rect, Image icon, TMP_Text label) NewPin(int index)
    {
        var pin = Corner(Child(pinLayer, "Pin" + index));
        // A zero-sized pin rect with a bottom-left anchor turns anchoredPosition into the point
        // itself, with the icon and label centred on it.
        pin.sizeDelta = Vector2.zero;

        var icon = Child(pin, "Icon");
        icon.pivot = icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 0.5f);
        var image = icon.gameObject.AddComponent<Image>();
        image.preserveAspect = true;
        image.raycastTarget = false;

        var label = KitCanvas.Text(pin, "Label", "", KitMapLayout.LabelSize, KitUnity.Colour(KitMapLayout.Label),
            TextAlignmentOptions.Top, false);
        var labelRect = label.rectTransform;
        labelRect.anchorMin = labelRect.anchorMax = new Vector2(0.5f, 0.5f);
        labelRect.pivot = new Vector2(0.5f, 1f);
        labelRect.sizeDelta = new Vector2(160f, 17f);
        return (pin, image, label);
    }

    /// <summary>Converts a screen position per a Unity camera (null for
    /// overlay canvases) into this view's own bottom-left-origin value space.</summary>
    internal bool ToView(Vector2 screen, Camera eventCamera, out KitVector view)
    {
        view = KitVector.Zero;
        // Returns false when the screen point cannot be mapped onto the root's plane, and the
        // caller then drops the event.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Root, screen, eventCamera, out var local))
            return false;
        var rect = Root.rect;
        // Local coordinates are relative to the pivot, which is top-left here. Subtracting xMin
        // and yMin moves the origin to the bottom-left corner. For example, local (10, -5) in a
        // 100x100 rect becomes (10, 95).
        view = new KitVector(local.x - rect.xMin, local.y - rect.yMin);
        return true;
    }
}

/// <summary>
/// The EventSystem side of <see cref="KitMapView"/>: wheel zoom at the cursor,
/// drag pan and click selection.
/// </summary>
public sealed class KitMapInput : MonoBehaviour, IBeginDragHandler, IDragHandler, IScrollHandler, IPointerClickHandler
{
    internal KitMapView View;

    public void OnBeginDrag(PointerEventData data) => View?.HidePadCursor();

    public void OnDrag(PointerEventData data)
    {
        if (View == null) return;
        if (View.ToView(data.position, data.pressEventCamera, out var now)
            && View.ToView(data.position - data.delta, data.pressEventCamera, out var before))
        {
            View.Camera.Pan(now - before);
            View.Refresh();
        }
    }

    public void OnScroll(PointerEventData data)
    {
        if (View == null) return;
        int clicks = KitClicks.Wheel(data.scrollDelta.y);
        // A wheel move too small to count as a click is ignored. Otherwise the zoom centres on the
        // pointer's view position.
        if (clicks == 0 || !View.ToView(data.position, data.enterEventCamera, out var view))
            return;
        View.HidePadCursor();
        View.Camera.ZoomBy(clicks, view);
        View.Refresh();
    }

    public void OnPointerClick(PointerEventData data)
    {
        // A click that ends a drag is not a selection, so panning never picks the pin under the
        // pointer.
        if (View == null || data.button != PointerEventData.InputButton.Left || data.dragging)
            return;
        View.HidePadCursor();
        if (View.ToView(data.position, data.pressEventCamera, out var view))
            View.Pick(view, KitMapLayout.HitRadius);
    }

    /// <summary>
    /// A layout resize refreshes the view right away, without waiting for the next pad or pointer
    /// event.
    /// </summary>
    void OnRectTransformDimensionsChange() => View?.Refresh();
}
