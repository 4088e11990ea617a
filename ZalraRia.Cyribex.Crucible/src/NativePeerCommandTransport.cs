/*
 * Runs the owner protocol over one named ZRpc channel on both server and clients and tracks one
 * binding per connection. Update matches the binding table to the peers' live RPCs, registers or
 * unregisters the handler, and on a client repeats a Bind handshake to the server until a Bound
 * frame arrives. Receive limits packet size and rate, decodes frames and hands them to the
 * dispatcher. Process then checks them again against the current session: the server accepts Bind
 * and passes Reply frames to OnReply, while a client answers Request, Status and Cancel frames
 * through PeerCommandRequests. Bind, Current, Context and Validate serve the command client and
 * the request queue, and a change of session generation discards every binding.
 */
namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>Per-ZRpc native protocol binding state.</summary>
internal sealed class NativePeerCommandBinding
{
    /// <summary>
    /// PeerId, ConnectionId and Epoch (the session id) stay empty until the handshake fills them;
    /// Rpc is null only for the host's local binding.
    /// </summary>
    internal string PeerId = string.Empty, ConnectionId = string.Empty, Epoch = string.Empty; internal ZRpc? Rpc;
    /// <summary>
    /// Window and Received hold the per-connection receive rate limit, and NextBind holds the time
    /// of the next Bind retry.
    /// </summary>
    internal long Generation, WorldId; internal bool Bound; internal double NextBind, Window; internal int Received;
}

internal sealed class NativePeerCommandTransport : IDisposable
{
    /// <summary>
    /// Both sides must register this same RPC name for frames to arrive.
    /// </summary>
    internal const string RpcName = "ZalraRia.Crucible.OwnerProtocol1";
    /// <summary>
    /// WireVersion travels in the protocol field of Bind and Bound frames, and each side checks it
    /// there.
    /// </summary>
    private static readonly Version WireVersion = new(1, 0);
    private ProductRegistry services; private RequestDispatcher dispatcher;
    private Dictionary<ZRpc, NativePeerCommandBinding> connections = new();
    /// <summary>
    /// Generation starts at -1, so the first Update clears state and adopts the session's
    /// generation.
    /// </summary>
    private NativePeerCommandBinding? local; private long generation = -1;
    /// <summary>
    /// Update clears and refills these lists on each call.
    /// </summary>
    private List<ZRpc> live = new(), stale = new(); private Stopwatch clock = Stopwatch.StartNew();
    internal event Action<NativePeerCommandBinding, PeerCommandFrame>? OnReply;

    internal NativePeerCommandTransport(ProductRegistry services, RequestDispatcher dispatcher)
    { this.services = services; this.dispatcher = dispatcher; }
    /// <summary>
    /// This invariant-culture UID string is the format every m_uid comparison uses.
    /// </summary>
    internal static string LocalPeerId => ZNet.GetUID().ToString(System.Globalization.CultureInfo.InvariantCulture);

    internal void Update()
    {
        SessionSnapshot session = services.Sessions.Current; ZNet? net = ZNet.instance;
        // A generation change unregisters every handler and drops all bindings, the local one
        // included.
        if (generation != session.Generation) { Clear(); generation = session.Generation; }
        live.Clear();
        if (net != null) foreach (ZNetPeer peer in net.GetPeers()) if (peer.m_rpc is ZRpc rpc && rpc.IsConnected()) live.Add(rpc);
        // Stale RPCs are gathered first because Keys cannot be modified while it is being
        // enumerated.
        if (connections.Count > 0) { stale.Clear(); foreach (ZRpc rpc in connections.Keys) if (!live.Contains(rpc)) stale.Add(rpc);
            foreach (ZRpc rpc in stale) { rpc.Unregister(RpcName); connections.Remove(rpc); } }
        // A new binding gets the current generation and is not Bound until the handshake finishes.
        foreach (ZRpc rpc in live) if (!connections.ContainsKey(rpc)) { connections.Add(rpc, new() { Rpc = rpc, Generation = session.Generation });
            rpc.Register<ZPackage>(RpcName, (sender, package) => Receive(sender, package)); }
        // The rest runs only on a client with a ready authority and a binding for the server RPC.
        if (net == null || !session.AuthorityReady || net.IsServer() || net.GetServerRPC() is not ZRpc server
            || !connections.TryGetValue(server, out NativePeerCommandBinding? state)) return;
        // A client creates its connection id once per binding, as a 32-hex-digit GUID, together
        // with its peer, world and session identity.
        if (state.ConnectionId.Length == 0) { state.ConnectionId = Guid.NewGuid().ToString("N"); state.PeerId = LocalPeerId; state.WorldId = session.WorldId; state.Epoch = session.SessionId; }
        if (!state.Bound && clock.Elapsed.TotalSeconds >= state.NextBind)
        {
            // Bind requests are retried once a second until a Bound frame sets Bound.
            state.NextBind = clock.Elapsed.TotalSeconds + 1;
            SendRaw(server, new(PeerCommandFrameKind.Bind, state.WorldId, state.Epoch, state.PeerId, state.ConnectionId, "", "", WireVersion, Array.Empty<byte>()));
        }
    }

