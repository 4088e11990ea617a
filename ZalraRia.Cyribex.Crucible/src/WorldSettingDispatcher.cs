/*
 * Harmony patches that control how global keys move through routed RPCs. WorldSettingRoutedContext
 * records which ZRpc delivered the routed call being handled, and WorldSettingNativeDispatch
 * counts nested InvokeRoutedRPC calls. Together they let the relay guard stop a server from
 * relaying a peer's GlobalKeys call while the server's own invocations still pass. Setting and
 * removing keys go through CyribexWorldSettings.AllowMutation. A client applies GlobalKeys only
 * when the call came over the server RPC from the server peer's uid.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible;

[HarmonyPatch(typeof(ZRoutedRpc),"RPC_RoutedRPC")]internal static class WorldSettingRoutedContext
{
    internal static ZRpc? Current;
    /// <summary>
    /// The previous value is restored in Finalizer even when an exception is thrown, so nested
    /// routed handling cannot leave a stale Current behind.
    /// </summary>
    private static void Prefix(ZRpc __0,out ZRpc? __state){__state=Current;Current=__0;}
    private static Exception? Finalizer(Exception? __exception,ZRpc? __state){Current=__state;return __exception;}
    internal static void Reset()=>Current=null;
}
[HarmonyPatch(typeof(ZRoutedRpc),nameof(ZRoutedRpc.InvokeRoutedRPC),
    [typeof(long),typeof(ZDOID),typeof(string),typeof(object[])])]internal static class WorldSettingNativeDispatch
{
    internal static int Depth;
    private static void Prefix(out int __state){__state=Depth;Depth++;}
    private static Exception? Finalizer(Exception? __exception,int __state){Depth=__state;return __exception;}
}
[HarmonyPatch(typeof(ZRoutedRpc),"RouteRPC")]internal static class WorldSettingRelayGuard
{
    private static readonly int GlobalKeys=StringExtensionMethods.GetStableHashCode("GlobalKeys");
    private static bool Prefix(ZRoutedRpc.RoutedRPCData __0)=>WorldSettingNativeDispatch.Depth>0||
        WorldSettingRoutedContext.Current is null||ZNet.instance==null||!ZNet.instance.IsServer()||
        __0.m_methodHash!=GlobalKeys;
}
[HarmonyPatch(typeof(ZoneSystem),"RPC_SetGlobalKey")]internal static class WorldSettingSetGuard
{
    private static bool Prefix(long __0,string __1)=>CyribexWorldSettings.AllowMutation(__1,false,__0);
}
[HarmonyPatch(typeof(ZoneSystem),"RPC_RemoveGlobalKey")]internal static class WorldSettingRemoveGuard
{
    private static bool Prefix(long __0,string __1)=>CyribexWorldSettings.AllowMutation(__1,true,__0);
}
// Global keys are applied only from the current server.
[HarmonyPatch(typeof(ZoneSystem),"RPC_GlobalKeys")]internal static class WorldSettingReceiveGuard
{
    private static bool Prefix(long __0){var znet=ZNet.instance;var peer=znet?.GetServerPeer();
        return znet!=null&&!znet.IsServer()&&ReferenceEquals(WorldSettingRoutedContext.Current,znet.GetServerRPC())
            &&peer is not null&&peer.m_uid==__0;}
}
