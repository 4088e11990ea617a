// Stand-in for the game's ZNet and ZNetPeer (assembly_valheim): the session (host or client), its world, its peers and the join handshake (ServerHandshake, ClientHandshake, PeerInfo, Error) carried over ISocket.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion = 2;

    public World() { }

    public World(string name, string seed, long uid)
    {
        m_name = name ?? "";
        m_seedName = seed ?? "";
        m_seed = (seed ?? "").GetStableHashCode();
        m_uid = uid;
    }
}

public partial class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public ZDOID m_characterID = ZDOID.None;
    public long m_playerID;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(m_socket);
        m_server = server;
    }

    /// <summary>True once the peer's info has arrived (its uid is known).</summary>
    public bool IsReady() => m_uid != 0L;

    public void Dispose()
    {
        m_socket?.Dispose();
        m_rpc?.Dispose();
    }
}

/// <summary>
/// The network session. Before it is created, <see cref="SetServer"/> says whether this process hosts (and its world).
/// A host accepts connections from its host socket (an in-process <see cref="ZLoopbackHost"/> unless another is set);
/// a client joins with <see cref="Connect"/>. Each frame (Update) every peer's ZRpc receives its packages.
/// </summary>
public partial class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorPassword,
        ErrorAlreadyConnected,
        ErrorBanned,
        ErrorFull,
        ErrorPlatformExcluded,
        ErrorCrossplayPrivilege,
        ErrorKicked
    }

    public const string GameVersion = "0.220.5";
    public const uint NetworkVersion = 35u;

    static ZNet m_instance;
    static bool m_isServer = true;
    static bool m_openServer = true;
    static bool m_publicServer;
    static string m_serverPassword = "";
    static string m_serverName = "";
    static World m_world;
    static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    ZRoutedRpc m_routedRpc;
    ZDOMan m_zdoMan;
    ISocket m_hostSocket;
    string m_passwordSalt = "";
    bool m_isDedicated;
    bool m_shutdown;
    double m_netTime;

    /// <summary>Platform ids of the admins (the host's adminlist; on a client, the list the server sent).</summary>
    public readonly SyncedList m_adminList = new SyncedList();

    /// <summary>Platform ids refused at join.</summary>
    public readonly SyncedList m_bannedList = new SyncedList();

    /// <summary>The password a client sends when the host asks for one.</summary>
    public static string m_joinPassword = "";

    public static ZNet instance => m_instance;

    /// <summary>Says how the next ZNet starts: as host (with its world) or as client.</summary>
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        m_isServer = server;
        m_openServer = openServer;
        m_publicServer = publicServer;
        m_serverName = serverName ?? "";
        m_serverPassword = password ?? "";
        m_world = world;
    }

    public static bool IsOpenServer() => m_openServer;

    public static long GetUID() => ZDOMan.GetSessionID();

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    void Awake()
    {
        m_instance = this;
        m_isDedicated = m_isServer && SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        if (m_isServer)
        {
            m_hostSocket = new ZLoopbackHost(m_serverName.Length > 0 ? m_serverName : "server");
            m_passwordSalt = Guid.NewGuid().ToString("N").Substring(0, 16);
            m_connectionStatus = ConnectionStatus.Connected;
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connecting;
        }
    }

    void Update()
    {
        m_netTime += Time.deltaTime;
        if (m_shutdown)
            return;
        if (m_isServer && m_hostSocket != null)
        {
            for (ISocket socket = m_hostSocket.Accept(); socket != null; socket = m_hostSocket.Accept())
                OnNewConnection(new ZNetPeer(socket, false));
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_rpc.Update(Time.deltaTime) == ZRpc.ErrorCode.Disconnected || !peer.m_rpc.IsConnected())
            {
                if (m_peers.Contains(peer))
                {
                    if (!m_isServer && peer.m_server && m_connectionStatus == ConnectionStatus.Connected)
                        m_connectionStatus = ConnectionStatus.ErrorDisconnected;
                    Disconnect(peer);
                }
            }
        }
        m_zdoMan?.Update(Time.deltaTime);
    }

    /// <summary>Replaces the listening socket (a network transport in place of the in-process one).</summary>
    public void SetHostSocket(ISocket socket)
    {
        m_hostSocket?.Close();
        m_hostSocket = socket;
    }

    /// <summary>Client: starts the join over a connected socket to the host.</summary>
    public void Connect(ISocket socket)
    {
        m_connectionStatus = ConnectionStatus.Connecting;
        OnNewConnection(new ZNetPeer(socket, true));
    }

    // ---- the join handshake -------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        if (m_isServer)
        {
            peer.m_rpc.Register("ServerHandshake", RPC_ServerHandshake);
            peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
            return;
        }
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<bool, string>("ClientHandshake", RPC_ClientHandshake);
        peer.m_rpc.Register<List<string>>("AdminList", RPC_AdminList);
        peer.m_rpc.Invoke("ServerHandshake");
    }

    private void RPC_ServerHandshake(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
            return;
        bool needPassword = !string.IsNullOrEmpty(m_serverPassword);
        peer.m_rpc.Invoke("ClientHandshake", needPassword, m_passwordSalt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ClientHandshake(ZRpc rpc, bool needPassword, string serverPasswordSalt)
    {
        m_passwordSalt = serverPasswordSalt ?? "";
        SendPeerInfo(rpc, needPassword ? m_joinPassword : "");
    }

    void SendPeerInfo(ZRpc rpc, string password = "")
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(GameVersion);
        pkg.Write(NetworkVersion);
        pkg.Write(Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero);
        pkg.Write(Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : "");
        if (IsServer())
        {
            pkg.Write(m_world.m_name);
            pkg.Write(m_world.m_seed);
            pkg.Write(m_world.m_seedName);
            pkg.Write(m_world.m_uid);
            pkg.Write(m_world.m_worldGenVersion);
            pkg.Write(m_netTime);
        }
        else
        {
            pkg.Write(HashPassword(password, m_passwordSalt));
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    static string HashPassword(string password, string salt)
        => string.IsNullOrEmpty(password) ? "" : Convert.ToBase64String(new ZPackage(System.Text.Encoding.UTF8.GetBytes(password + salt)).GenerateHash());

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
            return;
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        uint networkVersion = pkg.ReadUInt();
        if (version != GameVersion || networkVersion != NetworkVersion)
        {
            if (m_isServer)
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion);
            else
                m_connectionStatus = ConnectionStatus.ErrorVersion;
            Disconnect(peer);
            return;
        }
        Vector3 refPos = pkg.ReadVector3();
        string playerName = pkg.ReadString();
        if (m_isServer)
        {
            string host = rpc.GetSocket()?.GetHostName() ?? "";
            if (m_bannedList.Contains(host) || m_bannedList.Contains(playerName))
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorBanned);
                Disconnect(peer);
                return;
            }
            string passwordHash = pkg.ReadString();
            if (!string.IsNullOrEmpty(m_serverPassword) && passwordHash != HashPassword(m_serverPassword, m_passwordSalt))
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorPassword);
                Disconnect(peer);
                return;
            }
            if (m_peers.Any(p => p != peer && p.IsReady() && p.m_uid == uid))
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorAlreadyConnected);
                Disconnect(peer);
                return;
            }
        }
        else
        {
            string worldName = pkg.ReadString();
            int seed = pkg.ReadInt();
            string seedName = pkg.ReadString();
            long worldUid = pkg.ReadLong();
            int worldGen = pkg.ReadInt();
            m_netTime = pkg.ReadDouble();
            m_world = new World(worldName, seedName, worldUid) { m_seed = seed, m_worldGenVersion = worldGen };
        }
        peer.m_refPos = refPos;
        peer.m_uid = uid;
        peer.m_playerName = playerName;
        if (m_isServer)
        {
            SendPeerInfo(rpc);
            rpc.Invoke("AdminList", m_adminList.GetList());
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connected;
        }
        m_zdoMan.AddPeer(peer);
        m_routedRpc.AddPeer(peer);
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
            Disconnect(peer);
    }

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
            return;
        if (peer.m_server)
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        Disconnect(peer);
    }

    private void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
            return;
        peer.m_characterID = characterID;
        ZDO zdo = m_zdoMan.GetZDO(characterID);
        if (zdo != null)
            peer.m_playerID = zdo.GetLong(ZDOVars.s_playerID, 0L);
    }

    private void RPC_AdminList(ZRpc rpc, List<string> admins)
    {
        m_adminList.Set(admins);
    }

    /// <summary>Tells the server which object is this client's character.</summary>
    public void SetCharacterID(ZDOID id)
    {
        // Unlike the game, this stub keeps no copy of the id on ZNet itself. On a host
        // GetServerRPC gives null, so nothing is sent.
        GetServerRPC()?.Invoke("CharacterID", id);
    }

    // ---- queries --------------------------------------------------------------------------

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public World GetWorld() => m_world;

    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;

    public string GetWorldName() => m_world != null ? m_world.m_name : "";

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer)
            return null;
        return m_peers.Count > 0 && m_peers[0].m_server ? m_peers[0] : null;
    }

    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;

    public bool IsAdmin(string hostName) => !string.IsNullOrEmpty(hostName) && m_adminList.Contains(hostName);

    /// <summary>The host always; a client when the admin list the server sent names this user.</summary>
    public bool LocalPlayerIsAdminOrHost()
    {
        if (m_isServer)
            return true;
        UserInfo user = UserInfo.GetLocalUser();
        if (user == null)
            return false;
        string id = user.PlatformId;
        int underscore = id.IndexOf('_');
        return m_adminList.Contains(id) || (underscore >= 0 && m_adminList.Contains(id.Substring(underscore + 1)));
    }

    public void Disconnect(ZNetPeer peer)
    {
        RemovePeer(peer);
        peer.Dispose();
    }

    void RemovePeer(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
            return;
        m_zdoMan?.RemovePeer(peer);
        m_routedRpc?.RemovePeer(peer);
    }

    /// <summary>Leaves the session: every connection is closed and the host stops accepting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        // The save argument is ignored in this stub, unlike the game, which saves the world first
        // when it is true.
        if (m_shutdown)
            return;
        m_shutdown = true;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_rpc.IsConnected())
                peer.m_rpc.Invoke("Disconnect");
            Disconnect(peer);
        }
        m_hostSocket?.Close();
        m_hostSocket = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (!m_shutdown)
            Shutdown(false);
        m_routedRpc?.Dispose();
        m_zdoMan?.Dispose();
        if (m_instance == this)
            m_instance = null;
    }
}

/// <summary>A list of names (admins, banned) that a host keeps and a client receives.</summary>
public partial class SyncedList
{
    readonly List<string> m_list = new List<string>();

    public bool Contains(string s) => m_list.Contains(s);

    public void Add(string s)
    {
        if (!string.IsNullOrEmpty(s) && !m_list.Contains(s))
            m_list.Add(s);
    }

    public void Remove(string s) => m_list.Remove(s);

    public List<string> GetList() => new List<string>(m_list);

    public int Count() => m_list.Count;

    internal void Set(IEnumerable<string> values)
    {
        m_list.Clear();
        foreach (string v in values)
            Add(v);
    }
}
