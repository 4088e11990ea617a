/*
 * Checks HUD panels made with KitHudPanel and moved in the KitHudLayout editor, whose positions
 * are saved in the UI plugin's [HUD Layout] config section under productId/panelId keys. Panel
 * registers a product and a panel as the mod would on each start. A test calls it again after
 * Restart to see the saved place come back. The editor's buttons act on one panel key at a time
 * and keep undo steps. Frames are run after each change so positions are settled before they are
 * read.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Cyribex.Tests.Plugin;
using static ZalraRia.Cyribex.Tests.UiApi.UiPlayer;

namespace ZalraRia.Cyribex.Tests.UiApi;

[Collection(PluginCollection.Name)]
public sealed class HudLayoutTests
{
    /// <summary>What the mod does on each start: registers its product and its HUD panel, shown.</summary>
    static KitHudPanel Panel(string id = "compass", string productId = "test.uiapi")
    {
        ProductRegistration product = Product(productId);
        KitHudPanel panel = KitHudPanel.Create(Hud.instance.m_rootObject.transform, "Test_Compass",
            new Vector2(200f, 60f), new Vector2(100f, 100f), product.Metadata.Id, id);
        // The panel is shown, then two frames run so its position is set before a test reads it.
        panel.Update(true, false, 1f, 1f);
        EngineLoop.RunFrames(2, Frame);
        return panel;
    }

    [Fact]
    public void HudPanel_IsMovedByTheEditorsButtonsAndByADrag_SavedInHudLayout_AndBackAfterARestart()
    {
        using var host = new PluginHost();
        KitHudPanel panel = Panel();
        Vector3 start = panel.Root.position;

        KitHudLayout.OpenEditor();
        Transform editor = KitCanvas.Front.Find("Crucible_window_hud-layout");
        Click(Find<Button>(editor, "Right"));
        Click(Find<Button>(editor, "Down"));
        EngineLoop.RunFrames(2, Frame);
        Vector3 middle = panel.Root.TransformPoint(panel.Root.rect.center);
        // The panel follows the pointer from where the drag began, past the drag threshold.
        Drag(panel.Root.gameObject, null, middle, middle + new Vector3(10f, 0f, 0f), middle + new Vector3(40f, -20f, 0f));
        EngineLoop.RunFrames(2, Frame);

        Vector3 moved = panel.Root.position;
        // The expected +38 and -28 are the buttons' steps and the drag together; the 0.5 tolerance
        // absorbs rounding.
        Assert.Equal(start.x + 38f, moved.x, 0.5f);
        Assert.Equal(start.y - 28f, moved.y, 0.5f);
        string cfg = host.ConfigText(CrucibleUiPlugin.Guid);
        Assert.Contains("[HUD Layout]", cfg);
        Assert.Contains("test.uiapi/compass = ", cfg);

        // After Restart the panel is made again as on a fresh start and must land where the saved
        // layout put it.
        host.Restart();
        panel = Panel();
        Assert.Equal(moved.x, panel.Root.position.x, 0.5f);
        Assert.Equal(moved.y, panel.Root.position.y, 0.5f);
    }

    [Fact]
    public void HudPanel_UndoDropsTheStepOfAPanelThatHasGone_AndTheNextUndoReachesTheStepBefore()
    {
        using var host = new PluginHost();
        KitHudPanel compass = Panel();
        KitHudPanel map = Panel("map", "test.uiapi.map");
        Vector3 start = map.Root.position;

        // The editor starts on the first key, the map's; Next goes on to the compass.
        KitHudLayout.OpenEditor();
        Transform editor = KitCanvas.Front.Find("Crucible_window_hud-layout");
        Click(Find<Button>(editor, "Right"));
        Click(Find<Button>(editor, "Next"));
        Click(Find<Button>(editor, "Right"));
        // Disposing the compass removes the panel whose step is last on the undo list; the first
        // Undo drops that step and the second undoes the map's move, so the map is back at its
        // start.
        compass.Dispose();
        Click(Find<Button>(editor, "Undo"));
        Click(Find<Button>(editor, "Undo"));
        EngineLoop.RunFrames(2, Frame);

        Assert.Equal(start.x, map.Root.position.x, 0.5f);
    }

    [Fact]
    public void HudPanel_AnInvalidIdIsRefused()
    {
        using var host = new PluginHost();

        // An id holding "/", the character that joins product and panel in the saved key, throws
        // ArgumentException and leaves no Test_Compass object under the HUD.
        Assert.Throws<ArgumentException>(() => Panel("compass/left"));
        Assert.Null(Hud.instance.m_rootObject.transform.Find("Test_Compass"));
    }
}
