/*
 * Drives the almanac editor dialogs as a player would, through UiPlayer's Click, Type, Tap and
 * Drag on a real window under PluginHost. Pick opens the colour picker on a window and lets the
 * test's edit act on the dialog found by name in the window's panel. It then presses Apply and
 * returns the colour the callback received; Hex is one such edit. The list editor test opens a
 * two-entry list, types into its Value field and checks what Apply hands back.
 */
using System;
using System.Linq;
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
    /// <summary>Opens the picker over an open window, edits it as the player does, then clicks Apply; returns what was committed.</summary>
    static Color Pick(KitWindow window, Action<Transform> edit)
    {
        // Starts as Color.clear, so a picker that commits nothing does not equal any colour the
        // tests expect.
        Color committed = Color.clear;
        KitAlmanacColor.Open(window, "Tint", Color.white, colour => committed = colour);
        Transform dialog = window.Panel.Find("Crucible_window_editor");
        edit(dialog);
        Click(Find<Button>(dialog, "Apply"));
        return committed;
    }

    /// <summary>Replaces the hex text and presses Enter.</summary>
    static Action<Transform> Hex(string hex) => dialog =>
    {
        Click(Find<GuiInputField>(dialog, "Hex"));
        // Eight backspaces clear an eight-character hex before the new text is typed, and Enter
        // submits it.
        Type(new string('\b', 8) + hex);
        Tap(KeyCode.Return);
    };

    [Fact]
    public void ColourPicker_CommitsATypedHexColour_RefusesABadOne_AndTakesADragOnTheSquare()
    {
        using var host = new PluginHost();
        KitWindow window = KitWindow.Create("almanac", new Vector2(800f, 700f));
        window.Open();

        // FF8000 gives red 1, green 128/255, blue 0 and full alpha.
        Assert.Equal(new Color(1f, 128f / 255f, 0f, 1f), Pick(window, Hex("FF8000")));
        // GG8000 is not hex, so the typed text is refused and Apply commits the starting white.
        Assert.Equal(Color.white, Pick(window, Hex("GG8000")));
        // From white, a drag from the square's middle to its top right corner gives full saturation and brightness: red.
        Assert.Equal(Color.red, Pick(window, dialog =>
        {
            RectTransform square = Find<RawImage>(dialog, "SaturationValue").rectTransform;
            Drag(square.gameObject, null, square.TransformPoint(square.rect.center), square.TransformPoint(square.rect.max));
        }));
    }

    [Fact]
    public void ListEditor_AClickOnApplyEndsTheEdit_AndAppliesTheTypedText()
    {
        using var host = new PluginHost();
        KitWindow window = KitWindow.Create("almanac", new Vector2(800f, 700f));
        window.Open();
        string[] applied = null;
        KitAlmanacList.Open(window, "Names", new[] { "a", "b" }, _ => null, list => applied = list.ToArray());
        // One frame lets the editor build before its dialog is looked up.
        EngineLoop.RunFrame(Frame);
        Transform dialog = window.Panel.Find("Crucible_window_editor");

        Click(Find<GuiInputField>(dialog, "Value"));
        // The backspace removes "a" from the first entry and "x y" takes its place, while "b" is
        // untouched; the Apply click must both end the edit and apply it, with no Enter.
        Type("\bx y");
        Click(Find<Button>(dialog, "Apply"));

        Assert.Equal(new[] { "x y", "b" }, applied);
    }
}
