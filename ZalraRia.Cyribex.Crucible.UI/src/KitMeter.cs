/*
 * Builds and drives a horizontal progress bar on a Unity UI canvas. The bar is a backing frame
 * image holding an inset fill area, a fill image whose right anchor follows a fraction, and a
 * centred label. Create builds the object tree and returns null when the plugin is inactive or the
 * parent is null. Set recomputes the fraction and updates the fill and label, and Dispose destroys
 * the tree once, after which Set does nothing.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

public sealed class KitMeter : IDisposable
{
    private readonly Image fill;
    private bool disposed;

    public RectTransform Root { get; }
    public TMP_Text Label { get; }
    public float Fraction { get; private set; }

    private KitMeter(RectTransform root, Image fill, TMP_Text label)
    {
        Root = root;
        this.fill = fill;
        Label = label;
    }

    public static KitMeter Create(RectTransform parent, string name, Vector2 at, Vector2 size)
    {
        // Returning null here means every caller must null-check the result before using the
        // meter.
        if (!CrucibleUiPlugin.Active || parent == null) return null;
        GameObject frame = new GameObject(name, typeof(RectTransform), typeof(Image));
        frame.layer = parent.gameObject.layer;
        RectTransform root = (RectTransform)frame.transform;
        root.SetParent(parent, false);
        // With pivot and both anchors at the top-left corner, `at` is an offset from the parent's
        // top-left, so a positive y moves the meter above that edge.
        root.pivot = root.anchorMin = root.anchorMax = new Vector2(0f, 1f);
        root.anchoredPosition = at;
        // The 8-pixel minimum leaves the fill area, inset 2 pixels per side, at least 4 pixels in
        // each direction.
        root.sizeDelta = new Vector2(Mathf.Max(8f, size.x), Mathf.Max(8f, size.y));
        Graphic surface = frame.GetComponent<Image>();
        surface.color = KitUnity.Colour(KitPalette.SheetInset);
        surface.raycastTarget = false;

        RectTransform area = new GameObject("FillArea", typeof(RectTransform)) { layer = frame.layer }.transform
            as RectTransform;
        area.SetParent(root, false);
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        area.offsetMin = new Vector2(2f, 2f);
        area.offsetMax = new Vector2(-2f, -2f);
        GameObject bar = new GameObject("Fill", typeof(RectTransform), typeof(Image)) { layer = frame.layer };
        RectTransform rect = (RectTransform)bar.transform;
        rect.SetParent(area, false);
        rect.anchorMin = Vector2.zero;
        // The fill's right anchor starts at x 0 and its offsets are zero, so its width is exactly
        // anchorMax.x times the fill area's width, beginning at zero.
        rect.anchorMax = new Vector2(0f, 1f);
        rect.offsetMax = rect.offsetMin = Vector2.zero;
        Image fillImage = bar.GetComponent<Image>();
        fillImage.color = KitUnity.Colour(KitPalette.SheetValue);
        fillImage.raycastTarget = false;
        TMP_Text text = KitCanvas.Text(root, "Label", "", 14f, KitUnity.Colour(KitPalette.SheetLabel),
            TextAlignmentOptions.Center, false);
        RectTransform label = text.rectTransform;
        label.anchorMin = Vector2.zero;
        label.anchorMax = Vector2.one;
        label.offsetMin = new Vector2(4f, 0f);
        label.offsetMax = new Vector2(-4f, 0f);
        // The fill stays hidden until a Set call produces a positive fraction.
        fillImage.enabled = false;
        return new KitMeter(root, fillImage, text);
    }

    public void Set(float value, float maximum, string text = "", Color? colour = null)
    {
        if (disposed || Root == null) return;
        // For example, value 30 of maximum 120 gives 0.25, value 150 clamps to 1, and a maximum of
        // 0, NaN or infinity gives 0.
        Fraction = float.IsNaN(value) || float.IsInfinity(value) || float.IsNaN(maximum) ||
                   float.IsInfinity(maximum) || maximum <= 0f ? 0f : Mathf.Clamp01(value / maximum);
        fill.enabled = Fraction > 0f;
        fill.rectTransform.anchorMax = new Vector2(Fraction, 1f);
        // A null colour resets the fill to the palette value colour on every call, so a custom
        // colour lasts only until the next Set without one.
        fill.color = colour ?? KitUnity.Colour(KitPalette.SheetValue);
        Label.text = text ?? "";
    }

    public void Dispose()
    {
        if (disposed) return;
        // The flag is set before destroying, so repeated Dispose calls and later Set calls return
        // early.
        disposed = true;
        if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
    }
}
