/*
 * Checks, through simulated key presses, clicks and pointer events, that Crucible UI restyles the
 * game's own screens and then undoes it. Buttons, panel backings and labels on the start menu,
 * inventory, map, pause menu, settings and trader take kit sprites, sprite-swap transitions and
 * the reading font. They return to their originals when the styled setting is turned off. Further
 * tests cover popups and text input under the GamePanels setting, native notices with their item
 * icon, tooltip restyling and delay, and the inventory layout with its docked entry.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.UiScreens;

/// <summary>
/// The restyling jobs of Crucible UI on the game's own screens, as the player meets them: the world (with its
/// screens) starts as the example starts it, the player opens a screen and frames run.
/// </summary>
[Collection(PluginCollection.Name)]
public sealed class GameScreenTests
{
    /// <summary>
    /// The two font names the label assertions compare against: the reading font while styled and
    /// the game's font once restored.
    /// </summary>
    private const string ReadingFont = "Valheim-AveriaSerifLibre";
    private const string GameFont = "Valheim-Norse";

    /// <summary>
    /// Each frame advances 0.02 seconds, so the default 15 frames cover 0.3 seconds. Delays in
    /// these tests are counted in such frames.
    /// </summary>
    private static void Frames(int count = 15) => EngineLoop.RunFrames(count, 0.02f);

    /// <summary>
    /// Holds the key for exactly one frame so the game sees a single press, then runs the default
    /// frames so the screen it opens has settled before any assertion.
    /// </summary>
    private static void Press(KeyCode key)
    {
        Input.PressKey(key);
        Frames(1);
        Input.ReleaseKey(key);
        Frames();
    }

    private static void Click(Button button)
    {
        EventSystem.current.Click(button.gameObject);
        Frames();
    }

    /// <summary>
    /// Kit art is recognised only by its sprite name prefix, and an image with no sprite counts as
    /// not kit.
    /// </summary>
    private static bool Kit(Image image) => image.sprite != null && image.sprite.name.StartsWith("Crucible_");

    private static Image Backing(Component host, string path) => host.transform.Find(path).GetComponent<Image>();

    private static TMP_Text Caption(Button button) => button.GetComponentInChildren<TMP_Text>(true);

    [Fact]
    public void RestylingTheGameScreens_TakesTheKitLook_AndStyledPanelsOffBringsTheOriginalsBack()
    {
        using var host = new PluginHost(new StandInWorldOptions { StartMenu = true });
        Frames();
        FejdStartup start = FejdStartup.instance;
        InventoryGui gui = InventoryGui.instance;
        var images = new List<Image>();
        var buttons = new List<Button>();
        var labels = new List<TMP_Text>();

        // Start menu: its list, the feedback window, then character select.
        Button startGame = start.m_menuList.transform.Find("MenuList/StartGame").GetComponent<Button>();
        Click(start.m_menuList.transform.Find("MenuList/Feedback").GetComponent<Button>());
        images.Add(Backing(start, "Feedback(Clone)/panel"));
        // The character name's position is recorded before character select opens. This lets the
        // layout be checked to raise it by its own height plus 6, and later to put it back
        // exactly.
        Vector2 name = start.m_csName.rectTransform.anchoredPosition;
        Click(startGame);
        Assert.Equal(name.y + start.m_csName.rectTransform.rect.height + 6f, start.m_csName.rectTransform.anchoredPosition.y, 3);
        buttons.Add(startGame);
        buttons.Add(start.m_csStartButton);

        // Inventory with its windows, opened from its own buttons; the split dialog as a stack split opens it.
        Press(KeyCode.Tab);
        Assert.True(InventoryGui.IsVisible());
        // Each inventory window is opened by clicking its own button, so its backing exists and
        // has been restyled before it is collected below.
        foreach (string window in new[] { "Trophies", "Achievements", "Skills", "Texts" })
            Click(gui.m_infoPanel.Find(window).GetComponent<Button>());
        Click(gui.m_variantButton);
        gui.m_splitDialog.Show("Wood", null, 10);
        Frames();
        buttons.Add(gui.m_craftButton);
        images.Add(Backing(gui.m_trophiesPanel.transform, "TrophiesFrame/border (1)"));
        images.Add(Backing(gui.m_achievementsPanel, "AchFrame/border (1)"));
        images.Add(Backing(gui.m_skillsDialog, "SkillsFrame"));
        images.Add(Backing(gui.m_splitDialog, "win_bkg/border (1)"));
        images.Add(Backing(gui.m_variantDialog, "VariantFrame/border (1)"));
        labels.Add(Caption(gui.m_craftButton));
        Press(KeyCode.Escape);

        // The large map.
        Press(KeyCode.M);
        labels.Add(Minimap.instance.m_biomeNameLarge);

        // The pause menu, its settings and a settings dropdown opened.
        Press(KeyCode.Escape);
        Assert.True(Menu.IsVisible());
        buttons.Add(Menu.instance.m_settingsButton);
        images.Add(Backing(Menu.instance, "Menu/MenuPanel"));
        labels.Add(Caption(Menu.instance.m_settingsButton));
        Click(Menu.instance.m_settingsButton);
        // Takes the first dropdown in the settings, inactive ones included. It is clicked open and
        // frames run before its list image is checked for kit art.
        GuiDropdown dropdown = Settings.instance.GetComponentInChildren<GuiDropdown>(true);
        EventSystem.current.Click(dropdown.gameObject);
        Frames();
        images.Add((Image)dropdown.targetGraphic);
        Assert.True(Kit(dropdown.transform.Find("Dropdown List").GetComponent<Image>()));

        // The trader, as a trader opens it.
        StoreGui.instance.Show();
        Frames();
        images.Add(StoreGui.instance.m_rootPanel.GetComponent<Image>());
        buttons.Add(StoreGui.instance.m_buyButton);
        labels.Add(StoreGui.instance.m_coinText);

        // Buttons are checked through their target graphics as well, so each button adds both a
        // sprite check and a transition check.
        images.AddRange(buttons.Select(b => (Image)b.targetGraphic));
        Assert.All(images, image => Assert.True(Kit(image), image.name + " has " + image.sprite?.name));
        Assert.All(buttons, button => Assert.Equal(Selectable.Transition.SpriteSwap, button.transition));
        Assert.All(labels, label => Assert.Equal(ReadingFont, label.font.name));

        // Turning Styled off must reverse every change collected above within the default frames:
        // original sprites, colour-tint transitions, the game font and the character name's exact
        // position.
        KitLook.Styled.Value = false;
        Frames();

        Assert.All(images, image => Assert.False(Kit(image), image.name + " kept " + image.sprite?.name));
        Assert.All(buttons, button => Assert.Equal(Selectable.Transition.ColorTint, button.transition));
        Assert.All(labels, label => Assert.Equal(GameFont, label.font.name));
        Assert.Equal(name, start.m_csName.rectTransform.anchoredPosition);

        // Leaving the world destroys the screens the surfaces were made on; the frames after it stay quiet.
        StandInWorld.Stop();
        Frames();
        // Any error logged while the screens are destroyed, or in the frames after, fails the
        // test.
        Assert.DoesNotContain(host.Log, e => e.Level == LogLevel.Error);
    }

    [Fact]
    public void PopupsAndTextInput_TakeTheLookWhenThemed_AndAreRestoredWhenNever()
    {
        using var host = new PluginHost();
        // Always forces the look onto game panels. The later switch to Never checks the restore
        // path on the same live popup and text input objects.
        KitLook.GamePanels.Value = KitGamePanels.Always;
        Frames();
        UnifiedPopup.Push(new YesNoPopup("$menu_logout", "$menu_logoutconfirm", null, null));
        TextInput.instance.RequestText(null, "$piece_sign_input", 50);
        Frames();
        // FindObjectsOfTypeAll also sees inactive objects, and Single requires exactly one popup
        // instance to exist.
        Transform popup = Resources.FindObjectsOfTypeAll<UnifiedPopup>().Single().transform.Find("PopupRoot/Popup");
        Button yes = popup.Find("Buttons/ButtonLeft").GetComponent<Button>();
        Button ok = TextInput.instance.m_panel.transform.Find("OK").GetComponent<Button>();
        TMP_Text body = popup.Find("Body").GetComponent<TMP_Text>();

        foreach (Button button in new[] { yes, ok })
        {
            Assert.Same(KitForgedArt.Button, ((Image)button.targetGraphic).sprite);
            Assert.Equal(Selectable.Transition.SpriteSwap, button.transition);
        }
        Assert.Equal(ReadingFont, body.font.name);
        Assert.Equal(ReadingFont, TextInput.instance.m_topic.font.name);

        KitLook.GamePanels.Value = KitGamePanels.Never;
        Frames();

        foreach (Button button in new[] { yes, ok })
        {
            // Restored buttons are matched by the game sprite's name rather than by reference,
            // unlike the kit sprite checked above.
            Assert.Equal("button", ((Image)button.targetGraphic).sprite.name);
            Assert.Equal(Selectable.Transition.ColorTint, button.transition);
        }
        Assert.Equal(GameFont, body.font.name);
        Assert.Equal(GameFont, TextInput.instance.m_topic.font.name);
    }

    [Fact]
    public void NativeNotices_TakeTheKitFontAndCard_AndATopLeftMessageGetsTheIconOfTheOneItemItNames()
    {
        using var host = new PluginHost();
        Frames();
        MessageHud hud = MessageHud.instance;
        // The first icon of the Flint item is taken so the top-left message naming Flint can be
        // checked to show that exact sprite.
        Sprite flint = ObjectDB.instance.m_items.Single(i => i.name == "Flint").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];

        hud.ShowMessage(MessageHud.MessageType.TopLeft, "Picked up Flint");
        hud.ShowMessage(MessageHud.MessageType.Center, "A new day");
        hud.QueueUnlockMsg(null, "$piece_workbench", "New recipes");
        Frames();

        Assert.Equal("Picked up Flint", hud.m_messageText.text);
        Assert.Equal(ReadingFont, hud.m_messageText.font.name);
        Assert.Equal(ReadingFont, hud.m_messageCenterText.font.name);
        Assert.Equal(ReadingFont, hud.transform.Find("UnlockMsg(Clone)/UnlockMessage/UnlockTitle").GetComponent<TMP_Text>().font.name);
        // The kit card is looked up beside the message text and must be active in the hierarchy
        // while the message shows.
        Transform card = hud.m_messageText.transform.parent.Find("Crucible_NativeNoticeFrame");
        Assert.NotNull(card);
        Assert.True(card.gameObject.activeInHierarchy);
        Assert.Same(flint, hud.m_messageIcon.sprite);

        // This message names two items, Stone and Flint, so no single item's icon applies. Sixty
        // frames, 1.2 seconds, run before the icon is checked as cleared.
        hud.ShowMessage(MessageHud.MessageType.TopLeft, "Traded Stone for Flint");
        Frames(60);

        Assert.Equal("Traded Stone for Flint", hud.m_messageText.text);
        Assert.Null(hud.m_messageIcon.sprite);
    }

    [Fact]
    public void Tooltips_TheInventoryTooltipIsRestyled_AndAKitTooltipShowsAfterItsDelayAndHidesOnExit()
    {
        using var host = new PluginHost();
        Frames();
        Press(KeyCode.Tab);
        UITooltip craft = InventoryGui.instance.m_craftButton.GetComponent<UITooltip>();
        EventSystem.current.PointerEnter(craft.gameObject);
        Frames();
        Transform box = InventoryGui.instance.transform.Find("UITooltip(Clone)");
        // The game's inventory tooltip appears under InventoryGui on pointer enter, and its first
        // child's image must carry kit art.
        Assert.True(Kit(box.GetChild(0).GetComponent<Image>()));
        EventSystem.current.PointerExit(craft.gameObject);

        var panel = new GameObject("ModPanel", typeof(RectTransform));
        panel.transform.SetParent(Jotunn.Managers.GUIManager.CustomGUIFront.transform, false);
        Button button = KitButton.Create((RectTransform)panel.transform, "ModButton", "Go", null, Vector2.zero, new Vector2(120f, 40f));
        KitTooltip.Set(button.gameObject, "Topic", "What the button does");
        Transform front = Jotunn.Managers.GUIManager.CustomGUIFront.transform;
        EventSystem.current.PointerEnter(button.gameObject);
        // The kit tooltip's delay lies between 10 and 30 frames, that is between 0.2 and 0.6
        // seconds at 0.02 seconds a frame: the box is absent after 10 frames and present after 20
        // more.
        Frames(10);
        Assert.Null(front.Find("Crucible_tip_box"));
        Frames(20);
        Assert.NotNull(front.Find("Crucible_tip_box"));

        EventSystem.current.PointerExit(button.gameObject);
        // The tooltip box must be gone within two frames of the pointer leaving.
        Frames(2);
        Assert.Null(front.Find("Crucible_tip_box"));
    }

    [Fact]
    public void InventoryScreen_OpeningAppliesTheLayoutAndDocksAnEntryUnderThePlayerPanel_LayoutOffLeavesItInactive_WithTheCraftingPanelBackInPlace()
    {
        using var host = new PluginHost();
        KitRect? placed = null;
        // The entry asks for a 200 by 40 size and reports its placement through the callback, so
        // placed stays null until the inventory layout docks it.
        using var entry = KitUnderInventory.Register("test.dock", 300, () => new KitVector(200f, 40f), rect => placed = rect);
        Frames();
        Assert.False(KitInventoryScreen.Active);
        RectTransform crafting = InventoryGui.instance.m_crafting;
        // The crafting panel's position before any layout is the baseline it must return to when
        // the layout is off.
        Vector3 craftingAt = crafting.localPosition;

        Press(KeyCode.Tab);

        Assert.True(KitInventoryScreen.Active);
        Assert.True(KitUnderInventory.Shown("test.dock"));
        Assert.NotNull(placed);
        Press(KeyCode.Escape);

        // With ScreenLayout off the inventory still opens, but the kit layout stays inactive and
        // the crafting panel stays where it was before the layout ever ran.
        KitLook.ScreenLayout.Value = false;
        Press(KeyCode.Tab);
        Assert.True(InventoryGui.IsVisible());
        Assert.False(KitInventoryScreen.Active);
        Assert.Equal(craftingAt, crafting.localPosition);
    }
}
