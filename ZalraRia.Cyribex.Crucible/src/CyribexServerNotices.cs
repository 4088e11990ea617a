/*
 * Sends a server-side text notice to one peer or to everyone through the game's "ShowMessage"
 * routed RPC. Before sending, it checks that the plugin's session holds ready authority and that
 * the source product is registered. It also checks that the text is not blank, is at most 2048
 * characters and contains no NUL character. TrySend and TryBroadcast both run CanSend first, then
 * confirm that this process is the server. Both then end in Route, which maps the placement to a
 * MessageHud type and turns any RPC exception into a logged warning and a false result.
 */
using System;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Sends one retained native notice through ZRoutedRPC so every CyriBex modpack
    /// shows the same vanilla MessageHud treatment. The server validates the source
    /// product and target peer at the transport boundary, then re-evaluates MessageHud's
    /// native suppression gates on each receiving client.
    /// </summary>
    public static class CyribexServerNotices
    {
        public const int MaximumTextLength = 2048;

        public static bool TrySend(string sourceProductId, long targetPeerId, string text,
            ServerNoticePlacement placement = ServerNoticePlacement.Center)
        {
            if (!CanSend(sourceProductId, text, placement))
            {
                return false;
            }
            var net = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            // Rejecting ZRoutedRpc.Everybody keeps TrySend to a single peer, so a broadcast has to
            // go through TryBroadcast.
            if (net == null || rpc == null || !net.IsServer() || targetPeerId == ZRoutedRpc.Everybody)
            {
                return false;
            }
            // A target equal to this process's own UID is the server's local player, which has no
            // peer entry, so it needs UI allowed and a live MessageHud instead.
            if (targetPeerId == ZNet.GetUID())
            {
                if (!CyribexHeadless.AllowsUi || MessageHud.instance == null)
                {
                    return false;
                }
            }
            else if (!net.GetPeers().Any(peer =>
                peer.m_uid == targetPeerId && peer.IsReady() &&
                peer.m_rpc != null && peer.m_rpc.IsConnected()))
            {
                // Any other target must be a ready peer with a connected RPC, so an unknown or
                // half-joined UID returns false without sending.
                return false;
            }
            return Route(rpc, targetPeerId, text, placement);
        }

        public static bool TryBroadcast(string sourceProductId, string text,
            ServerNoticePlacement placement = ServerNoticePlacement.Center)
        {
            if (!CanSend(sourceProductId, text, placement))
            {
                return false;
            }
            var net = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            return net != null && rpc != null &&
                net.IsServer() && Route(rpc, ZRoutedRpc.Everybody, text, placement);
        }

        private static bool CanSend(string sourceProductId, string text, ServerNoticePlacement placement)
        {
            if (!Plugin.IsReady || !Plugin.Session.IsAuthority || !Plugin.Session.AuthorityReady ||
                string.IsNullOrWhiteSpace(sourceProductId) || string.IsNullOrWhiteSpace(text) ||
                text.Length > MaximumTextLength || text.IndexOf('\0') >= 0 ||
                placement is not (ServerNoticePlacement.TopLeft or ServerNoticePlacement.Center))
            {
                return false;
            }
            // The comparison is ordinal, so the ID must match a registered product's Id exactly,
            // including case.
            return Plugin.Services.Snapshot().Any(product =>
                string.Equals(product.Id, sourceProductId, StringComparison.Ordinal));
        }

        private static bool Route(ZRoutedRpc rpc, long target, string text, ServerNoticePlacement placement)
        {
            try
            {
                var kind = placement == ServerNoticePlacement.Center
                    ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft;
                // The message type goes over the wire as its int value, followed by the text.
                rpc.InvokeRoutedRPC(target, "ShowMessage", (int)kind, text);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Native server notice routing failed: " + ex.GetType().Name);
                return false;
            }
        }
    }
}
