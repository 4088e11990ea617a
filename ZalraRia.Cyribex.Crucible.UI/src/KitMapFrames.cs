using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// CyriBex wood over the game's maps. The minimap and the large map are the
/// game's own textures, canvases and behaviour (player dot, pins, fog,
/// larger-map toggle); we draw a sliced wood frame around whichever map is
/// shown, and re-fit the frame to the map's rect every half second because the
/// game resizes the minimap at runtime. Null art leaves the game's maps
/// untouched.
/// </summary>
public static class KitMapFrames
{
    public const string SmallName = "Crucible_mapframe_small";
    public const string LargeName = "Crucible_mapframe_large";

    static float next;

    /// <summary>The wrap of the minimap frame currently visible, or null. Its
    /// size is the minimap's outer edge including the wood and the marks, so
    /// product panels can dock against the frame instead of inside it.</summary>
    public static RectTransform ShownSmallFrame()
    {
        var map = Minimap.instance;
        var frame = map != null && map.m_smallRoot != null
            ? map.m_smallRoot.transform.Find(SmallName) as RectTransform : null;
        return frame != null && frame.gameObject.activeInHierarchy ? frame : null;
    }

    /// <summary>The wrap's thickness: the sprite's border divided by the
    /// scale the frame image paints through, read back from the image so a
    /// docked panel's reservation can never drift from what the wood overhangs
    /// by. Zero until the frame exists.</summary>
    public static float WoodThickness(RectTransform frame)
    {
        // Dividing the sprite border by the image's pixels per unit times the multiplier gives the
        // wood thickness in layout units. For example, a border of 40 with 100 pixels per unit and
        // a multiplier of 4 gives 0.1.
        var image = frame != null ? frame.GetComponent<Image>() : null;
        float scale = image != null ? image.pixelsPerUnit * image.pixelsPerUnitMultiplier : 0f;
        // Only the left border is read, so the four sprite borders are taken to be equal.
        return image != null && image.sprite != null && scale > 0f
            ? image.sprite.border.x / scale : 0f;
    }

    public static void Update()
    {
        // Half a second of unscaled time: re-fit often enough to survive the
        // game's own resizes without spending anything between them.
        if (Time.unscaledTime < next)
            return;
        next = Time.unscaledTime + 0.5f;

        var map = Minimap.instance;
        // Both frames need both the small and the large roots and images. If either map is
        // missing, neither frame can be built.
        bool canBuild = CyribexHeadless.AllowsUi
            && map != null && map.m_smallRoot != null && map.m_mapImageSmall != null
            && map.m_largeRoot != null && map.m_mapImageLarge != null;
        Apply(map, KitMapFrameKind.Small, canBuild);
        Apply(map, KitMapFrameKind.Large, canBuild);
    }

    private static void Apply(Minimap map, KitMapFrameKind kind, bool canBuild)
    {
        if (map == null)
            return;
        var root = kind == KitMapFrameKind.Small ? map.m_smallRoot : map.m_largeRoot;
        string name = kind == KitMapFrameKind.Small ? SmallName : LargeName;
        var frame = root != null ? root.transform.Find(name) : null;
        // The rules decide from three inputs: whether the setting is on, whether a frame can be
        // built, and whether one already exists. This lets a frame be removed at runtime when the
        // player turns the setting off.
        switch (KitMapFrameRules.Decide(KitLook.MapFramesOn, canBuild, frame != null))
        {
            case KitMapFrameAction.Build:
                // Build only runs when no frame exists yet, so a frame is added to each root only
                // once.
                Build(map, kind, root!, name);
                break;
            case KitMapFrameAction.Remove:
                UnityEngine.Object.Destroy(frame!.gameObject);
                break;
            case KitMapFrameAction.Keep:
                Fit(map, kind, (RectTransform)frame!);
                break;
            default:
                break;
        }
    }

    private static void Build(Minimap map, KitMapFrameKind kind, GameObject root, string name)
    {
        // Both kinds use the large art. The multiplier and the small frame's hollow centre tell
        // them apart. Null art builds nothing, and the next tick tries again.
        var wood = KitArt.MapFrameLarge;
        if (wood == null)
            return;

        var frameObject = new GameObject(name, typeof(RectTransform), typeof(Image));
        frameObject.transform.SetParent(root.transform, false);
        var rect = (RectTransform)frameObject.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        var image = frameObject.GetComponent<Image>();
        image.sprite = wood;
        image.type = Image.Type.Sliced;
        image.pixelsPerUnitMultiplier = KitMapFrameRules.PixelsPerUnitMultiplier(kind);
        // The small wrap is a frame only; the large wrap fills its centre.
        if (kind == KitMapFrameKind.Small)
            image.fillCenter = false;
        image.raycastTarget = false;
        // Making it the last sibling draws the wood over the map's own children.
        rect.SetAsLastSibling();
        Fit(map, kind, rect);
    }

    /// <summary>Wraps the shown map with wood of the frame's thickness on
    /// every side, centred on the map.</summary>
    private static void Fit(Minimap map, KitMapFrameKind kind, RectTransform frame)
    {
        var image = kind == KitMapFrameKind.Small ? map.m_mapImageSmall : map.m_mapImageLarge;
        var mapRect = image.rectTransform;
        var panel = (RectTransform)frame.parent;
        var parentScale = panel.lossyScale;
        var mapScale = mapRect.lossyScale;
        // The map image may sit under a different scale than the frame's parent. This ratio turns
        // the map's local width into the parent's units. For example, a map scale of 2 under a
        // parent scale of 1 doubles the width. A zero parent scale falls back to 1.
        float factorX = parentScale.x != 0f ? mapScale.x / parentScale.x : 1f;
        float factorY = parentScale.y != 0f ? mapScale.y / parentScale.y : 1f;
        float band = WoodThickness(frame);
        // Before the image has a sprite or scale, the fixed thickness for the kind is used
        // instead.
        if (band <= 0f)
            band = KitMapFrameRules.Thickness(kind);
        frame.sizeDelta = new Vector2(mapRect.rect.width * factorX + 2f * band,
            mapRect.rect.height * factorY + 2f * band);
        // The frame is placed in world space at the map's centre, so its anchors do not matter.
        frame.position = mapRect.TransformPoint(mapRect.rect.center);
        // Sorting to last again on every fit keeps the frame on top after the game adds siblings
        // of its own.
        frame.SetAsLastSibling();
    }
}