    private void Receive(ZRpc rpc, ZPackage package)
    {
        // Packets over 65536 bytes, or from an RPC with no binding, are dropped before any
        // decoding.
        PeerCommandFrame frame; if (package.Size() > 65536 || !connections.TryGetValue(rpc, out NativePeerCommandBinding? state)) return;
        // A fixed one-second window allows 128 frames; the 129th within the window is dropped.
        // Dropped frames still count, and the counter resets once a second has passed since the
        // window began.
        double now = clock.Elapsed.TotalSeconds; if (now - state.Window >= 1) { state.Window = now; state.Received = 0; }
        if (++state.Received > 128) return;
        try
        {
            // A frame that fails to decode is dropped silently. Process runs later on the
            // dispatcher with the state captured here.
            frame = PeerCommandFrame.Decode(package.GetArray());
            dispatcher.Enqueue(() => Process(rpc, state, frame));
        }
        catch { return; }
    }
    private static bool Matches(NativePeerCommandBinding state, PeerCommandFrame frame)
        => state.PeerId == frame.TargetPeerId && state.ConnectionId == frame.ConnectionId && state.WorldId == frame.WorldId && state.Epoch == frame.Epoch;
    private void Process(ZRpc rpc, NativePeerCommandBinding state, PeerCommandFrame frame)
    {
        ZNet? net = ZNet.instance; SessionSnapshot session = services.Sessions.Current;
        // Conditions may have changed by dispatch time, so the generation, the connection, the
        // binding object itself, and the world and session are all checked again.
        if (net == null || !session.AuthorityReady || state.Generation != session.Generation || !rpc.IsConnected()
            || !connections.TryGetValue(rpc, out NativePeerCommandBinding? current) || !ReferenceEquals(state, current)
            || frame.WorldId != session.WorldId || frame.Epoch != session.SessionId) return;
        if (net.IsServer())
        {
            // On the server the sender must be a ready peer whose UID equals the frame's target
            // and that Resolve accepts.
            ZNetPeer? peer = net.GetPeers().FirstOrDefault(candidate => ReferenceEquals(candidate.m_rpc, rpc));
            if (peer is null || !peer.IsReady() || frame.TargetPeerId != peer.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture)
                || !services.Sessions.Peers.Resolve(frame.TargetPeerId, "com.cyribex.crucible", WireVersion)) return;
            if (frame.Kind == PeerCommandFrameKind.Bind)
            {
                // Once bound, a Bind is accepted only when it repeats the same identity, so each
                // retried Bind gets another Bound reply.
                if (frame.Protocol != WireVersion || (state.Bound && !Matches(state, frame))) return;
                state.PeerId = frame.TargetPeerId; state.ConnectionId = frame.ConnectionId; state.WorldId = frame.WorldId; state.Epoch = frame.Epoch; state.Bound = true;
                SendRaw(rpc, new(PeerCommandFrameKind.Bound, state.WorldId, state.Epoch, state.PeerId, state.ConnectionId, "", "", WireVersion, Array.Empty<byte>()));
            }
            else if (state.Bound && Matches(state, frame) && frame.Kind == PeerCommandFrameKind.Reply) OnReply?.Invoke(state, frame);
            return;
        }
        // A client accepts frames only from the server RPC, matching its binding and addressed to
        // itself.
        if (!ReferenceEquals(net.GetServerRPC(), rpc) || !Matches(state, frame) || frame.TargetPeerId != LocalPeerId) return;
        if (frame.Kind == PeerCommandFrameKind.Bound)
        {
            // A Bound frame with another protocol is ignored, so the client keeps retrying Bind.
            if (frame.Protocol == WireVersion) state.Bound = true;
            return;
        }
        if (!state.Bound || frame.Kind is not (PeerCommandFrameKind.Request or PeerCommandFrameKind.Status or PeerCommandFrameKind.Cancel)) return;
        PeerCommandContext? context = Context(state);
        if (context is null) return;
        // Using this client's peer id as the actor gives the same identity the server built from
        // the target peer id.
        RequestIdentity identity = new(context.LocalPeerId, frame.WorldId, frame.Epoch, frame.CorrelationId);
        OperationResult result;
        if (frame.Kind == PeerCommandFrameKind.Request)
        {
            RequestAdmission admission = services.PeerCommandRequests.Submit(context,
                new(frame.CommandId, frame.Protocol, frame.WorldId, frame.Epoch, frame.CorrelationId, frame.Payload));
            // An accepted admission with a result is sent back as is; otherwise the reply is
            // Rejected with the admission's code.
            result = admission is { Accepted: true, Result: not null } ? admission.Result
                : new(identity, OperationState.Rejected, admission.Code);
        }
        else
        {
            result = services.PeerCommandRequests.Status(identity, frame.CommandId, frame.Protocol, frame.ConnectionId);
            // Cancel reads the status first. Unless it is IdentityConflict or UnknownCommand, the
            // request is cancelled and its status is read again for the reply.
            if (frame.Kind == PeerCommandFrameKind.Cancel && result.Code is not "IdentityConflict" and not "UnknownCommand")
            { services.PeerCommandRequests.Cancel(identity); result = services.PeerCommandRequests.Status(identity, frame.CommandId, frame.Protocol, frame.ConnectionId); }
        }
        SendRaw(rpc, PeerCommandFrame.Reply(frame, result));
    }

    /// <summary>
    /// Bind works only on the server. The host's own UID gets a local binding that is already
    /// Bound, with a fresh connection id each generation. A remote peer must be ready and
    /// connected, have a current binding, and pass Resolve for the owner's id.
    /// </summary>
    internal NativePeerCommandBinding? Bind(string peerId, ProductRegistration owner)
    {
        SessionSnapshot session = services.Sessions.Current; ZNet? net = ZNet.instance;
        if (net == null || !net.IsServer() || !session.AuthorityReady || !owner.IsActive) return null;
        if (peerId == LocalPeerId)
        {
            if (local is null || local.Generation != session.Generation)
                local = new() { Generation = session.Generation, PeerId = peerId, ConnectionId = Guid.NewGuid().ToString("N"),
                    WorldId = session.WorldId, Epoch = session.SessionId, Bound = true };
            return local;
        }
        ZNetPeer? peer = net.GetPeers().FirstOrDefault(candidate => candidate.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture) == peerId
            && candidate.IsReady() && candidate.m_rpc.IsConnected());
        if (peer is null || !connections.TryGetValue(peer.m_rpc, out NativePeerCommandBinding? state) || !Current(state)
            || !services.Sessions.Peers.Resolve(peerId, owner.Metadata.Id, WireVersion)) return null;
        return state;
    }
    /// <summary>
    /// Every binding must be Bound and match the session's generation, world and session id. The
    /// local binding must also be the stored local object on the server; a remote one needs a
    /// connected RPC that still maps to this object and that belongs to a ready peer with the same
    /// UID (server) or is the server RPC (client).
    /// </summary>
    internal bool Current(NativePeerCommandBinding state)
    {
        SessionSnapshot session = services.Sessions.Current; ZNet? net = ZNet.instance;
        if (net == null || !session.AuthorityReady || !state.Bound || state.Generation != session.Generation || state.WorldId != session.WorldId || state.Epoch != session.SessionId) return false;
        if (state.Rpc is null) return net.IsServer() && ReferenceEquals(state, local) && state.PeerId == LocalPeerId;
        return state.Rpc.IsConnected() && connections.TryGetValue(state.Rpc, out NativePeerCommandBinding? current) && ReferenceEquals(state, current)
            && (net.IsServer() ? net.GetPeers().Any(peer => ReferenceEquals(peer.m_rpc, state.Rpc) && peer.IsReady() && peer.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture) == state.PeerId)
                : ReferenceEquals(net.GetServerRPC(), state.Rpc) && state.PeerId == LocalPeerId);
    }
    /// <summary>
    /// The authority is the local UID on the server and the server peer's UID on a client; if none
    /// is found, no context is returned.
    /// </summary>
    internal PeerCommandContext? Context(NativePeerCommandBinding state)
    { if (!Current(state)) return null; ZNet net = ZNet.instance!; string authority = net.IsServer() ? LocalPeerId : net.GetServerPeer()?.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        return authority.Length == 0 ? null : new(services.Sessions.Current, authority, LocalPeerId, state.Rpc is null, true, state.ConnectionId); }
    /// <summary>
    /// A context is valid only if the binding it names, found again by connection id or as the
    /// local binding, still yields identical context fields.
    /// </summary>
    internal bool Validate(PeerCommandContext context)
    {
        if (context.LocalPeerId != LocalPeerId) return false;
        NativePeerCommandBinding? state = context.IsLocal ? local : connections.Values.FirstOrDefault(candidate => candidate.ConnectionId == context.ConnectionId);
        PeerCommandContext? current = state is null ? null : Context(state);
        return current is not null && current.IsLocal == context.IsLocal && current.AuthorityPeerId == context.AuthorityPeerId && current.ConnectionId == context.ConnectionId;
    }
    /// <summary>
    /// Only remote bindings send, and only when the binding is current and the frame matches it; a
    /// send exception returns false.
    /// </summary>
    internal bool Send(NativePeerCommandBinding state, PeerCommandFrame frame)
    { if (state.Rpc is null || !Current(state) || !Matches(state, frame)) return false; try { SendRaw(state.Rpc, frame); return true; } catch { return false; } }
    private static void SendRaw(ZRpc rpc, PeerCommandFrame frame) => rpc.Invoke(RpcName, new ZPackage(frame.Encode()));
    /// <summary>
    /// Each connection's handler is unregistered before the table is emptied.
    /// </summary>
    private void Clear() { foreach (ZRpc rpc in connections.Keys) rpc.Unregister(RpcName); connections.Clear(); local = null; }
    /// <summary>
    /// Dropping OnReply detaches every reply subscriber.
    /// </summary>
    public void Dispose() { Clear(); OnReply = null; }
}
