namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// The game's own join, made to answer for itself: the server sends its product list to each
/// joining client once the peer entry is ready, the client answers with its own, and a refusal
/// is shown on the client before the connection drops. A peer-info gate refuses, before it
/// spawns, a client that sent neither Jotunn's mod list nor Crucible's hello, and peers that
/// never answer are refused once their wait runs out.
/// </summary>
internal static class NativePeerJoin
{
    internal const string GreetRpc = "ZalraRia.Crucible.PeerClass";
    internal const string RefuseRpc = "ZalraRia.Crucible.PeerRefuse";
    internal const string HelloRpc = "ZalraRia.Crucible.Hello";
    private const double Grace = 1d;
    private const string GateFallback = "Clients without Cyribex are refused by Jotunn, the greeting window or Charter instead of before they spawn.";

    private static bool peerInfoGate;
    private static ProductRegistry services;
    private static HarmonyLib.Harmony harmony;
    private static CyribexLog log;
    private static double nextSilentCheck;

    /// <summary>Whether the peer-class handshake patches are installed.</summary>
    internal static bool Installed { get { return harmony != null; } }

    /// <summary>Whether the peer-info gate is installed.</summary>
    internal static bool PeerInfoGateActive { get { return peerInfoGate; } }

    /// <summary>Log for the gate's own lines; `BepInEx.Logging.Logger` is shadowed here by Cyribex' product `Logger`.</summary>
    private static CyribexLog Log => log ??= CyribexLog.For(Plugin.Log ?? BepInEx.Logging.Logger.CreateLogSource("Crucible"), "Crucible");

    /// <summary>
    /// Install the peer-class handshake: handlers on each new connection, and the greeting
    /// once the server has the peer's info.
    /// </summary>
    internal static void Install(ProductRegistry registry)
    {
        if (harmony != null) return;
        services = registry;
        harmony = new Harmony("com.cyribex.crucible.peerjoin");
        harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
            postfix: new HarmonyMethod(typeof(NativePeerJoin), nameof(AfterNewConnection)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"),
            postfix: new HarmonyMethod(typeof(NativePeerJoin), nameof(AfterPeerInfo)));
    }

