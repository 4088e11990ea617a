/*
 * Checks where and how notices and the game's own messages are laid out on the HUD. It runs engine
 * frames through EngineLoop and measures screen boxes with Box. The first test shows KitNotices
 * merging repeats into one counted card and the stack moving when its position setting changes. It
 * also shows the game's unlock messages lining up under the top-left message row. The achievement
 * test places popups under another mod's HUD panel and, with KitLook.Styled off, leaves them where
 * the game puts them. The last test calls KitNoticeText.Fit directly with a made-up width measure
 * and needs no host.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Cyribex.Tests.Plugin;
using static ZalraRia.Cyribex.Tests.UiApi.UiPlayer;

namespace ZalraRia.Cyribex.Tests.UiApi;

[Collection(PluginCollection.Name)]
public sealed class NoticeTests
{
    /// <summary>A rect's box on the screen (the HUD is an overlay canvas: world units are pixels).</summary>
    static Rect Box(Transform rect)
    {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0 and
        // index 2 give the box's minimum and maximum.
        var corners = new Vector3[4];
        ((RectTransform)rect).GetWorldCorners(corners);
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }

    [Fact]
    public void Notices_RepeatsMergeIntoOneCardWithACount_TheStackFollowsItsPositionSetting_AndUnlocksLineUpUnderTheRow()
    {
        using var host = new PluginHost();
        ProductRegistration product = Product();

        Assert.True(KitNotices.Show(product, new KitNotice("The forge is lit")));
        // The same text twice returns True both times yet leaves a single card, whose Count reads
        // ×2.
        Assert.True(KitNotices.Show(product, new KitNotice("The forge is lit")));
        EngineLoop.RunFrames(3, Frame);

        Transform stack = KitCanvas.Front.Find("Crucible_NoticeStack");
        // Cards are picked out by the name Notice among every RectTransform under the stack.
        RectTransform[] cards = stack.GetComponentsInChildren<RectTransform>().Where(t => t.name == "Notice").ToArray();
        RectTransform card = Assert.Single(cards);
        Assert.Equal("×2", Find<TMP_Text>(card, "Count").text);

        Vector3 topLeft = stack.position;
        // BottomRight must move the stack right and down from the top-left spot; down is a smaller
        // y on screen.
        KitNoticePanel.Position.Value = KitNoticeCorner.BottomRight;
        EngineLoop.RunFrames(3, Frame);
        Assert.True(stack.position.x > topLeft.x && stack.position.y < topLeft.y, $"{topLeft} -> {stack.position}");

        // The game's unlock messages: under the top-left row at its left edge, one above the other, gone once played out.
        MessageHud hud = MessageHud.instance;
        hud.ShowMessage(MessageHud.MessageType.TopLeft, "Picked up Flint");
        // Two unlocks are queued after one top-left message, so they line up under that message's
        // row.
        hud.QueueUnlockMsg(null, "$piece_workbench", "New recipes");
        hud.QueueUnlockMsg(null, "$piece_forge", "New recipes");
        EngineLoop.RunFrames(3, Frame);
        Rect row = Box(hud.m_messageText.transform.parent.Find("Crucible_NativeNoticeFrame"));
        Rect[] bars = hud.transform.Cast<Transform>().Where(t => t.name == "UnlockMsg(Clone)").Select(t => Box(t.Find("UnlockMessage"))).ToArray();
        Assert.Equal(2, bars.Length);
        Assert.All(bars, bar => Assert.Equal(row.xMin, bar.xMin, 0.5f));
        // The first bar's top is at or below the row's bottom, and the second's top at or below
        // the first's bottom.
        Assert.True(bars[0].yMax <= row.yMin && bars[1].yMax <= bars[0].yMin, $"{row} {bars[0]} {bars[1]}");

        // 260 frames let both queued messages play out and their clones be removed.
        EngineLoop.RunFrames(260, Frame);
        Assert.DoesNotContain(hud.transform.Cast<Transform>(), t => t.name == "UnlockMsg(Clone)");
    }

    [Fact]
    public void AchievementPopups_ShowOneAtATimeBelowTheCompass_AndWithStyledPanelsOffWhereTheGamePutsThem()
    {
        using var host = new PluginHost();
        // Another mod's compass on the HUD.
        KitHudPanel compass = KitHudPanel.Create(Hud.instance.m_rootObject.transform, "Cairn_Hud", new Vector2(300f, 60f),
            new Vector2(810f, 10f), Product().Metadata.Id, "Cairn_Hud");
        compass.Update(true, false, 1f, 1f);
        EngineLoop.RunFrames(2, Frame);
        // Each popup's top is expected 6 units below the bottom of the compass box.
        float below = Box(compass.Root).yMin - 6f;

        Achievements.AchievementStatSetEvent(PlayerStatType.Crafts, 1);
        Achievements.AchievementStatSetEvent(PlayerStatType.Builds, 1);
        EngineLoop.RunFrames(5, Frame);
        AchievementUnlockPopup[] popups = Hud.instance.m_rootObject.GetComponentsInChildren<AchievementUnlockPopup>(true);
        // Two stats give two popups: the first shows under the compass while the second waits
        // hidden, and its box is taken now as the place the game gives a popup.
        Assert.Equal(2, popups.Length);
        Assert.Equal(below, Box(popups[0].m_root).yMax, 0.5f);
        Assert.False(popups[1].m_root.gameObject.activeInHierarchy);
        Rect gamePlace = Box(popups[1].m_root);

        EngineLoop.RunFrames(260, Frame);
        // After 260 frames the first popup is destroyed, which Unity's == null reports, and the
        // second shows in the same place under the compass.
        Assert.True(popups[0] == null);
        Assert.True(popups[1].m_root.gameObject.activeInHierarchy);
        Assert.Equal(below, Box(popups[1].m_root).yMax, 0.5f);
        EngineLoop.RunFrames(260, Frame);

        // With styled panels off, a new popup shows at once in the game's own box recorded
        // earlier.
        KitLook.Styled.Value = false;
        Achievements.AchievementStatSetEvent(PlayerStatType.Jumps, 100);
        EngineLoop.RunFrames(2, Frame);
        AchievementUnlockPopup own = Assert.Single(Hud.instance.m_rootObject.GetComponentsInChildren<AchievementUnlockPopup>(true));
        Assert.True(own.m_root.gameObject.activeInHierarchy);
        Assert.Equal(gamePlace, Box(own.m_root));
    }

    [Fact]
    public void Notices_ANullTextIsRefused()
    {
        using var host = new PluginHost();
        ProductRegistration product = Product();

        Assert.Throws<ArgumentNullException>(() => KitNotices.Show(product, new KitNotice(null)));
    }

    [Fact]
    public void NoticeText_ALongTextWithDoubleSpaces_GoesOnOnItsSecondLineFromWhereTheFirstEnded()
    {
        // With each character 10 wide, a width of 100 holds ten characters; "one two three" would
        // take 130, so the first line is "one two" with the double space made single, and the
        // second goes on from three and ends in "...".
        KitNoticeLineFit fit = KitNoticeText.Fit("one  two three four five six", 100f, 16f, text => text.Length * 10f);

        Assert.Equal("one two\nthree...", fit.Text);
    }
}
