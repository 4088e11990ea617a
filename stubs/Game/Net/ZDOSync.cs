// Stand-in for the game's ZDO replication (assembly_valheim): a peer added to ZDOMan is joined to its "ZDOData" call at once; each frame ZDOMan sends every peer the objects that changed since it last sent them (RPC "ZDOData"), the receiver keeps a copy (owner, prefab, position, values); a server passes copies on to its other peers, an object's owner never takes a copy over its own.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    /// <summary>Writes the object: id, owner, prefab, position, revision, then every value.</summary>
    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_owner);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(DataRevision);
        pkg.Write(m_floats.Count);
        foreach (KeyValuePair<int, float> pair in m_floats) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_ints.Count);
        foreach (KeyValuePair<int, int> pair in m_ints) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_longs.Count);
        foreach (KeyValuePair<int, long> pair in m_longs) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_strings.Count);
        foreach (KeyValuePair<int, string> pair in m_strings) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_vectors.Count);
        foreach (KeyValuePair<int, Vector3> pair in m_vectors) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (KeyValuePair<int, byte[]> pair in m_byteArrays) { pkg.Write(pair.Key); pkg.Write(pair.Value ?? new byte[0]); }
    }

    /// <summary>Replaces owner, prefab, position, revision and values with those read (the id was read by the caller).</summary>
    internal void Deserialize(ZPackage pkg)
    {
        m_owner = pkg.ReadLong();
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        DataRevision = pkg.ReadUInt();
        m_floats.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) { int key = pkg.ReadInt(); m_floats[key] = pkg.ReadSingle(); }
        m_ints.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) { int key = pkg.ReadInt(); m_ints[key] = pkg.ReadInt(); }
        m_longs.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) { int key = pkg.ReadInt(); m_longs[key] = pkg.ReadLong(); }
        m_strings.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) { int key = pkg.ReadInt(); m_strings[key] = pkg.ReadString(); }
        m_vectors.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) { int key = pkg.ReadInt(); m_vectors[key] = pkg.ReadVector3(); }
        m_byteArrays.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) { int key = pkg.ReadInt(); m_byteArrays[key] = pkg.ReadByteArray(); }
    }
}

public partial class ZDOMan
{
    /// <summary>What each peer was last sent (or sent us) of each object: revision and owner.</summary>
    readonly Dictionary<ZNetPeer, Dictionary<ZDOID, (uint revision, long owner)>> m_sent =
        new Dictionary<ZNetPeer, Dictionary<ZDOID, (uint, long)>>();

    /// <summary>
    /// Joins a peer to the session's objects: its "ZDOData" call is registered at once, so objects it sends in the same
    /// batch of packages as its peer info are kept.
    /// </summary>
    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(netPeer);
        m_sent[netPeer] = new Dictionary<ZDOID, (uint, long)>();
        netPeer.m_rpc?.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    /// <summary>
    /// Per frame (ZNet's update): sends each ready peer the objects that changed since it last had them, except those it
    /// owns.
    /// </summary>
    public void Update(float dt)
    {
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_sent.Keys))
            if (!m_peers.Contains(peer))
                m_sent.Remove(peer);
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer?.m_rpc == null || !peer.m_rpc.IsConnected() || !peer.IsReady())
                continue;
            Dictionary<ZDOID, (uint revision, long owner)> sent = m_sent[peer];
            var changed = new List<ZDO>();
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                if (zdo.GetOwner() == peer.m_uid)
                    continue;
                if (sent.TryGetValue(zdo.m_uid, out (uint revision, long owner) last) &&
                    last.revision == zdo.DataRevision && last.owner == zdo.GetOwner())
                    continue;
                changed.Add(zdo);
            }
            if (changed.Count == 0)
                continue;
            var pkg = new ZPackage();
            pkg.Write(changed.Count);
            foreach (ZDO zdo in changed)
            {
                zdo.Serialize(pkg);
                sent[zdo.m_uid] = (zdo.DataRevision, zdo.GetOwner());
            }
            peer.m_rpc.Invoke("ZDOData", pkg);
        }
    }

    /// <summary>Objects from a peer: a copy is kept (or updated) unless this process owns the object.</summary>
    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        Dictionary<ZDOID, (uint revision, long owner)> sent = null;
        if (peer != null)
            m_sent.TryGetValue(peer, out sent);
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            m_objectsByID.TryGetValue(id, out ZDO zdo);
            bool mine = zdo != null && zdo.IsOwner();
            ZDO target = mine ? new ZDO(id, Vector3.zero) : zdo ?? new ZDO(id, Vector3.zero);
            target.Deserialize(pkg);
            if (mine)
                continue;
            m_objectsByID[id] = target;
            if (sent != null)
                sent[id] = (target.DataRevision, target.GetOwner());
        }
    }
}
