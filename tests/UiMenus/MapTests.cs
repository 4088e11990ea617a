/*
 * Covers two map features. The MapFrames look setting must add a frame as the last child of the
 * small minimap and remove it again when switched off. A KitMapView inside a kit window must
 * select pins by click, zoom around the pointer with the wheel and pan by dragging.
 */
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Cyribex.Tests.Plugin;
using static ZalraRia.Cyribex.Tests.UiApi.UiPlayer;

namespace ZalraRia.Cyribex.Tests.UiMenus;

[Collection(PluginCollection.Name)]
public sealed class MapTests
{
    [Fact]
    public void MapFrames_OnFramesTheMinimap_OffRemovesTheFrame()
    {
        using var host = new PluginHost();
        GameObject small = global::Minimap.instance.m_smallRoot;

        KitLook.MapFrames.Value = true;
        // Thirty frames give the setting change time to be applied before the frame is looked up.
        EngineLoop.RunFrames(30, Frame);
        RectTransform frame = KitMapFrames.ShownSmallFrame();
        Assert.NotNull(frame);
        Assert.Same(small.transform, frame.parent);
        // The frame must be the last sibling, since later siblings draw on top of the minimap's
        // other children.
        Assert.Equal(small.transform.childCount - 1, frame.GetSiblingIndex());

        KitLook.MapFrames.Value = false;
        EngineLoop.RunFrames(30, Frame);
        Assert.Null(KitMapFrames.ShownSmallFrame());
        // When switched off, the frame must be gone from the hierarchy, not merely no longer
        // reported as shown.
        Assert.Null(small.transform.Find(KitMapFrames.SmallName));
    }

    [Fact]
    public void MapView_AClickOnAPin_SelectsIt_TheWheelZoomsAtThePointer_AndADragPans()
    {
        using var host = new PluginHost();
        using ProductRegistration product = Product("test.map");
        KitWindow window = KitWindow.Create("test_map", new Vector2(320f, 320f));
        window.Open();
        KitMapView view = KitMapView.Create(window.Panel, "Map", new Vector2(10f, -10f), new Vector2(300f, 300f));
        // The two pins differ only in x, so a click on the pin at 0.75 must select index 1.
        view.SetPins(new[] { new KitMapPin(new Vector2(0.25f, 0.5f), null, "West"), new KitMapPin(new Vector2(0.75f, 0.5f), null, "East") });
        int chosen = -1;
        view.OnSelect = index => chosen = index;

        Vector3 east = view.Root.Find("Pins/Pin1").position;
        Click(view.Root.gameObject, RectTransformUtility.WorldToScreenPoint(null, east));

        Assert.Equal(1, chosen);
        Assert.Equal(1, view.Selected);

        Scroll(view.Root.gameObject, 1f, east);
        // One wheel step brings the zoom to KitMapLayout.WheelFactor. Because the zoom centres on
        // the pointer, the pin under it keeps its x within half a pixel.
        Assert.Equal(KitMapLayout.WheelFactor, view.Camera.Zoom, 3);
        Assert.Equal(east.x, view.Root.Find("Pins/Pin1").position.x, 0.5f);
        Drag(view.Root.gameObject, null, east, east + new Vector3(40f, 20f, 0f));
        // The pin moves by exactly the drag offset, 40 right and 20 up, within half a pixel.
        Assert.Equal(east.x + 40f, view.Root.Find("Pins/Pin1").position.x, 0.5f);
        Assert.Equal(east.y + 20f, view.Root.Find("Pins/Pin1").position.y, 0.5f);
        view.Dispose();
        window.Destroy();
    }
}
