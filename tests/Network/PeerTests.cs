using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using ZalraRia.Cyribex.Contracts;

namespace ZalraRia.Cyribex.Tests.Network;

/// <summary>
/// Crucible's networking jobs between two example processes, a server and a client joined over TCP on 127.0.0.1.
/// </summary>
[Collection(NetworkCollection.Name)]
public sealed class PeerTests
{
    /// <summary>
    /// Timeout handed to every WaitFor and Ask call in this class.
    /// </summary>
    private const double Wait = 20;

    private static PeerProcess Client(int port, params string[] extraArgs)
        => PeerProcess.Start(new[] { "--connect", "127.0.0.1:" + port }.Concat(extraArgs).ToArray());

    /// <summary>
    /// Same command line as the overload above, with config text handed to the process too; taking
    /// extraArgs as a plain array keeps it apart from the params string overload.
    /// </summary>
    private static PeerProcess Client(int port, string[] extraArgs, params (string file, string text)[] configs)
        => PeerProcess.Start(new[] { "--connect", "127.0.0.1:" + port }.Concat(extraArgs).ToArray(), configs);

    /// <summary>A client named <paramref name="name"/> with the test plugin; returns it and, once the server saw it join, its peer id.</summary>
    private static PeerProcess TestClient(PeerProcess server, int port, string name, out string peer, string[] extraArgs = null,
        params (string file, string text)[] configs)
    {
        // A null extraArgs becomes an empty array, so --name and --plugin are always passed and
        // any caller arguments follow them.
        var client = Client(port, new[] { "--name", name, "--plugin", PeerProcess.TestPluginFile }.Concat(extraArgs ?? new string[0]).ToArray(), configs);
        // Matches the server's join line by the client's name in brackets and takes the third
        // space-separated word: for "[net] peer P (Admin) joined from ..." that is P, the peer id.
        peer = server.WaitFor(l => l.StartsWith("[net] peer ") && l.Contains(" (" + name + ") joined from "), Wait).Split(' ')[2];
        return client;
    }

    [Fact]
    public void Handshake_ClientSeesTheServerPresent_AndTheServerCountsACruciblePeer()
    {
        using var server = PeerProcess.StartServer(out int port);
        using var client = Client(port);

        // Waiting for the joined-world line first means the cyribex queries run only once the
        // connection is up; the server must then count exactly one Crucible peer and nothing
        // vanilla or pending.
        client.WaitFor(l => l.StartsWith("[net] joined world"), Wait);
        client.Ask("cyribex", l => l.StartsWith("session RemoteClient") && l.Contains("server Crucible Present") && l.Contains("authority ready"), Wait);
        server.Ask("cyribex", l => l.Contains("peers: 1 Crucible, 0 vanilla, 0 pending"), Wait);
    }

    [Fact]
    public void PeerClassJoin_RefusesAClientWhoseRequiredProductVersionDiffers_AndItsRefusalInboxHoldsReasonAndCode()
    {
        // Both sides load the test plugin, but the client's config sets ProductVersion to 2.0
        // against the server's 1.0, as the refusal text shows.
        using var server = PeerProcess.StartServer(out int port, "--plugin", PeerProcess.TestPluginFile);
        using var client = Client(port, new[] { "--plugin", PeerProcess.TestPluginFile },
            (NetworkTestPlugin.Guid + ".cfg", "[Test]\nProductVersion = 2.0\n"));

        // The server's refusal line carries both the reason text and a Refusal code, which the
        // inbox check below needs.
        string refused = server.WaitFor(l => l.Contains("Refusing peer") && l.Contains(NetworkTestPlugin.ProductName), Wait);
        Assert.Contains("This server runs " + NetworkTestPlugin.ProductName + " 1.0; you have 2.0.", refused);
        client.WaitFor(l => l.Contains("The server refused this connection: This server runs " + NetworkTestPlugin.ProductName), Wait);
        // The refusal ends in a disconnect whose line must read exactly ErrorDisconnected.
        client.WaitFor(l => l == "[net] disconnected from the server (ErrorDisconnected)", Wait);

        // The refusal inbox: the reason the client found, and the code the server logged.
        string code = Regex.Match(refused, @"Refusal code ([a-z0-9]{6})").Groups[1].Value;
        // The code pulled from the server's line is six lowercase letters or digits; the client's
        // inbox must end with that same code, tying the client's record to the server's log.
        string inbox = client.Ask("testrefusal", l => l.StartsWith("refusal inbox: "), Wait);
        Assert.Equal("refusal inbox: This server runs " + NetworkTestPlugin.ProductName + " 1.0; you have 2.0. Install " +
            NetworkTestPlugin.ProductName + " 1.0 to join, or ask the host to update.; code " + code, inbox);
    }

