/*
 * Checks the text font the test mod picks at load. In-process the game's font exists, so it is
 * chosen. A dedicated server started as a separate process has none, and its log must show
 * LegacyRuntime instead.
 */
using BepInEx.Bootstrap;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Tests.Network;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

[Collection(PluginCollection.Name)]
public sealed class FontChoiceTests
{
    [Fact]
    public void Font_IsTheGamesOnceItExists_AndTheBuiltInOneWhenNoneFits()
    {
        // The in-process host is disposed before the server starts, so the two runs do not share
        // state.
        using (var host = new PluginHost())
        {
            var mod = Chainloader.LoadPlugin<CrucibleLocalTestPlugin>();
            Assert.Equal(FontKind.Game, CyribexFonts.Choose("English").Kind);
            Assert.StartsWith(FontResolver.GameFont, mod.TextFont.name);
        }

        // A dedicated server has neither the game's font nor any other to pick from.
        using var server = PeerProcess.StartServer(out _, "--plugin",
            typeof(CrucibleLocalTestPlugin).Assembly.Location + "#" + typeof(CrucibleLocalTestPlugin).FullName);
        // Waits, with a limit of 30, for the mod's own "text font:" log line from the server
        // process.
        server.WaitFor(l => l.EndsWith("text font: LegacyRuntime"), 30);
    }
}
