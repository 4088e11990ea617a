using System.Linq;
using Xunit;

namespace ZalraRia.Cyribex.Tests.Network;

/// <summary>
/// Crucible's networking jobs between two example processes, a server and a client joined over TCP on 127.0.0.1.
/// </summary>
[Collection(NetworkCollection.Name)]
public sealed class PeerTests
{
    private const double Wait = 20;

    private static PeerProcess Client(int port, params string[] extraArgs)
        => PeerProcess.Start(new[] { "--connect", "127.0.0.1:" + port }.Concat(extraArgs).ToArray());

    private static PeerProcess Client(int port, string[] extraArgs, params (string file, string text)[] configs)
        => PeerProcess.Start(new[] { "--connect", "127.0.0.1:" + port }.Concat(extraArgs).ToArray(), configs);

    [Fact]
    public void Handshake_ClientSeesTheServerPresent_AndTheServerCountsACruciblePeer()
    {
        using var server = PeerProcess.StartServer(out int port);
        using var client = Client(port);

        client.WaitFor(l => l.StartsWith("[net] joined world"), Wait);
        string session = client.Ask("cyribex", l => l.StartsWith("session RemoteClient") && l.Contains("server Crucible Present"), Wait);
        Assert.Contains("authority ready", session);
        server.Ask("cyribex", l => l.Contains("peers: 1 Crucible, 0 vanilla, 0 pending"), Wait);
    }

    [Fact]
    public void PeerClassJoin_RefusesAClientWhoseRequiredProductVersionDiffers()
    {
        using var server = PeerProcess.StartServer(out int port, "--plugin", PeerProcess.TestPluginFile);
        using var client = Client(port, new[] { "--plugin", PeerProcess.TestPluginFile },
            (NetworkTestPlugin.Guid + ".cfg", "[Test]\nProductVersion = 2.0\n"));

        string refused = server.WaitFor(l => l.Contains("Refusing peer") && l.Contains(NetworkTestPlugin.ProductName), Wait);
        Assert.Contains("This server runs " + NetworkTestPlugin.ProductName + " 1.0; you have 2.0.", refused);
        client.WaitFor(l => l.Contains("The server refused this connection: This server runs " + NetworkTestPlugin.ProductName), Wait);
        client.WaitFor(l => l == "[net] disconnected from the server (ErrorDisconnected)", Wait);
    }

    [Fact]
    public void PeerInfoGate_RefusesAVanillaClient_WithTheGamesVersionNotice()
    {
        using var server = PeerProcess.StartServer(out int port);
        using var client = Client(port, "--vanilla");

        client.WaitFor(l => l == "[net] refused by the server: Incompatible version (ErrorVersion)", Wait);
        server.WaitFor(l => l.Contains("Refusing peer 127.0.0.1 before spawn") && l.Contains("Refusal code"), Wait);
        Assert.DoesNotContain("joined world", client.Output);
        server.Ask("cyribex", l => l.Contains("peers: 0 Crucible, 0 vanilla, 0 pending"), Wait);
    }

    [Fact]
    public void Request_RoundTripsFromClientToAuthority_ThroughARegisteredOperation()
    {
        using var server = PeerProcess.StartServer(out int port, "--plugin", PeerProcess.TestPluginFile);
        using var client = Client(port, "--plugin", PeerProcess.TestPluginFile);

        client.WaitFor(l => l.StartsWith("[net] joined world"), Wait);
        string peer = server.WaitFor(l => l.StartsWith("[net] peer ") && l.Contains(" joined from "), Wait).Split(' ')[2];
        string reply = client.Ask("testecho hello there", l => l.StartsWith("echo result: Succeeded"), Wait);
        Assert.Equal("echo result: Succeeded Success echo:hello there from peer " + peer, reply);
    }

    [Fact]
    public void ServerPresence_TimesOutToAbsent_AgainstAVanillaServer()
    {
        using var server = PeerProcess.StartServer(out int port, "--vanilla");
        using var client = Client(port, new string[0],
            ("com.cyribex.crucible.cfg", "[Authority]\nVanillaServerTimeoutSeconds = 2\n"));

        client.WaitFor(l => l.StartsWith("[net] joined world"), Wait);
        string session = client.Ask("cyribex", l => l.StartsWith("session RemoteClient") && l.Contains("server Crucible Absent"), Wait);
        Assert.Contains("timeout 2 s", session);
        server.WaitFor(l => l.StartsWith("[net] peer ") && l.Contains(" joined from "), Wait);
    }
}
