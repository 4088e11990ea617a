// Stand-in for the game's ZRoutedRpc (assembly_valheim): calls addressed to a peer id (or Everybody) are handled locally when they target this process and routed through the server to the other peers over their ZRpc "RoutedRPC" call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public partial class ZRoutedRpc : IDisposable
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    interface RoutedMethodBase
    {
        void Invoke(long sender, ZPackage pkg);
    }

    sealed class RoutedMethod : RoutedMethodBase
    {
        readonly Action<long> m_action;
        public RoutedMethod(Action<long> action) { m_action = action; }
        public void Invoke(long sender, ZPackage pkg) => m_action(sender);
    }

    sealed class RoutedMethod<T> : RoutedMethodBase
    {
        readonly Action<long, T> m_action;
        public RoutedMethod(Action<long, T> action) { m_action = action; }
        public void Invoke(long sender, ZPackage pkg) => m_action(sender, (T)ZRpc.ReadParameter(typeof(T), pkg));
    }

    sealed class RoutedMethod<T, U> : RoutedMethodBase
    {
        readonly Action<long, T, U> m_action;
        public RoutedMethod(Action<long, T, U> action) { m_action = action; }
        public void Invoke(long sender, ZPackage pkg)
        {
            var t = (T)ZRpc.ReadParameter(typeof(T), pkg);
            var u = (U)ZRpc.ReadParameter(typeof(U), pkg);
            m_action(sender, t, u);
        }
    }

    sealed class RoutedMethod<T, U, V> : RoutedMethodBase
    {
        readonly Action<long, T, U, V> m_action;
        public RoutedMethod(Action<long, T, U, V> action) { m_action = action; }
        public void Invoke(long sender, ZPackage pkg)
        {
            var t = (T)ZRpc.ReadParameter(typeof(T), pkg);
            var u = (U)ZRpc.ReadParameter(typeof(U), pkg);
            var v = (V)ZRpc.ReadParameter(typeof(V), pkg);
            m_action(sender, t, u, v);
        }
    }

    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    readonly bool m_server;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    long m_id;
    int m_rpcMsgID = 1;

    public Action<long> m_onNewPeer;

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    public void Dispose()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// While its own id is still zero this stub falls back to ZNet.GetUID(), so message ids, the
    /// sender id and the "is this call for me" checks use that uid; the game's ZRoutedRpc uses only
    /// the id it was given.
    /// </summary>
    long LocalId => m_id != 0L ? m_id : ZNet.GetUID();

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    // ---- registration --------------------------------------------------------------------

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);

    // ---- sending ------------------------------------------------------------------------

    /// <summary>Calls the method on the server (handled here when this process is the server).</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>
    /// Calls the method on the target peer (or Everybody, this process included). A call for this process is handled
    /// at once; others go to the server, which passes them on.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = LocalId + m_rpcMsgID++,
            m_senderPeerID = LocalId,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == LocalId || targetPeerID == Everybody)
        {
            HandleRoutedRPC(data);
            data.m_parameters.SetPos(0);
        }
        if (targetPeerID != LocalId)
        {
            if (m_server)
            {
                RouteRPC(data);
            }
            else
            {
                var pkg = new ZPackage();
                data.Serialize(pkg);
                ZNetPeer server = m_peers.Find(p => p.m_server);
                server?.m_rpc.Invoke("RoutedRPC", pkg);
            }
        }
    }

    long GetServerPeerID()
    {
        if (m_server)
            return LocalId;
        ZNetPeer server = m_peers.Find(p => p.m_server);
        return server != null ? server.m_uid : 0L;
    }

    /// <summary>The server passes a call on: to its target peer, or to every ready peer but the sender.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RouteRPC(RoutedRPCData rpcData)
    {
        var pkg = new ZPackage();
        rpcData.Serialize(pkg);
        if (m_server)
        {
            if (rpcData.m_targetPeerID != Everybody)
            {
                ZNetPeer peer = GetPeer(rpcData.m_targetPeerID);
                if (peer != null && peer.IsReady())
                    peer.m_rpc.Invoke("RoutedRPC", pkg);
                return;
            }
            foreach (ZNetPeer peer in m_peers.ToArray())
                if (rpcData.m_senderPeerID != peer.m_uid && peer.IsReady())
                    peer.m_rpc.Invoke("RoutedRPC", pkg);
            return;
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (peer.IsReady())
                peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    /// <summary>A routed call arriving over a connection: handled here when it targets this process, and passed on by a server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == LocalId || data.m_targetPeerID == Everybody)
        {
            HandleRoutedRPC(data);
            data.m_parameters.SetPos(0);
        }
        if (m_server && data.m_targetPeerID != LocalId)
            RouteRPC(data);
    }

    void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method))
                method.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        if (zdo == null)
            return;
        ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        view?.HandleRoutedRPC(data);
    }
}
