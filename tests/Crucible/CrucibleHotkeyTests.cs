/*
 * Checks that the test mod's Ctrl+K shortcut counts one toggle per press, and no toggle while chat
 * or its rename text field has focus. Each focus case is undone before the final press, which
 * proves the shortcut works again.
 */
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

[Collection(PluginCollection.Name)]
public sealed class CrucibleHotkeyTests
{
    [Fact]
    public void Chord_FiresOnce_AndNotWhileChatOrATextFieldHasFocus()
    {
        using var host = new PluginHost();
        var mod = Chainloader.LoadPlugin<CrucibleLocalTestPlugin>();

        PressChord();
        Assert.Equal(1, mod.Toggled);

        // The first Return opens chat and the second closes it, so the press between them happens
        // while chat has focus.
        Tap(KeyCode.Return);
        Assert.True(global::Chat.instance.HasFocus());
        PressChord();
        Assert.Equal(1, mod.Toggled);
        Tap(KeyCode.Return);
        Assert.False(global::Chat.instance.HasFocus());

        mod.Rename(true);
        PressChord();
        Assert.Equal(1, mod.Toggled);
        mod.Rename(false);

        PressChord();
        Assert.Equal(2, mod.Toggled);
    }

    /// <summary>Holds Ctrl+K for a few frames, then lets go.</summary>
    private static void PressChord()
    {
        // Ctrl is held for a frame before K, so the chord forms in order. K is then held for three
        // frames, yet the count must rise only once.
        Input.PressKey(KeyCode.LeftControl);
        EngineLoop.RunFrame(0.02f);
        Input.PressKey(KeyCode.K);
        EngineLoop.RunFrames(3, 0.02f);
        Input.ReleaseKey(KeyCode.K);
        Input.ReleaseKey(KeyCode.LeftControl);
        EngineLoop.RunFrame(0.02f);
    }

    private static void Tap(KeyCode key)
    {
        Input.PressKey(key);
        EngineLoop.RunFrame(0.02f);
        Input.ReleaseKey(key);
        EngineLoop.RunFrame(0.02f);
    }
}
