// Stand-in for the game's networked objects (assembly_valheim): ZDOID, ZDO (typed key/value store with an owner and a prefab), ZDOMan, ZDOVars, ZNetView and ZNetScene (prefabs by name hash, instances by ZDO).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public override string ToString() => UserID + ":" + ID;
}

public static partial class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
}

/// <summary>A networked object's data: values by name hash, its owner (a peer uid) and its prefab hash.</summary>
public partial class ZDO
{
    public ZDOID m_uid;
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, Vector3> m_vectors = new Dictionary<int, Vector3>();
    readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    internal bool m_valid = true;

    public uint DataRevision { get; private set; }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => m_valid;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab) => m_prefab = prefab;

    void Changed() => DataRevision++;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) { m_strings[hash] = value ?? ""; Changed(); }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;

    public override string ToString() => "ZDO " + m_uid;
}

/// <summary>The objects of the session, by id. Objects created here are owned by this session.</summary>
public partial class ZDOMan : IDisposable
{
    static long m_sessionID;
    static ZDOMan s_instance;

    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    uint m_nextUid = 1u;

    public static ZDOMan instance => s_instance;

    /// <summary>Uid for the next ZDOMan (0: a fresh random one). Set by the host before the session starts.</summary>
    public static long s_nextSessionID;

    public ZDOMan()
    {
        s_instance = this;
        m_sessionID = s_nextSessionID != 0L ? s_nextSessionID : System.Random.Shared.NextInt64(1L, long.MaxValue);
        s_nextSessionID = 0L;
    }

    /// <summary>This process's uid in the session.</summary>
    public static long GetSessionID() => m_sessionID;

    public void Dispose()
    {
        foreach (ZDO zdo in m_objectsByID.Values)
            zdo.m_valid = false;
        m_objectsByID.Clear();
        if (s_instance == this)
            s_instance = null;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(m_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None)
            return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void RemovePeer(ZNetPeer netPeer) => m_peers.Remove(netPeer);
}

/// <summary>Joins a GameObject to its ZDO; per-object routed calls are registered here.</summary>
public partial class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    void Awake()
    {
        if (m_zdo == null && ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            if (ZNetScene.instance)
                ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance)
            ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_functions.TryGetValue(rpcData.m_methodHash, out Action<long, ZPackage> f))
            f(rpcData.m_senderPeerID, rpcData.m_parameters);
    }
}

/// <summary>The prefabs of the game (by name hash) and the live instance of each ZDO.</summary>
public partial class ZNetScene : MonoBehaviour
{
    static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance => s_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab)
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab)
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    internal void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
}

public static partial class Utils
{
    /// <summary>The object's name without the "(Clone)" suffix an instantiated copy gets.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    /// <summary>
    /// This stub cuts the name only at "(Clone)", unlike the game, which cuts at the first '(' or
    /// space, so "Foo (1)" stays "Foo (1)" here where the game gives "Foo".
    /// </summary>
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static long GenerateUID() => System.Random.Shared.NextInt64(1L, long.MaxValue);
}

public static partial class StringExtensionMethods
{
    /// <summary>The game's stable 32-bit string hash (the same in every process).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                    break;
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}
