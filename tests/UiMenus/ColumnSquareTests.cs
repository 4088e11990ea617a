/*
 * Checks that a KitColumnSquare, once a column-square capability is registered, is built by that
 * capability's factory inside a column under the minimap. Squares are ordered by rank and given a
 * tooltip that shares the inventory grid's tooltip prefab. The test then hides a square and checks
 * that both squares leave the column after disposal and one frame.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Cyribex.Tests.Plugin;
using static ZalraRia.Cyribex.Tests.UiApi.UiPlayer;

namespace ZalraRia.Cyribex.Tests.UiMenus;

[Collection(PluginCollection.Name)]
public sealed class ColumnSquareTests
{
    [Fact]
    public void Square_DrawnThroughTheColumnSquareProvider_LandsUnderTheColumnByRank_Hides_AndIsDisposed()
    {
        using var host = new PluginHost();
        using ProductRegistration product = Product("test.column");
        // The plate column mod keeps its column under the minimap and builds each square's parts in it.
        var column = (RectTransform)new GameObject("PlateColumn_hudboxes", typeof(RectTransform)).transform;
        column.SetParent(global::Minimap.instance.m_smallRoot.transform, false);
        // Each call builds one square under the parent it receives, with an icon image and a value
        // text as children. It returns the square's transform, the icon image, the value text and
        // the square's background image as an untyped four-tuple, in that order.
        Func<object, Tuple<object, object, object, object>> make = parent =>
        {
            var square = new GameObject("square", typeof(RectTransform), typeof(Image));
            square.transform.SetParent((RectTransform)parent, false);
            var icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(square.transform, false);
            var label = new GameObject("value", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(square.transform, false);
            return Tuple.Create<object, object, object, object>(square.transform, icon.GetComponent<Image>(),
                label.GetComponent<TMP_Text>(), square.GetComponent<Image>());
        };
        product.AddCapability(HudColumnSquareContract.Id, HudColumnSquareContract.ContractVersion, make);

        // The squares are drawn in reverse rank order on purpose. The assertion below expects rank
        // 10 before rank 20, so child order must come from rank and not from draw order. The names
        // carry the rank padded to four digits, so 10 becomes 0010.
        var later = new KitColumnSquare(20, "later");
        var first = new KitColumnSquare(10, "first");
        later.Draw(true, null, "2", "Later", "Shown second.");
        first.Draw(true, null, "1", "First", "Shown first.");

        Assert.Equal(new[] { "PlateColumn_plate_0010_first", "PlateColumn_plate_0020_later" },
            column.Cast<Transform>().Select(t => t.name));
        Assert.Equal("1", first.Rect.GetComponentInChildren<TMP_Text>(true).text);
        UITooltip tip = first.Rect.GetComponent<UITooltip>();
        Assert.Equal("First", tip.m_topic);
        // The square's tooltip shows in the inventory's item banner.
        Assert.Same(global::InventoryGui.instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>().m_tooltipPrefab, tip.m_tooltipPrefab);

        first.Hide();
        Assert.False(first.Rect.gameObject.activeSelf);
        // Disposing alone is not checked for an immediate result. Destroyed Unity objects leave
        // the hierarchy at the end of a frame, so one frame runs before the child count is
        // checked.
        first.Dispose();
        later.Dispose();
        EngineLoop.RunFrame(Frame);
        Assert.Equal(0, column.childCount);
    }
}