    /// <summary>
    /// Install the peer-info gate: Jotunn's mod-list handler marks the hosting rpc, the greeting's
    /// hello marks the client's from the first frame, and the patch runs ahead of vanilla's answer,
    /// refusing an unmarked peer before it spawns or receives the world.
    /// </summary>
    internal static void InstallPeerInfoGate()
    {
        // A second call is a no-op while gateHarmony is set. Uninstall clears it, which allows a
        // fresh install.
        if (gateHarmony != null) return;
        try
        {
            gateHarmony = new Harmony("com.cyribex.crucible.peerinfogate");
            var modCompatibility = AccessTools.TypeByName("Jotunn.Utils.ModCompatibility");
            // Without Jotunn, only Crucible's hello can mark a peer, and the mod-list prefix is
            // not installed.
            if (modCompatibility != null)
            {
                var receive = AccessTools.Method(modCompatibility, "RPC_Jotunn_ReceiveVersionData");
                // Admission must depend on this exact shape: an instance handler would keep
                // working with the rpc as its first argument, and a changed signature must not
                // be admitted as though its first argument were the remote rpc.
                if (receive == null
                    || !PeerInfoGateTarget.Fits(receive.IsStatic,
                        receive.GetParameters().Select(p => p.ParameterType.Name).ToArray()))
                {
                    GateLine(LogLevel.Warning, "Peer-info gate off: Jotunn's RPC_Jotunn_ReceiveVersionData is missing or has an unexpected shape. " + GateFallback);
                    return;
                }
                gateHarmony.Patch(receive, prefix: new HarmonyMethod(typeof(NativePeerJoin), nameof(BeforeModList)));
            }
            // The hello handler is registered on the server end of each new connection, and the
            // client sends the hello ahead of its handshake. A Crucible client is therefore marked
            // before its peer info reaches the gate.
            gateHarmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                postfix: new HarmonyMethod(typeof(NativePeerJoin), nameof(RegisterHello)));
            gateHarmony.Patch(AccessTools.Method(typeof(ZNet), "RPC_ClientHandshake"),
                prefix: new HarmonyMethod(typeof(NativePeerJoin), nameof(BeforeClientHandshake)));
            // Ahead of prefixes at the default priority, so an unmarked peer is refused before they run.
            gateHarmony.Patch(AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"),
                prefix: new HarmonyMethod(typeof(NativePeerJoin), nameof(BeforePeerInfo)) { priority = 600 });
            // This is set only after every patch has applied, so PeerInfoGateActive never reports
            // a half-installed gate.
            peerInfoGate = true;
            GateLine(LogLevel.Info, "Peer-info gate on: connections must send " + (modCompatibility != null ? "Jotunn's mod list or " : "") +
                "Crucible's hello before their peer info; under Strict " +
                "admission one that sent neither is refused before it spawns.");
        }
        catch (Exception err)
        {
            // Any exception undoes the patches that already applied, so a partial gate never stays
            // active.
            peerInfoGate = false;
            // A failing unpatch is swallowed so the error line below still gets written.
            try { gateHarmony?.UnpatchAll(gateHarmony.Id); } catch { }
            GateLine(LogLevel.Error,
                "Peer-info gate error: patching the game's join failed (" + err.GetType().Name +
                ": " + err.Message + "). " + GateFallback);
        }
    }

    /// <summary>Writes a gate line to the plugin's BepInEx log; never throws.</summary>
    private static void GateLine(LogLevel level, string text)
    {
        // If Plugin.Log is not set yet, a log source named "Crucible" is created so gate lines
        // still appear.
        try { (Plugin.Log ?? BepInEx.Logging.Logger.CreateLogSource("Crucible")).Log(level, "[Cyribex:Crucible] " + text); }
        catch { }
    }

    /// <summary>Jotunn's mod-list handler: on the server, records the rpc that sent a mod list.</summary>
    private static void BeforeModList(ZRpc __0)
    {
        try
        {
            var net = ZNet.instance;
            // Only the server records mod lists. The same Jotunn handler on a client leaves the
            // set alone.
            if (__0 != null && net != null && net.IsServer()) modLists.Add(__0);
        }
        catch (Exception err) { Log.Warning("Recording a peer's mod list failed: " + err.GetType().Name); }
    }

    /// <summary>
    /// Client side, ahead of the game's client handshake: send the hello, which the server's
    /// OnHello records for this connection.
    /// </summary>
    private static void BeforeClientHandshake(ZRpc __0)
    {
        try
        {
            var net = ZNet.instance;
            // Only a client sends the hello. It goes before the game's handshake so the server has
            // it before peer info arrives.
            if (__0 != null && net != null && !net.IsServer()) __0.Invoke(HelloRpc, Array.Empty<object>());
        }
        catch (Exception err) { Log.Warning("Sending the Crucible hello failed: " + err.GetType().Name); }
    }

    /// <summary>Server side: registers the hello handler on each new connection's rpc.</summary>
    private static void RegisterHello(ZNet __instance, ZNetPeer peer)
    {
        try
        {
            // The handler is registered only on the server side of the connection, the only side
            // that records hellos.
            if (peer?.m_rpc != null && __instance != null && __instance.IsServer())
                peer.m_rpc.Register(HelloRpc, (ZRpc.RpcMethod.Method)OnHello);
        }
        catch (Exception err) { Log.Warning("Registering the Crucible hello failed: " + err.GetType().Name); }
    }

    private static void OnHello(ZRpc rpc)
    {
        try
        {
            var net = ZNet.instance;
            if (rpc == null || net == null || !net.IsServer()) return;
            // A hello counts the same as Jotunn's mod list. Both only add the rpc to modLists.
            modLists.Add(rpc);
        }
        catch { }
    }

    /// <summary>
    /// The gate on the server's peer-info handler: a peer that sent neither Jotunn's mod list nor
    /// Crucible's hello during the handshake is refused before the handler spawns it, when the
    /// admission policy says so; otherwise the original runs.
    /// </summary>
    private static bool BeforePeerInfo(ZNet __instance, ZRpc rpc, bool __runOriginal)
    {
        // __runOriginal is false when a higher-priority prefix has already skipped the original.
        // Returning false keeps it skipped, so the gate never brings back a handler another patch
        // chose to suppress.
        if (!__runOriginal) return false;
        try
        {
            // When the gate is off, on a client, or with no rpc, the game's own handler runs
            // untouched.
            if (!peerInfoGate || __instance == null || !__instance.IsServer() || rpc == null) return true;
            var admission = CyribexAdmission.Report();
            // Only a Continue verdict lets the handler run. Any other action refuses, and whether
            // the rpc is in modLists is the only peer-specific input.
            if (AdmissionPolicy.ForPeerInfo(admission, modLists.Contains(rpc))
                == HandshakePeerAction.Continue) return true;
            var host = rpc.GetSocket()?.GetHostName() ?? "?";
            var code = RefusalCodes.New();
            LastRefusalCode = code;
            Log.Error("Refusing peer " + host + " before spawn: it sent no mod list or Crucible hello during the handshake " +
                "(client without Cyribex). " + admission.Summary + " Refusal code " + code + ".");
            // Refusal goes through the game's own "Error" rpc with ErrorVersion, so the client
            // shows its built-in version-mismatch dialog.
            rpc.Invoke("Error", new object[] { (int)ZNet.ConnectionStatus.ErrorVersion });
            var peer = __instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
            // The drop follows a second later, in Update, so the error can arrive first.
            if (peer != null) leaving[peer] = clock.Elapsed.TotalSeconds + Grace;
            // Returning false skips the game's RPC_PeerInfo, so the refused peer is never spawned
            // and never sent the world.
            return false;
        }
        catch (Exception err)
        {
            // If the gate itself throws, it falls open and the game's own checks decide.
            Log.Error("The peer-info gate failed; the game's own checks continue: " + err.GetType().Name);
            return true;
        }
    }

    /// <summary>
    /// Remove the handshake patches, and clear what a dead connection could no longer be
    /// asked about.
    /// </summary>
    internal static void Uninstall()
    {
        harmony?.UnpatchAll(harmony.Id);
        harmony = null;
        gateHarmony?.UnpatchAll(gateHarmony.Id);
        gateHarmony = null;
        peerInfoGate = false;
        verdicts.Clear();
        leaving.Clear();
        modLists.Clear();
        CyribexAdmission.Reset();
    }

    /// <summary>The verdict the server's greeting produced on this connection, or null.</summary>
    internal static PeerClassVerdict VerdictFor(ZRpc rpc)
    {
        return rpc != null && verdicts.TryGetValue(rpc, out var verdict) ? verdict : null;
    }

    /// <summary>
    /// Write the host's product states into the authority cache (the greeting carries every
    /// product's state, so a refused or restricted host is visible on the joining client).
    /// Returns false until the greeting has arrived.
    /// </summary>
    internal static bool ApplyServerStates(ZRpc rpc)
    {
        var verdict = VerdictFor(rpc);
        // This returns false until the greeting has produced a verdict for this rpc, or if Install
        // never ran.
        if (verdict == null || services == null) return false;
        CyribexAuthority.SetServerProducts(PeerProtocol.LocalProducts(services)
            .Select(p => new KeyValuePair<string, ServerProduct>(p.Id, verdict.ServerStateOf(p.Id))));
        return true;
    }

    /// <summary>
    /// Drop the table entries of rpcs that are gone, check silent peers once a second, and
    /// disconnect each refused peer once its wait has passed or its connection is gone.
    /// </summary>
    internal static void Update()
    {
        // Disconnected rpcs are first collected in a list and then removed. Removing keys from
        // verdicts while enumerating it would throw.
        if (verdicts.Count > 0)
        {
            foreach (var rpc in verdicts.Keys)
            {
                if (!rpc.IsConnected())
                    disconnected.Add(rpc);
            }
            if (disconnected.Count > 0)
            {
                foreach (var rpc in disconnected)
                    verdicts.Remove(rpc);
                // The buffer is cleared after each pass, so it is empty on entry every frame.
                disconnected.Clear();
            }
        }

        // Null or disconnected rpcs are pruned each frame, so a reused reference never counts as
        // already marked.
        if (modLists.Count > 0) modLists.RemoveWhere(r => r == null || !r.IsConnected());

        var now = clock.Elapsed.TotalSeconds;
        var net = ZNet.instance;
        // Silent peers are checked at most once a second on the Stopwatch clock, not every frame.
        if (now >= nextSilentCheck)
        {
            nextSilentCheck = now + 1;
            CheckSilentPeers(net, now);
        }
        if (leaving.Count == 0) return;
        // The entries are copied to an array so leaving can be modified inside the loop.
        foreach (var entry in leaving.ToArray())
        {
            // An entry ends at its deadline, or earlier if the peer's rpc is gone, since there is
            // then nothing left to wait for.
            if (now >= entry.Value || entry.Key.m_rpc == null || !entry.Key.m_rpc.IsConnected())
            {
                leaving.Remove(entry.Key);
                // Disconnect only on the server and only for a peer still in the game's list. A
                // peer already dropped is just forgotten.
                if (net != null && net.IsServer() && net.GetPeers().Contains(entry.Key))
                    net.Disconnect(entry.Key);
            }
        }
    }

    /// <summary>Register the peer-class handlers on each new connection, for the server or the client end.</summary>
    private static void AfterNewConnection(ZNet __instance, ZNetPeer peer)
    {
        try
        {
            if (peer?.m_rpc == null) return;
            // The server end only listens for the client's answer on GreetRpc. The greeting itself
            // goes out from AfterPeerInfo.
            if (__instance.IsServer())
            {
                peer.m_rpc.Register<ZPackage>(GreetRpc, OnClientAnswer);
                return;
            }
            // A client's new connection drops any verdict left from an earlier connection on this
            // rpc.
            verdicts.Remove(peer.m_rpc);
            peer.m_rpc.Register<ZPackage>(GreetRpc, OnServerGreeting);
            peer.m_rpc.Register<ZPackage>(RefuseRpc, OnRefused);
        }
        catch (Exception err) { Log.Error("Registering the peer-class handshake failed: " + err); }
    }

    /// <summary>
    /// Server side: the client has sent its peer info, so once the peer entry is ready the
    /// greeting can go.
    /// </summary>
    private static void AfterPeerInfo(ZNet __instance, ZRpc rpc)
    {
        try
        {
            if (!__instance.IsServer() || rpc == null || !rpc.IsConnected()) return;
            var peer = __instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
            // A peer entry that is not ready yet gets no greeting from this call.
            if (peer == null || !peer.IsReady()) return;
            Greet(peer);
        }
        catch (Exception err) { Log.Error("Greeting a new peer failed: " + err); }
    }

    private static void Greet(ZNetPeer peer)
    {
        if (services == null) return;
        // Greeted starts the peer's silent wait. Only MarkCrucible, on a real answer, ends it.
        peer.m_rpc.Invoke(GreetRpc, new ZPackage(PeerProtocol.CapabilitiesV2(services)));
        GreetingsSent++;
        CyribexAdmission.Peers.Greeted(peer.m_uid, clock.Elapsed.TotalSeconds);
    }

    /// <summary>Marks the peer as having answered, which ends its silent-peer wait.</summary>
    internal static void MarkCrucible(ZNetPeer peer)
    {
        // This does nothing until Install has run, so presence tracking is untouched while the
        // handshake patches are off.
        if (harmony != null && peer != null)
            CyribexAdmission.Peers.Answered(peer.m_uid);
    }

    /// <summary>
    /// A peer that never answered is refused on the game's own dialog once its wait runs out,
    /// with a notice telling it to install the mod pack. A client that is still draining a
    /// handshake payload has its wait extended (see HoldBusyQueues).
    /// </summary>
    private static void CheckSilentPeers(ZNet net, double now)
    {
        var presence = CyribexAdmission.Peers;
        // Off the server, or with no ZNet, any leftover pending or vanilla tracking is reset, so a
        // later hosted session starts empty.
        if (net == null || !net.IsServer())
        {
            if (presence.PendingCount + presence.VanillaCount > 0)
                CyribexAdmission.Reset();
            return;
        }
        var connected = net.GetPeers();
        // Uids of peers that are no longer connected are dropped before expiry is checked.
        presence.Retain(connected.Select(p => p.m_uid));
        // Busy queues are observed before Expire, so a draining peer's extended deadline counts in
        // this same round.
        HoldBusyQueues(connected, now);

        var expired = presence.Expire(now);
        if (expired.Count == 0) return;
        var admission = CyribexAdmission.Report();
        foreach (var uid in expired)
        {
            var peer = connected.FirstOrDefault(p => p.m_uid == uid);
            // A peer already scheduled to leave, or without an rpc, is not refused twice.
            if (peer?.m_rpc == null || leaving.ContainsKey(peer))
                continue;
            // The uid stands in for the host name in this log line.
            var host = uid.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var code = RefusalCodes.New();
            LastRefusalCode = code;
            Log.Error("Refusing peer " + host + ": no Cyribex answer within " +
                presence.Waited(uid, now).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s " +
                "(vanilla client, or a client with Network.PeerClassHandshake off). " +
                admission.Summary + " Refusal code " + code + ".");
            // The notice is sent before the native error, so it can reach the client before the
            // connection closes.
            CyribexServerNotices.TrySend("com.cyribex.crucible", uid,
                "This server requires the Cyribex mod pack. Install it to join. / Este servidor requiere el paquete de mods Cyribex. Instálalo para unirte. / Ce serveur nécessite le pack de mods Cyribex. Installez-le pour rejoindre la partie. / Dieser Server erfordert die Cyribex-Mods. Installiere sie, um beizutreten. / Для этого сервера нужен набор модов Cyribex. Установите его, чтобы присоединиться. / 此服务器需要 Cyribex 模组包。请安装后再加入。 / 이 서버는 Cyribex 모드 팩이 필요합니다. 참가하려면 설치하세요.",
                ServerNoticePlacement.Center);
            try { peer.m_rpc.Invoke("Error", new object[] { (int)ZNet.ConnectionStatus.ErrorVersion }); }
            catch (Exception err) { Log.Warning("Sending the native refusal failed: " + err.GetType().Name); }
            // The connection is held for one more second so the notice and the error can arrive
            // before the drop.
            leaving[peer] = now + Grace; // the connection drops once this round trip is back
        }
    }

    /// <summary>
    /// Observe the send queue of every peer still pending in the game's own handshake, and let
    /// a queue that is actually shrinking push its wait out, warning once when the join is slow.
    /// </summary>
    private static void HoldBusyQueues(System.Collections.Generic.IEnumerable<ZNetPeer> connected, double now)
    {
        var presence = CyribexAdmission.Peers;
        foreach (var peer in connected)
        {
            if (peer == null || presence.KindOf(peer.m_uid) != PeerKind.Pending)
                continue;
            int queue;
            // A peer with no socket counts as an empty queue. A read that throws skips this peer
            // for this round.
            try { queue = peer.m_socket != null ? peer.m_socket.GetSendQueueSize() : 0; }
            catch (Exception err)
            {
                Log.Warning("Reading the send queue for peer " + peer.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " failed: " + err.GetType().Name);
                continue;
            }
            // Only when the queue is seen shrinking does the peer's wait move out, and only then
            // is slowness considered.
            if (!presence.ObserveQueue(peer.m_uid, now, queue)) continue;
            // NoteSlow fires the warning at most once per peer, once it has been joining for 30
            // seconds.
            if (presence.NoteSlow(peer.m_uid, now, 30.0))
            {
                Log.Warning("Peer " + peer.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " is still joining after " + 30.0.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s " +
                    "because " + queue.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bytes remain in a draining queue. The wait continues while progress is " +
                    "observed, up to " + presence.CeilingSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s.");
            }
        }
    }

    /// <summary>Client side: the server's product list arrived before the map did.</summary>
    private static void OnServerGreeting(ZRpc rpc, ZPackage package)
    {
        try
        {
            // The counter goes up before the checks, so it also counts greetings that are then
            // ignored.
            GreetingsReceived++;
            var net = ZNet.instance;
            // Packages over 65536 bytes are ignored unread, as are greetings that arrive on a
            // host.
            if (services == null || net == null || net.IsServer() || package == null || package.Size() > 65536) return;
            var result = PeerJoin.Client(PeerProtocol.LocalProducts(services), package.GetArray(), handshakeOn: true);
            if (result.Problem != null) Log.Warning(result.Problem);
            if (result.Verdict != null)
            {
                // The verdict is stored before ApplyServerStates, which reads it back through
                // VerdictFor.
                verdicts[rpc] = result.Verdict;
                ApplyServerStates(rpc);
                foreach (var notice in result.Verdict.Notices) Log.Warning(notice);
                if (!result.Verdict.Admit)
                    foreach (var line in result.Verdict.RefusalLines) Log.Error("The server refuses this connection: " + line);
                CyribexRefusals.Record(result.Verdict);
            }
            // The answer goes back on the same GreetRpc name. The server end has OnClientAnswer
            // registered under it.
            if (result.Answer != null) rpc.Invoke(GreetRpc, new ZPackage(result.Answer));
        }
        catch (Exception err) { Log.Error("Reading the server's product list failed: " + err.GetType().Name); }
    }

    /// <summary>
    /// Server side: the client's product list arrived. Decides the verdict and, if there is a
    /// refusal, sends it with the refusal marker and arms the disconnect; otherwise the bare
    /// answer just records what the client has.
    /// </summary>
    private static void OnClientAnswer(ZRpc rpc, ZPackage package)
    {
        try
        {
            AnswersReceived++;
            var net = ZNet.instance;
            // The server applies the same 65536-byte cap to the client's answer.
            if (services == null || net == null || !net.IsServer() || package == null || package.Size() > 65536) return;
            var peer = net.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
            if (peer == null)
            {
                Log.Warning("A product list arrived from an unknown peer.");
                return;
            }
            // A peer that is already leaving is not judged again, so it gets no second refusal or
            // code.
            if (leaving.ContainsKey(peer))
                return; // A refusal is already on its way to this peer; its error packet may yet cross this greeting.
            var result = PeerJoin.Server(PeerProtocol.LocalProducts(services), package.GetArray(),
                RefusalCodes.New);
            var host = peer.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (result.Problem != null) Log.Warning("Peer " + host + ": " + result.Problem);
            if (result.Notice == null && result.ClientProducts != null && services.Sessions.Current.AuthorityReady)
                // The cache follows the join answer, but additions only: a later peer-info
                // message with a different product set must not retract states other code
                // has acted on for this peer.
                foreach (var product in result.ClientProducts)
                    services.Sessions.Peers.RecordVerified(services.Sessions.Current, host, product.Id, PeerProtocol.Version);
            // A genuine answer ends this peer's silent-peer wait.
            MarkCrucible(peer);
            if (result.Notice == null)
                return;
            Log.Error("Refusing peer " + host + ": " + result.Notice.Message.Replace("\n", " | "));
            LastRefusalCode = result.Notice.Code;
            // The refusal travels on RefuseRpc, which the client decodes into a notice. It
            // replaces the game's generic error dialog.
            rpc.Invoke(RefuseRpc, new ZPackage(result.Notice.Encode()));
            // The refusal is followed by a one-second disconnect deadline, the same as the other
            // refusal paths.
            leaving[peer] = clock.Elapsed.TotalSeconds + Grace; // Give the message time to arrive first.
        }
        catch (Exception err) { Log.Error("Checking a peer's product list failed: " + err.GetType().Name); }
    }

    /// <summary>Client side: the server refused this connection; show it where the player will read it.</summary>
    private static void OnRefused(ZRpc rpc, ZPackage package)
    {
        try
        {
            var net = ZNet.instance;
            // Only a client acts on a refusal. A host receiving one ignores it.
            if (net == null || net.IsServer() || package == null) return;
            var notice = RefusalNotice.Decode(package.GetArray());
            Log.Error("The server refused this connection: " + notice.Message.Replace("\n", " | "));
            CyribexRefusals.RecordNotice(notice);
        }
        catch (Exception err) { Log.Error("The server's refusal notice could not be read: " + err.GetType().Name); }
    }

    /// <summary>The refusal code attached to the most recent refusal.</summary>
    internal static string LastRefusalCode { get; private set; }
    /// <summary>Greetings sent to clients since start, for the log.</summary>
    internal static int GreetingsSent { get; private set; }
    /// <summary>Product lists received back from clients since start, for the log.</summary>
    internal static int AnswersReceived { get; private set; }
    /// <summary>Product lists received from the server since start, for the log.</summary>
    internal static int GreetingsReceived { get; private set; }

    /// <summary>
    /// All of these tables are keyed by object reference, so each entry belongs to exactly one
    /// connection.
    /// </summary>
    private static readonly Dictionary<ZRpc, PeerClassVerdict> verdicts = new Dictionary<ZRpc, PeerClassVerdict>();
    private static readonly List<ZRpc> disconnected = new List<ZRpc>();
    private static readonly Dictionary<ZNetPeer, double> leaving = new Dictionary<ZNetPeer, double>();
    /// <summary>Rpcs that sent Jotunn's mod list or Crucible's hello to this server; a vanilla client sends neither.</summary>
    private static readonly HashSet<ZRpc> modLists = new HashSet<ZRpc>();
    private static HarmonyLib.Harmony gateHarmony;
    /// <summary>
    /// A monotonic Stopwatch clock drives every deadline here, so each "+ Grace" means one real
    /// second.
    /// </summary>
    private static readonly Stopwatch clock = Stopwatch.StartNew();
}