    [Fact]
    public void PeerInfoGate_RefusesAVanillaClient_WithTheGamesVersionNotice()
    {
        using var server = PeerProcess.StartServer(out int port);
        // The --vanilla client is refused with the game's own version error rather than a Crucible
        // reason.
        using var client = Client(port, "--vanilla");

        client.WaitFor(l => l == "[net] refused by the server: Incompatible version (ErrorVersion)", Wait);
        // The refusal comes before spawn, so the client never prints a joined-world line and the
        // server's peer count stays at zero in every class.
        server.WaitFor(l => l.Contains("Refusing peer Steam_76561190000000002 before spawn") && l.Contains("Refusal code"), Wait);
        Assert.DoesNotContain("joined world", client.Output);
        server.Ask("cyribex", l => l.Contains("peers: 0 Crucible, 0 vanilla, 0 pending"), Wait);
    }

    [Fact]
    public void Request_RoundTripsFromClientToAuthority_ThroughARegisteredOperation()
    {
        using var server = PeerProcess.StartServer(out int port, "--plugin", PeerProcess.TestPluginFile);
        using var client = Client(port, "--plugin", PeerProcess.TestPluginFile);

        client.WaitFor(l => l.StartsWith("[net] joined world"), Wait);
        // Unlike TestClient, this matches any join line; that works because only one client is
        // connected.
        string peer = server.WaitFor(l => l.StartsWith("[net] peer ") && l.Contains(" joined from "), Wait).Split(' ')[2];
        string reply = client.Ask("testecho hello there", l => l.StartsWith("echo result: Succeeded"), Wait);
        // The echo reply names the peer id the server gave this client, which shows the request
        // reached the server's registered operation under the client's identity.
        Assert.Equal("echo result: Succeeded Success echo:hello there from peer " + peer, reply);
    }

    [Fact]
    public void ServerPresence_TimesOutToAbsent_AgainstAVanillaServer()
    {
        using var server = PeerProcess.StartServer(out int port, "--vanilla");
        // VanillaServerTimeoutSeconds = 2 makes the client stop waiting for Crucible on the
        // vanilla server after two seconds and report it Absent, well inside Wait.
        using var client = Client(port, new string[0],
            ("com.cyribex.crucible.cfg", "[Authority]\nVanillaServerTimeoutSeconds = 2\n"));

        client.WaitFor(l => l.StartsWith("[net] joined world"), Wait);
        string session = client.Ask("cyribex", l => l.StartsWith("session RemoteClient") && l.Contains("server Crucible Absent"), Wait);
        Assert.Contains("timeout 2 s", session);
        // The vanilla server still lets the client join.
        server.WaitFor(l => l.StartsWith("[net] peer ") && l.Contains(" joined from "), Wait);
    }

    [Fact]
    public void OwnerCommand_RoundTripsToAClient_AndAClientWithoutTheCommandRefusesIt()
    {
        using var server = PeerProcess.StartServer(out int port, "--plugin", PeerProcess.TestPluginFile);
        using var answering = TestClient(server, port, "Answering", out string answeringPeer);
        // The second client's config sets AnswersGreeting to false, so it is a test-plugin peer
        // that does not answer the greeting command.
        using var unaware = TestClient(server, port, "Unaware", out string unawarePeer, null,
            (NetworkTestPlugin.Guid + ".cfg", "[Test]\nAnswersGreeting = false\n"));

        // The command is addressed by peer id; StartsWith leaves the text after "from" unchecked.
        string reply = server.Ask("testcommand " + answeringPeer + " hello", l => l.StartsWith("command result: Succeeded"), Wait);
        Assert.StartsWith("command result: Succeeded Success greet:hello at peer " + answeringPeer + " from ", reply);
        // The same command to the unaware client comes back Rejected with CommandUnavailable.
        server.Ask("testcommand " + unawarePeer + " hello", l => l.StartsWith("command result: Rejected CommandUnavailable"), Wait);
    }

    [Fact]
    public void AdmissionCapabilities_ReportVanillaSupport_NoVanillaPeers_AndACrucibleClient()
    {
        using var server = PeerProcess.StartServer(out int port, "--plugin", PeerProcess.TestPluginFile);
        using var client = TestClient(server, port, "Client", out string peer);

        // vanillasupport 1 with vanillacount 0: the server reports vanilla support while no
        // vanilla peer is connected, and the kind must equal PeerKindContract.Crucible.
        server.Ask("testcaps " + peer, l => l == "capabilities: vanillasupport 1, vanillacount 0, kind " + PeerKindContract.Crucible, Wait);
    }

