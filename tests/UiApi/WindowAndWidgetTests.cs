using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Cyribex.Tests.Plugin;
using static ZalraRia.Cyribex.Tests.UiApi.UiPlayer;

namespace ZalraRia.Cyribex.Tests.UiApi;

[Collection(PluginCollection.Name)]
public sealed class WindowAndWidgetTests
{
    [Fact]
    public void KitWindow_OpensAndClosesByItsHotkey()
    {
        using var host = new PluginHost();
        ConfigEntry<KeyboardShortcut> hotkey = ModConfig().Bind("Test", "Window", new KeyboardShortcut(KeyCode.F7), "");
        KitWindow window = KitWindow.Create("test", new Vector2(300f, 200f));
        window.Toggle(hotkey);

        // Tap holds the key for one frame and releases it in the next, so each tap is one press
        // and the second must close what the first opened.
        Tap(KeyCode.F7);
        Assert.True(window.IsOpen);
        Tap(KeyCode.F7);
        Assert.False(window.IsOpen);
    }

    [Fact]
    public void Stepper_ClampsATypedValue()
    {
        using var host = new PluginHost();
        KitStepper stepper = KitStepper.Create((RectTransform)KitCanvas.Front, "Test_stepper", Vector2.zero, 32f, 1, 50);
        int reported = 0;
        stepper.Changed += value => reported = value;

        Click(stepper.Field.Input);
        // Typing 75 exceeds the stepper's upper bound of 50, so after Return the value, the
        // Changed report and the field text must all read 50.
        Type("75");
        Tap(KeyCode.Return);

        Assert.Equal(50, stepper.Value);
        Assert.Equal(50, reported);
        Assert.Equal("50", stepper.Field.Text);
    }

    [Fact]
    public void TileList_ARowBackFromTheGrid_GetsTheGameSizeAndItsNameAgain()
    {
        using var host = new PluginHost();
        var content = (RectTransform)new GameObject("Test_tiles", typeof(RectTransform)).transform;
        content.SetParent(KitCanvas.Front, false);
        content.sizeDelta = new Vector2(250f, 400f);
        var row = (RectTransform)new GameObject("Test_row", typeof(RectTransform)).transform;
        row.SetParent(content, false);
        row.sizeDelta = new Vector2(250f, 40f);
        var name = new GameObject("name", typeof(RectTransform));
        name.transform.SetParent(row, false);
        KitTileList tiles = KitTileList.For(content, 40f, 0f);

        tiles.View = KitTileView.SmallGrid;
        tiles.Arrange(new[] { row });
        // SmallGrid makes the 250 by 40 row a 50 by 50 tile.
        Assert.Equal(new Vector2(50f, 50f), row.sizeDelta);
        tiles.View = KitTileView.List;
        tiles.Arrange(new[] { row });

        // Going back to List must restore the row's own size and leave its name child active.
        Assert.Equal(new Vector2(250f, 40f), row.sizeDelta);
        Assert.True(name.activeSelf);
        tiles.Forget();
    }
}
