/*
 * Drives CyribexMenu through simulated input. The F8 key and the pause menu's added button both
 * open a chooser window that lists registered entries by caption. Clicking an entry runs its
 * callback and closes the window, and with nothing registered the key opens nothing.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Cyribex.Tests.Plugin;
using static ZalraRia.Cyribex.Tests.UiApi.UiPlayer;

namespace ZalraRia.Cyribex.Tests.UiMenus;

[Collection(PluginCollection.Name)]
public sealed class CyribexMenuTests
{
    /// <summary>The CyriBex menu's window, when it has been built.</summary>
    private static Transform Chooser() => KitCanvas.Front.Find("Crucible_window_cyribex_menu");

    /// <summary>
    /// Finds the single active entry button whose caption matches. Single throws when none or
    /// several match, so duplicate captions fail the test here.
    /// </summary>
    private static Button Entry(Transform chooser, string caption) =>
        chooser.GetComponentsInChildren<Button>(false).Single(b => b.name.StartsWith("Entry_") && b.GetComponentInChildren<TMP_Text>(true).text == caption);

    [Fact]
    public void MenuKey_ListsTheRegisteredEntries_AndRunsTheChosenOne()
    {
        using var host = new PluginHost();
        using ProductRegistration product = Product("test.menu");
        int opened = 0;
        using IDisposable entry = CyribexMenu.Register("test.menu.forge", "Forge", () => opened++);
        using IDisposable other = CyribexMenu.Register("test.menu.ledger", "Ledger", () => { });

        Tap(KeyCode.F8);

        Transform chooser = Chooser();
        Assert.True(chooser.gameObject.activeSelf);
        // Forge then Ledger is both the registration order and alphabetical order, so this
        // assertion alone does not tell which ordering the chooser uses.
        Assert.Equal(new[] { "Forge", "Ledger" }, chooser.GetComponentsInChildren<Button>(false)
            .Where(b => b.name.StartsWith("Entry_")).Select(b => b.GetComponentInChildren<TMP_Text>(true).text));
        // The click must run the chosen callback exactly once and leave the window inactive.
        Click(Entry(chooser, "Forge").gameObject);
        Assert.Equal(1, opened);
        Assert.False(chooser.gameObject.activeSelf);
    }

    [Fact]
    public void EscThenCyribex_OpensTheMenuFromThePauseMenu()
    {
        using var host = new PluginHost();
        using ProductRegistration product = Product("test.pause");
        using IDisposable entry = CyribexMenu.Register("test.pause.forge", "Forge", () => { });

        Tap(KeyCode.Escape);
        Assert.True(global::Menu.IsVisible());
        Transform list = global::Menu.instance.m_settingsButton.transform.parent;
        // The CyriBex button is found by matching its caption to CyribexMenu.Caption among the
        // active buttons next to the settings button.
        Button cyribex = list.GetComponentsInChildren<Button>(false).Single(b => b.GetComponentInChildren<TMP_Text>(true).text == CyribexMenu.Caption);
        Click(cyribex.gameObject);

        Transform chooser = Chooser();
        Assert.True(chooser.gameObject.activeSelf);
        Assert.NotNull(Entry(chooser, "Forge"));
    }

    [Fact]
    public void MenuKey_WithNoEntries_OpensNothing()
    {
        using var host = new PluginHost();
        // The registry must start empty for a fresh host, so the F8 tap below really has no
        // entries to show.
        Assert.Empty(CyribexMenu.Registry.Choices());

        Tap(KeyCode.F8);

        Transform chooser = Chooser();
        // The window may never have been built, so a missing window counts as closed as well as an
        // inactive one.
        Assert.True(chooser == null || !chooser.gameObject.activeSelf);
    }
}
