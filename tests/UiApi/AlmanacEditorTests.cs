using UnityEngine;
using UnityEngine.UI;
using GUIFramework;
using Xunit;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Cyribex.Tests.Plugin;
using static ZalraRia.Cyribex.Tests.UiApi.UiPlayer;

namespace ZalraRia.Cyribex.Tests.UiApi;

[Collection(PluginCollection.Name)]
public sealed class AlmanacEditorTests
{
    /// <summary>Opens the picker over an open window, replaces the hex text, presses Enter, then Apply; returns what was committed.</summary>
    static Color Pick(KitWindow window, string hex)
    {
        Color committed = Color.clear;
        KitAlmanacColor.Open(window, "Tint", Color.white, colour => committed = colour);
        Transform dialog = window.Panel.Find("Crucible_window_editor");
        Click(Find<GuiInputField>(dialog, "Hex"));
        Type(new string('\b', 8) + hex);
        Tap(KeyCode.Return);
        Click(Find<Button>(dialog, "Apply"));
        return committed;
    }

    [Fact]
    public void ColourPicker_CommitsATypedHexColour_AndRefusesABadOne()
    {
        using var host = new PluginHost();
        KitWindow window = KitWindow.Create("almanac", new Vector2(800f, 700f));
        window.Open();

        Assert.Equal(new Color(1f, 128f / 255f, 0f, 1f), Pick(window, "FF8000"));
        Assert.Equal(Color.white, Pick(window, "GG8000"));
    }
}
