/*
 * Checks KitTextField on KitCanvas.Front: focusing it, filtering what a numeric field accepts, and
 * keeping game keys from acting while it holds focus. Field makes a 200 by 32 field at the canvas
 * origin in the given mode. The last test binds F7 as a window hotkey and uses Tab for the
 * inventory. It shows that both are swallowed while the field is focused and work again once Enter
 * ends the edit.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Cyribex.Tests.Plugin;
using static ZalraRia.Cyribex.Tests.UiApi.UiPlayer;

namespace ZalraRia.Cyribex.Tests.UiApi;

[Collection(PluginCollection.Name)]
public sealed class TextFieldTests
{
    static KitTextField Field(KitFieldMode mode)
        => KitTextField.Create((RectTransform)KitCanvas.Front, "Test_field", mode, Vector2.zero, new Vector2(200f, 32f));

    [Fact]
    public void Focus_OnAKeyboardMachine_FocusesTheField()
    {
        using var host = new PluginHost();
        KitTextField field = Field(KitFieldMode.Text);

        // Focus reports Focused on a keyboard machine, and the field's input becomes the event
        // system's selected object.
        Assert.Equal(KitKeyboardOutcome.Focused, field.Focus());
        Assert.True(field.Focused);
        Assert.Same(field.Input.gameObject, EventSystem.current.currentSelectedGameObject);
    }

    [Fact]
    public void NumericField_RefusesLetters()
    {
        using var host = new PluginHost();
        KitTextField field = Field(KitFieldMode.Numeric);
        Click(field.Input);

        // Letters and the minus sign are dropped, so "4a2-b" leaves 42, and Enter then ends focus.
        Type("4a2-b");
        Tap(KeyCode.Return);

        Assert.Equal("42", field.Text);
        Assert.False(field.Focused);
    }

    [Fact]
    public void WhileAFieldIsFocused_AWindowHotkeyAndTheInventoryKeyDoNothing()
    {
        using var host = new PluginHost();
        ConfigEntry<KeyboardShortcut> hotkey = ModConfig().Bind("Test", "Window", new KeyboardShortcut(KeyCode.F7), "");
        KitWindow window = KitWindow.Create("test", new Vector2(300f, 200f));
        window.Toggle(hotkey);
        KitTextField field = Field(KitFieldMode.Text);
        field.Focus();

        Tap(KeyCode.F7);
        Tap(KeyCode.Tab);
        Assert.False(window.IsOpen);
        Assert.False(InventoryGui.IsVisible());

        Tap(KeyCode.Return);
        Assert.False(field.Focused);
        Tap(KeyCode.Tab);
        Assert.True(InventoryGui.IsVisible());
    }
}
