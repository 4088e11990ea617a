/*
 * Checks a KitWindow opened and closed by a hotkey bound in the mod's config, and a KitStepper
 * clamping typed input to its range.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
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

        Tap(KeyCode.F7);
        Assert.True(window.IsOpen);
        Tap(KeyCode.F7);
        Assert.False(window.IsOpen);
    }

    [Fact]
    public void Stepper_ClampsATypedValue()
    {
        using var host = new PluginHost();
        // The range is 1 to 50, so 75 typed and entered becomes 50, and the value, the Changed
        // event and the shown text must all agree.
        KitStepper stepper = KitStepper.Create((RectTransform)KitCanvas.Front, "Test_stepper", Vector2.zero, 32f, 1, 50);
        int reported = 0;
        stepper.Changed += value => reported = value;

        Click(stepper.Field.Input);
        Type("75");
        Tap(KeyCode.Return);

        Assert.Equal(50, stepper.Value);
        Assert.Equal(50, reported);
        Assert.Equal("50", stepper.Field.Text);
    }
}
