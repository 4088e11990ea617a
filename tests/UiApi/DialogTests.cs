/*
 * Checks KitDialogs' confirm, input and choice dialogs by clicking their buttons through UiPlayer,
 * each under a fresh PluginHost and a product from Product(). The returned KitDialogRequest is the
 * test's handle. IsOpen tells whether the dialog still stands, and TryAccept and TryChoose act on
 * it without a click and report whether they were taken. Popup finds the game's UnifiedPopup under
 * the HUD, where the confirm and input buttons are found; the choice buttons are looked up on
 * KitCanvas.Front.
 */
using System;
using System.Collections.Generic;
using GUIFramework;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Cyribex.Tests.Plugin;
using static ZalraRia.Cyribex.Tests.UiApi.UiPlayer;

namespace ZalraRia.Cyribex.Tests.UiApi;

[Collection(PluginCollection.Name)]
public sealed class DialogTests
{
    /// <summary>The game's popup host in the world.</summary>
    static Transform Popup => Find<UnifiedPopup>(Hud.instance.transform, "UnifiedPopup").transform;

    [Fact]
    public void Confirm_YesCallsItsCallbackOnce()
    {
        using var host = new PluginHost();
        ProductRegistration product = Product();
        int yes = 0, no = 0;
        KitDialogRequest request = KitDialogs.Confirm(product, "Smelt", "Smelt the ore?", () => yes++, () => no++);

        // Clicked twice: the second click must not run the callback again.
        Click(Find<Button>(Popup, "ButtonLeft"));
        Click(Find<Button>(Popup, "ButtonLeft"));

        Assert.Equal((1, 0), (yes, no));
        Assert.False(request.IsOpen);
        // Once closed, TryAccept is refused and the yes count stays at one.
        Assert.False(request.TryAccept());
        Assert.Equal(1, yes);
    }

    [Fact]
    public void Input_AnEntryItsValidatorRefusesIsNotSubmitted()
    {
        using var host = new PluginHost();
        ProductRegistration product = Product();
        var submitted = new List<string>();
        // The validator accepts three characters or more, so "Ok" is refused and the dialog stays
        // open, while "Elm" is submitted.
        KitDialogRequest request = KitDialogs.Input(product, "Name", "Name the chest", "Oak", submitted.Add,
            validate: name => name.Length >= 3);
        GuiInputField field = Find<GuiInputField>(Popup, "TextEntry");
        Button confirm = Find<Button>(Popup, "ButtonConfirm");

        Click(field);
        Type("Ok");
        Click(confirm);
        Assert.Empty(submitted);
        Assert.True(request.IsOpen);

        Click(field);
        Type("Elm");
        Click(confirm);
        Assert.Equal(new[] { "Elm" }, submitted);
    }

    [Fact]
    public void Choose_AnIndexOutOfRangeIsRefused()
    {
        using var host = new PluginHost();
        ProductRegistration product = Product();
        var chosen = new List<string>();
        KitDialogChoice[] choices = { new("Iron", () => chosen.Add("Iron")), new("Bronze", () => chosen.Add("Bronze")) };

        // With two choices the valid indexes are 0 and 1, so cancelIndex 2 throws on creation;
        // TryChoose refuses 2 and -1 and leaves the dialog open.
        Assert.Throws<ArgumentOutOfRangeException>(() => KitDialogs.Choose(product, "Metal", "Pick one", choices, cancelIndex: 2));
        KitDialogRequest request = KitDialogs.Choose(product, "Metal", "Pick one", choices);
        Assert.False(request.TryChoose(2));
        Assert.False(request.TryChoose(-1));
        Assert.True(request.IsOpen);

        // Choice_1 is the second choice, Bronze.
        Click(Find<Button>(KitCanvas.Front, "Choice_1"));
        Assert.Equal(new[] { "Bronze" }, chosen);
    }
}