    [Fact]
    public void ServerNotice_ReachesTheClientsHud_AndBlankTextIsRefused()
    {
        using var server = PeerProcess.StartServer(out int port, "--plugin", PeerProcess.TestPluginFile);
        using var client = TestClient(server, port, "Client", out string peer);

        // A notice with text prints True and arrives in the client's HUD Center slot; with no text
        // after the peer id the server prints False.
        server.Ask("testnotice " + peer + " Storm tonight", l => l == "notice sent: True", Wait);
        client.WaitFor(l => l == "[hud Center] Storm tonight", Wait);
        Assert.Equal("notice sent: False", server.Ask("testnotice " + peer, l => l.StartsWith("notice sent: "), Wait));
    }

    [Fact]
    public void SyncedConfig_ClientReadsTheServersValue_AndANonAdminsLocalWriteIsPutBack()
    {
        // Only the server's config sets SharedValue to 7, so a 7 read on the client came from the
        // server.
        using var server = PeerProcess.StartServer(out int port, new[] { "--plugin", PeerProcess.TestPluginFile },
            (NetworkTestPlugin.Guid + ".cfg", "[Test]\nSharedValue = 7\n"));
        using var client = TestClient(server, port, "Client", out _);

        client.Ask("testsetting", l => l == "test setting: 7", Wait);
        // LineCount marks the output so far; the WaitFor calls below pass it and match only later
        // lines, because the earlier "test setting: 7" line would otherwise satisfy the last check
        // at once.
        int from = client.LineCount;
        client.Send("testsetting 3");
        client.WaitFor(l => l.Contains("Test / SharedValue: the server's value 7 stays in effect; a local change is ignored while connected."), Wait, from);
        client.WaitFor(l => l == "test setting: 7", Wait, from);
    }

    [Fact]
    public void Mischief_ServerJudgesEachClient_ByItsPlatformId_UnderEveryoneNobodyAdminsAndListed()
    {
        // --admin makes one platform id an admin and ListedPlayers names the other; each client
        // takes its id from --platform-id.
        const string adminId = "Steam_76561190000000011", listedId = "Steam_76561190000000012";
        // Personal is open to everyone, Economy to nobody, World to admins and Information to
        // listed players; Travel and Progress are left unset.
        using var server = PeerProcess.StartServer(out int port,
            new[] { "--admin", adminId, "--plugin", PeerProcess.TestPluginFile },
            ("com.cyribex.crucible.cfg", "[Mischief]\nPersonal = Everyone\nEconomy = Nobody\nWorld = Admins\nInformation = Listed\n" +
                "ListedPlayers = " + listedId + "\n"));
        using var admin = TestClient(server, port, "Admin", out string adminPeer, new[] { "--platform-id", adminId });
        using var listed = TestClient(server, port, "Listed", out string listedPeer, new[] { "--platform-id", listedId });

        string forAdmin = server.Ask("testmischief " + adminPeer, l => l.StartsWith("mischief: "), Wait);
        string forListed = server.Ask("testmischief " + listedPeer, l => l.StartsWith("mischief: "), Wait);
        // Travel and Progress keep the default, Admins.
        Assert.Equal("mischief: Personal allowed, Economy refused MischiefDenied, World allowed, Information allowed, " +
            "Travel allowed, Progress allowed", forAdmin);
        // The listed player passes only Personal and Information; each Admins-gated category
        // refuses with NotAdmin, while Economy refuses even the admin with MischiefDenied.
        Assert.Equal("mischief: Personal allowed, Economy refused MischiefDenied, World refused NotAdmin, Information allowed, " +
            "Travel refused NotAdmin, Progress refused NotAdmin", forListed);
    }

    [Fact]
    public void InstanceIdentity_AssignedOnTheServer_IsReadByAClientThatJoinedLater()
    {
        using var server = PeerProcess.StartServer(out int port, "--plugin", PeerProcess.TestPluginFile);
        // The identity is created on the server before any client exists, so the client can only
        // learn it from the server after joining.
        server.Send("testidentity create");
        // The regex splits "identity Assigned on <key>: <value>" into the key the client asks
        // about and the value it must read back.
        Match assigned = Regex.Match(server.WaitFor(l => l.StartsWith("identity "), Wait), "^identity Assigned on (\\S+): (\\S+)$");
        Assert.True(assigned.Success);

        using var client = TestClient(server, port, "Client", out _);
        client.WaitFor(l => l.StartsWith("[net] joined world"), Wait);
        client.Ask("testidentity read " + assigned.Groups[1].Value, l => l == "identity read: " + assigned.Groups[2].Value, Wait);
    }
}
