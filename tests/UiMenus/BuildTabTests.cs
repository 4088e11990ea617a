/*
 * Walks one KitBuildTab through the game's build menu with UiPlayer input. The test registers it
 * for a product and gives it an entry and a folder row. It then opens the menu and works its
 * button, a sweep selection, a drag onto a folder and a folder click. Handlers on the
 * KitBuildFolders from AttachFolders record the ids the rows raise. The finally block disposes the
 * tab whether or not the asserts pass.
 */
using System;
using System.Linq;
using BepInEx.Logging;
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
public sealed class BuildTabTests
{
    [Fact]
    public void RegisteredTab_AppearsInTheBuildMenu_AFolderRowRaisesItsRequest_AndASecondTabForTheOwnerIsRefused()
    {
        using var host = new PluginHost();
        // Log count taken first, so only entries added from here are checked for warnings and
        // errors at the end.
        int logged = host.Log.Count;
        using ProductRegistration product = Product("test.buildtab");
        // The tool getter yields null while there is no local player; the view callback always
        // answers Shown.
        KitBuildTab tab = KitBuildTab.Register(product.Metadata.Id, "Kits", () => global::Player.m_localPlayer?.GetBuildTool(),
            _ => KitBuildTabView.Shown);
        try
        {
            tab.SetEntries(new[] { new KitBuildTabEntry("kit.one", "Kit one", null) });
            KitBuildFolders folders = tab.AttachFolders();
            folders.SetRows(new[] { new KitFolderLine("folder.stone", "Stone") }, Array.Empty<KitFolderLine>(), "");
            string opened = null;
            folders.OpenRequested += id => opened = id;

            // The taps bring up the build menu; the asserts below check it is active and the tab
            // installed.
            Tap(KeyCode.Alpha1);
            Tap(KeyCode.Mouse1);

            BuildUi menu = global::Hud.instance.GetComponentInChildren<BuildUi>(true);
            Assert.True(menu.gameObject.activeSelf);
            Assert.True(tab.Installed);
            // The tab's button carries the product id in its name, and Single demands exactly one
            // visible match.
            Button button = menu.GetComponentsInChildren<Button>(false).Single(b => b.name == "Cyribex_BuildTab_test.buildtab");
            Assert.Equal("Kits", button.GetComponentInChildren<TMP_Text>(true).text);

            Click(button.gameObject);
            Assert.True(tab.Showing);
            Assert.Contains(menu.GetComponentsInChildren<BuildUiPieceButton>(false), b => tab.IdOf(b.Piece) == "kit.one");

            BuildUiTagButton row = menu.GetComponentsInChildren<BuildUiTagButton>(false).Single(b => b.name == "Crucible_test.buildtab_folder");
            Assert.Equal("Stone", row.GetComponentInChildren<TMP_Text>(true).text);

            // A frame on, the grid takes sweeps: one over it picks the board, and dragging that onto the folder row asks to move it there.
            EngineLoop.RunFrame(Frame);
            var area = (RectTransform)menu.GetComponentInChildren<KitBuildSelectionBox>(false).transform;
            // The sweep runs from the selection box's bottom-left to its top-right corner, so it
            // covers the one board.
            Drag(area.gameObject, null, area.TransformPoint(area.rect.min), area.TransformPoint(area.rect.max));
            Assert.Equal(new[] { "kit.one" }, tab.PickedIds);
            string moved = null;
            folders.MoveRequested += (id, folder) => moved = id + " > " + folder;
            BuildUiPieceButton board = menu.GetComponentsInChildren<BuildUiPieceButton>(false).Single(b => tab.IdOf(b.Piece) == "kit.one");
            // Dragging the board 40 to the right onto the folder row raises MoveRequested with the
            // entry and folder ids.
            Drag(board.gameObject, row.gameObject, Vector2.zero, new Vector2(40f, 0f));
            Assert.Equal("kit.one > folder.stone", moved);
            Click(row.gameObject);
            Assert.Equal("folder.stone", opened);

            // The entry picked and the menu closed, the player's Attack is refused for it.
            Click(menu.GetComponentsInChildren<BuildUiPieceButton>(false).Single(b => tab.IdOf(b.Piece) == "kit.one").gameObject);
            Assert.Equal("kit.one", tab.IdOf(global::Player.m_localPlayer.GetSelectedPiece()));
            // Mouse1 closes the menu; the Piece count taken before Mouse0 must not change, so no
            // piece was placed.
            Tap(KeyCode.Mouse1);
            int pieces = Resources.FindObjectsOfTypeAll<Piece>().Length;
            Tap(KeyCode.Mouse0);
            Assert.Equal(pieces, Resources.FindObjectsOfTypeAll<Piece>().Length);

            // A second registration for the same product throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => KitBuildTab.Register(product.Metadata.Id, "Again",
                () => global::Player.m_localPlayer?.GetBuildTool(), _ => KitBuildTabView.Shown));
            Assert.DoesNotContain(host.Log.Skip(logged), e => (e.Level & (LogLevel.Error | LogLevel.Fatal | LogLevel.Warning)) != 0);
        }
        finally
        {
            tab.Dispose();
        }
    }
}
