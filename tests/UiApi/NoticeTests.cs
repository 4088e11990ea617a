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
    [Fact]
    public void Notices_RepeatsMergeIntoOneCardWithACount_AndTheStackFollowsItsPositionSetting()
    {
        using var host = new PluginHost();
        ProductRegistration product = Product();

        Assert.True(KitNotices.Show(product, new KitNotice("The forge is lit")));
        Assert.True(KitNotices.Show(product, new KitNotice("The forge is lit")));
        EngineLoop.RunFrames(3, Frame);

        Transform stack = KitCanvas.Front.Find("Crucible_NoticeStack");
        RectTransform[] cards = stack.GetComponentsInChildren<RectTransform>().Where(t => t.name == "Notice").ToArray();
        RectTransform card = Assert.Single(cards);
        Assert.Equal("×2", Find<TMP_Text>(card, "Count").text);

        Vector3 topLeft = stack.position;
        KitNoticePanel.Position.Value = KitNoticeCorner.BottomRight;
        EngineLoop.RunFrames(3, Frame);
        Assert.True(stack.position.x > topLeft.x && stack.position.y < topLeft.y, $"{topLeft} -> {stack.position}");
    }

    [Fact]
    public void Notices_ANullTextIsRefused()
    {
        using var host = new PluginHost();
        ProductRegistration product = Product();

        Assert.Throws<ArgumentNullException>(() => KitNotices.Show(product, new KitNotice(null)));
    }
}
