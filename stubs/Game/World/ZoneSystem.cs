// Stand-in for the game's ZoneSystem global keys (assembly_valheim): "key value" strings set and removed through the server's routed RPCs and sent to every peer; terrain is not modelled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    static ZoneSystem m_instance;

    /// <summary>
    /// The keys live only in memory in this stub; the game also stores them with the world's save.
    /// </summary>
    readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.Ordinal);
    readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>(StringComparer.Ordinal);

    public static ZoneSystem instance => m_instance;

    void Awake()
    {
        m_instance = this;
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc != null)
        {
            rpc.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
            rpc.Register<string>("RemoveGlobalKey", RPC_RemoveGlobalKey);
            rpc.Register<List<string>>("GlobalKeys", RPC_GlobalKeys);
            if (ZNet.instance != null && ZNet.instance.IsServer())
                rpc.m_onNewPeer = (Action<long>)Delegate.Combine(rpc.m_onNewPeer, (Action<long>)OnNewPeer);
        }
    }

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    void OnNewPeer(long peerID)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer())
            SendGlobalKeys(peerID);
    }

    /// <summary>Splits "key value" into its lower-case key and its value (the rest, case kept).</summary>
    public static string GetKeyValue(string key, out string value)
    {
        key = (key ?? "").Trim();
        int space = key.IndexOf(' ');
        if (space > 0)
        {
            value = key.Substring(space + 1);
            return key.Substring(0, space).ToLowerInvariant();
        }
        value = "";
        return key.ToLowerInvariant();
    }

    // ---- queries ------------------------------------------------------------------------

    public bool GetGlobalKey(string name)
    {
        string key = GetKeyValue(name, out _);
        return m_globalKeysValues.ContainsKey(key);
    }

    public bool GetGlobalKey(string name, out string value)
    {
        string key = GetKeyValue(name, out _);
        return m_globalKeysValues.TryGetValue(key, out value);
    }

    /// <summary>Every key as "key value" (or "key" when it has no value).</summary>
    public List<string> GetGlobalKeys()
        => m_globalKeys.Select(k => m_globalKeysValues.TryGetValue(k, out string v) && v.Length > 0 ? k + " " + v : k).ToList();

    // ---- changes (through the server) -------------------------------------------------------

    public void SetGlobalKey(string name) => ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);

    public void RemoveGlobalKey(string name) => ZRoutedRpc.instance.InvokeRoutedRPC("RemoveGlobalKey", name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetGlobalKey(long sender, string name)
    {
        GlobalKeyAdd(name);
        SendGlobalKeys(ZRoutedRpc.Everybody);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RemoveGlobalKey(long sender, string name)
    {
        GlobalKeyRemove(name);
        SendGlobalKeys(ZRoutedRpc.Everybody);
    }

    void SendGlobalKeys(long peer) => ZRoutedRpc.instance.InvokeRoutedRPC(peer, "GlobalKeys", GetGlobalKeys());

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_GlobalKeys(long sender, List<string> keys)
    {
        m_globalKeys.Clear();
        m_globalKeysValues.Clear();
        foreach (string key in keys)
            GlobalKeyAdd(key);
    }

    void GlobalKeyAdd(string keyStr)
    {
        string key = GetKeyValue(keyStr, out string value);
        if (key.Length == 0)
            return;
        m_globalKeys.Add(key);
        m_globalKeysValues[key] = value;
    }

    void GlobalKeyRemove(string keyStr)
    {
        string key = GetKeyValue(keyStr, out _);
        m_globalKeys.Remove(key);
        m_globalKeysValues.Remove(key);
    }
}
