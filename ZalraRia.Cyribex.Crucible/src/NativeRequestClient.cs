/*
 * Carries operation requests from the local player to the session authority and brings their
 * results back, over a single named Valheim ZRpc. NativeRequestClient encodes a typed request and
 * keeps it in a pending table until a reply, a status poll, a cancellation, a timeout or a session
 * change finishes it. On the authority it submits the request to services.Requests directly; on a
 * remote client it sends a Request frame through NativeRequestTransport. The transport registers
 * the RPC on each live connection, rate-limits and decodes packages, and defers handling to the
 * dispatcher. On the server it answers probes, capabilities, requests, status and cancel frames;
 * on a client it runs the handshake and forwards replies. NativeSessionAdapter turns ZNet and
 * Jotunn state into session facts and resolves the actor behind a request; the Update methods must
 * be called repeatedly to drive all of this.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// The pending table has no locking, so InvokeAsync, Receive, Update and Dispose must all run on
/// the same thread.
/// </summary>
public sealed class NativeRequestClient:IDisposable
{
    private readonly ProductRegistry services;
    private readonly NativeSessionAdapter sessions;
    private readonly NativeRequestTransport transport;
    private bool disposed;
    /// <summary>
    /// Requests still awaiting a final result, keyed by their hex request id; InvokeAsync caps it
    /// at 32 entries.
    /// </summary>
    private readonly Dictionary<string,Pending> pending=[];
    /// <summary>
    /// Monotonic time base for request start times, the 10-second timeout and status poll
    /// scheduling.
    /// </summary>
    private readonly Stopwatch clock=Stopwatch.StartNew();
    internal NativeRequestClient(ProductRegistry services,NativeSessionAdapter sessions,NativeRequestTransport transport)
    {
        this.services=services;this.sessions=sessions;this.transport=transport;
        // Every Reply frame the transport forwards reaches Receive through this handler; Dispose
        // removes it.
        transport.OnReply+=Receive;
    }
    /// <summary>
    /// Rejections never throw: early failures return an already completed task carrying a code, and
    /// later outcomes arrive through Pending.Complete. The checks run in order: session and actor,
    /// cancellation, capacity, codec lookup, encoding, size. For example, a request that encodes to
    /// 20000 bytes returns Rejected "PayloadTooLarge" and is never added to pending.
    /// </summary>
    public Task<OperationResult<TReply>> InvokeAsync<TRequest,TReply>(string operationId,TRequest request,CancellationToken cancellation)
    {
        // Continuations are kept from running inline inside Finish, so caller code cannot re-enter
        // this class while Receive or Update is still working.
        var completion=new TaskCompletionSource<OperationResult<TReply>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completes the source synchronously; it is used only before the request enters pending.
        Task<OperationResult<TReply>> Fail(string code,OperationState state=OperationState.Rejected)
        {
            completion.SetResult(new OperationResult<TReply>(state,code,default,null));
            return completion.Task;
        }
        var session=services.Sessions.Current;
        var actor=NativeSessionAdapter.LocalActor();
        if(disposed||!session.AuthorityReady||actor is null)return Fail("SessionUnavailable");
        if(cancellation.IsCancellationRequested)return Fail("Canceled",OperationState.Cancelled);
        // The 33rd concurrent request is rejected with "PendingCapacity" until an earlier one
        // finishes.
        if(pending.Count>=32)return Fail("PendingCapacity");
        // The returned owner is the registration that Receive and Update later check with
        // IsActive.
        if(!services.Operations.TryGetCodec<TRequest,TReply>(operationId,out var descriptor,out var codec,out var owner))
            return Fail("OperationUnavailable");
        byte[] encoded;
        // Any exception from the codec becomes "MalformedRequest" instead of reaching the caller.
        try{encoded=codec.EncodeRequest(request);}
        catch{return Fail("MalformedRequest");}
        // A null encoding is also reported as "PayloadTooLarge".
        if(encoded is null||encoded.Length>16384)return Fail("PayloadTooLarge");
        // Format "N" gives 32 hex digits without hyphens; this value is both the pending key and
        // the frame RequestId.
        var requestId=Guid.NewGuid().ToString("N");
        var identity=new RequestIdentity(actor,session.WorldId,session.SessionId,requestId);
        var envelope=new RequestEnvelope(operationId,descriptor.Protocol,session.WorldId,session.SessionId,requestId,encoded);
        // The entry is added before the request is submitted or sent, so an immediate rejection
        // below can find it through pending[requestId], and Finish then removes it.
        pending.Add(requestId,new Pending{
            Envelope=envelope,Identity=identity,Owner=owner,Generation=session.Generation,
            Cancellation=cancellation,Started=clock.Elapsed.TotalSeconds,
            Complete=result=>{
                // The reply is decoded only on Succeeded; a decode failure becomes Rejected
                // "MalformedReply" and keeps the identity.
                try{completion.TrySetResult(new OperationResult<TReply>(
                    result.State,result.Code,result.State==OperationState.Succeeded?codec.DecodeReply(result.Reply):default,result.Identity));}
                catch{completion.TrySetResult(new OperationResult<TReply>(OperationState.Rejected,"MalformedReply",default,result.Identity));}
            }});
        // On the authority, an accepted admission stays pending and Update polls its status each
        // tick. A null context or a null admission rejects with "SessionUnavailable". On a client,
        // a failed SendServer rejects at once; a successful send waits for a reply or for polling.
        if(session.IsAuthority)
        {
            var context=sessions.Context(null);
            var admission=context is null?null:services.Requests.Submit(context,envelope);
            if(admission is null||!admission.Accepted)
                Finish(pending[requestId],new OperationResult(identity,OperationState.Rejected,admission?.Code??"SessionUnavailable",null));
        }
        else if(!transport.SendServer(Frame(pending[requestId],FrameKind.Request)))
            Finish(pending[requestId],new OperationResult(identity,OperationState.Rejected,"SessionUnavailable",null));
        return completion.Task;
    }
    /// <summary>
    /// Only Request frames carry the payload; Status and Cancel frames go out empty and are matched
    /// by their ids alone.
    /// </summary>
    private static ProtocolFrame Frame(Pending item,FrameKind kind)=>new(kind,item.Envelope.WorldId,item.Envelope.SessionId,item.Envelope.RequestId,item.Envelope.OperationId,kind==FrameKind.Request?item.Envelope.Payload:[]);
    /// <summary>
    /// These are the final states; any other reported state leaves the request pending.
    /// </summary>
    private static bool CompleteState(OperationState state)=>state is OperationState.Succeeded or OperationState.Rejected or OperationState.Cancelled or OperationState.RecoveryRequired;
    /// <summary>
    /// The entry is removed before the callback runs, so each request completes at most once and
    /// any later frame for its id is ignored.
    /// </summary>
    private void Finish(Pending item,OperationResult result)
    {
        pending.Remove(item.Envelope.RequestId);
        item.Complete(result);
    }
    /// <summary>
    /// A frame is dropped silently unless it matches a pending id, the same operation and the
    /// session generation captured at submission; Update ends requests left behind by an old
    /// generation.
    /// </summary>
    private void Receive(ProtocolFrame frame)
    {
        if(!pending.TryGetValue(frame.RequestId,out var item)||frame.OperationId!=item.Envelope.OperationId||
            item.Generation!=services.Sessions.Current.Generation)return;
        if(!item.Owner.IsActive)
        {
            Finish(item,new OperationResult(item.Identity,OperationState.RecoveryRequired,"OwnerUnavailable",null));
            return;
        }
        // The reply is parsed against the original actor. It finishes the request only when its
        // identity equals the stored one and its state is final; non-final replies keep waiting.
        var result=PeerProtocol.ReadReply(frame,item.Identity.ActorId);
        if(result.Identity.Equals(item.Identity)&&CompleteState(result.State))Finish(item,result);
    }
    /// <summary>
    /// The branch order sets priority: an invalidated session outranks cancellation or timeout,
    /// which outranks polling. For example, a request started at 3.0 s with no answer times out on
    /// the first tick at or after 13.0 s.
    /// </summary>
    internal void Update()
    {
        if(pending.Count==0)return;
        var session=services.Sessions.Current;
        // The loop walks a snapshot because Finish removes entries from pending.
        foreach(var item in pending.Values.ToArray())
        {
            // Any owner deactivation, session generation change or loss of authority ends every
            // outstanding request as RecoveryRequired.
            if(!item.Owner.IsActive||item.Generation!=session.Generation||!session.AuthorityReady)
                Finish(item,new OperationResult(item.Identity,OperationState.RecoveryRequired,"SessionChanged",null));
            else if(item.Cancellation.IsCancellationRequested||clock.Elapsed.TotalSeconds-item.Started>=10)
            {
                // The authority can cancel and then report the registry's actual status, which may
                // already be Succeeded.
                if(session.IsAuthority)
                {
                    services.Requests.Cancel(item.Identity);
                    Finish(item,services.Requests.Status(item.Identity));
                }
                else
                {
                    // A client cannot learn the outcome of its Cancel frame here, so it ends as
                    // RecoveryRequired "OutcomeUnknown", and any later reply is ignored.
                    transport.SendServer(Frame(item,FrameKind.Cancel));
                    Finish(item,new OperationResult(item.Identity,OperationState.RecoveryRequired,"OutcomeUnknown",null));
                }
            }
            else if(session.IsAuthority)
            {
                // Locally submitted requests are polled from the registry each tick, with no
                // network traffic.
                var status=services.Requests.Status(item.Identity);
                if(CompleteState(status.State))Finish(item,status);
            }
            else if(clock.Elapsed.TotalSeconds>=item.NextPoll)
            {
                // NextPoll starts at 0, so the first eligible tick sends a Status frame at once;
                // after that, at most one is sent every 0.25 s.
                item.NextPoll=clock.Elapsed.TotalSeconds+0.25;
                transport.SendServer(Frame(item,FrameKind.Status));
            }
        }
    }
    /// <summary>
    /// Safe to call repeatedly. It unsubscribes before the shutdown completions, so no reply can
    /// finish a request during them; afterwards InvokeAsync rejects with "SessionUnavailable".
    /// </summary>
    public void Dispose()
    {
        if(disposed)return;
        disposed=true;
        transport.OnReply-=Receive;
        foreach(var item in pending.Values.ToArray())
            Finish(item,new OperationResult(item.Identity,OperationState.RecoveryRequired,"Shutdown",null));
    }
    /// <summary>
    /// A mutable class, so Update can advance NextPoll in place.
    /// </summary>
    private sealed class Pending
    {
        internal RequestEnvelope Envelope;
        internal RequestIdentity Identity;
        internal ProductRegistration Owner;
        /// <summary>
        /// The session generation at submission; any mismatch ends or ignores the request.
        /// </summary>
        internal long Generation;
        internal CancellationToken Cancellation;
        internal double Started,NextPoll;
        internal Action<OperationResult> Complete=null!;
    }
}

/// <summary>
/// Keeps one registration of RpcName on each connected peer's ZRpc and turns incoming packages into
/// frames for the client, the session adapter and the request registry.
/// </summary>
internal sealed class NativeRequestTransport:IDisposable
{
    /// <summary>
    /// Both sides must register this same name for frames to arrive.
    /// </summary>
    private const string RpcName="ZalraRia.Crucible.Protocol1";
    private readonly ProductRegistry services;
    private readonly NativeSessionAdapter sessions;
    private readonly RequestDispatcher dispatcher;
    private readonly ServerPresenceTimer presence;
    private ZRpc? presenceRpc;
    private CyribexLog? log;
    /// <summary>
    /// Selects the v2 capability and product-classification path in both the server and client
    /// handling below.
    /// </summary>
    internal bool PeerClassHandshake;
    /// <summary>
    /// Created on first use; it falls back to a new "Crucible" log source when Plugin.Log is null.
    /// </summary>
    private CyribexLog Log=>log??=CyribexLog.For(Plugin.Log??Logger.CreateLogSource("Crucible"),"Crucible");
    internal event Action<ProtocolFrame>? OnReply;
    /// <summary>
    /// Per-connection state: the client handshake, the server-side sender uid, the probe schedule
    /// and the receive-rate window.
    /// </summary>
    private sealed class Connection
    {
        /// <summary>
        /// Each new Connection gets a fresh random challenge, so a reconnect starts the handshake
        /// over.
        /// </summary>
        internal PeerHandshake Handshake=new(Guid.NewGuid().ToString("N"));
        internal string Sender="";
        internal double NextProbe,Window;
        internal int Probes,Received;
    }
    private readonly Dictionary<ZRpc,Connection> connections=[];
    private readonly Stopwatch clock=Stopwatch.StartNew();
    // Reused across updates: the registry must not allocate per frame.
    private readonly List<ZRpc> live=[];
    private readonly List<ZRpc> stale=[];
    internal NativeRequestTransport(ProductRegistry services,NativeSessionAdapter sessions,RequestDispatcher dispatcher,
        ServerPresenceTimer presence)
    {
        this.services=services;this.sessions=sessions;this.dispatcher=dispatcher;
        this.presence=presence;
    }
    /// <summary>
    /// Probes 0 through 14 are one second apart; after that the delay doubles up to a cap of 30:
    /// probe 15 waits 2 s, 16 waits 4, 17 waits 8, 18 waits 16, and 19 or later waits 30.
    /// </summary>
    private static double ProbeDelay(int sent)=>sent<15?1
        :Math.Min(30,Math.Pow(2,sent-14));
    /// <summary>
    /// Reconciles connections with the current ZNet peers. It unregisters stale connections and
    /// forgets their peer records, registers new ones, updates presence, and then lets a client
    /// probe the server.
    /// </summary>
    internal void Update()
    {
        var znet=ZNet.instance;
        live.Clear();
        if(znet!=null)foreach(var peer in znet.GetPeers())
        {
            var rpc=peer.m_rpc;
            if(rpc is not null&&rpc.IsConnected())live.Add(rpc);
        }
        if(connections.Count>0)
        {
            stale.Clear();
            foreach(var rpc in connections.Keys)if(!live.Contains(rpc))stale.Add(rpc);
            foreach(var rpc in stale)
            {
                rpc.Unregister(RpcName);
                // Sender is still empty if no frame on this connection ever passed the server's
                // world and session check.
                services.Sessions.Peers.RemovePeer(connections[rpc].Sender);
                connections.Remove(rpc);
            }
        }
        foreach(var rpc in live)if(!connections.ContainsKey(rpc))
        {
            connections.Add(rpc,new());
            rpc.Register<ZPackage>(RpcName,Receive);
        }
        TrackPresence(znet);
        // The client offers a handshake to the server until it has accepted the server's reply.
        if(znet!=null&&!znet.IsServer()&&znet.GetServerRPC() is{} peerRpc
            &&connections.TryGetValue(peerRpc,out var state)&&state.Handshake.Epoch.Length==0
            &&clock.Elapsed.TotalSeconds>=state.NextProbe)
        {
            // The post-increment means the first probe uses delay index 0.
            state.NextProbe=clock.Elapsed.TotalSeconds+ProbeDelay(state.Probes++);
            // The challenge travels in the RequestId slot; the server echoes it in its Hello, and
            // AcceptServer checks the echo.
            Send(peerRpc,new(FrameKind.Probe,0,"",state.Handshake.Challenge,"",[]));
        }
    }
    // Presence starts once the server's RPC is connected and is dropped on
    // disconnect, so the next connection starts fresh.
    private void TrackPresence(ZNet? znet)
    {
        // Only a remote client with a server RPC tracks presence; anything else clears the
        // previous presence state once.
        var serverRpc=znet!=null&&!znet.IsServer()
            &&services.Sessions.Current.Role==SessionRole.RemoteClient?znet.GetServerRPC():null;
        if(serverRpc is null||!serverRpc.IsConnected())
        {
            if(presenceRpc is not null)
            {
                presenceRpc=null;
                presence.Disconnect();
                CyribexAuthority.ClearServerProducts();
            }
            return;
        }
        // When the server RPC changes, state from the previous connection is cleared before this
        // connection's states are applied.
        if(presenceRpc!=serverRpc)
        {
            presenceRpc=serverRpc;
            presence.Disconnect();
            CyribexAuthority.ClearServerProducts();
            NativePeerJoin.ApplyServerStates(serverRpc);
            // A completed handshake says hello at once; otherwise presence waits for it.
            if(connections.TryGetValue(serverRpc,out var peerState)&&peerState.Handshake.Epoch.Length>0)
                presence.Hello();
            else presence.Connect(clock.Elapsed.TotalSeconds);
        }
        presence.Tick(clock.Elapsed.TotalSeconds);
    }
    /// <summary>
    /// Runs in the RPC callback and only queues work. Packages over 65536 bytes or from
    /// unregistered connections are dropped. Each connection gets 128 packages per window of at
    /// least one second: the 129th in a window is dropped. Decode failures are discarded silently.
    /// </summary>
    private void Receive(ZRpc rpc,ZPackage package)
    {
        if(package.Size()>65536||!connections.TryGetValue(rpc,out var state))return;
        var now=clock.Elapsed.TotalSeconds;
        if(now-state.Window>=1){state.Window=now;state.Received=0;}
        if(++state.Received>128)return;
        ProtocolFrame frame;
        try
        {
            frame=ProtocolFrame.Decode(package.GetArray());
            dispatcher.Enqueue(()=>Process(rpc,state,frame));
        }
        catch{}
    }
    private void Process(ZRpc rpc,Connection state,ProtocolFrame frame)
    {
        // Processing is deferred, so this confirms the connection captured at receive time is
        // still the one registered for this rpc.
        if(!rpc.IsConnected()||!connections.TryGetValue(rpc,out var current)||!ReferenceEquals(state,current))return;
        var znet=ZNet.instance;
        if(znet==null)return;
        var session=services.Sessions.Current;
        // The client path accepts frames only from the server RPC and handles only Hello and
        // Reply.
        if(!znet.IsServer())
        {
            if(znet.GetServerRPC()!=rpc)return;
            if(frame.Kind==FrameKind.Hello)
            {
                if(sessions.AcceptServer(rpc,state.Handshake,frame))
                {
                    if(presenceRpc==rpc)presence.Hello();
                    // The session is refreshed first, so the Capabilities frame carries the world
                    // and session ids from the newly accepted handshake.
                    sessions.Update();
                    var serverSession=services.Sessions.Current;
                    // The two-phase exchange needs both the local flag and a server Hello that
                    // carried a payload.
                    var twoPhase=PeerClassHandshake&&frame.Payload.Length>0;
                    Send(rpc,new(FrameKind.Capabilities,serverSession.WorldId,serverSession.SessionId,"","",twoPhase?
                        PeerProtocol.CapabilitiesV2(services):PeerProtocol.Capabilities(services)));
                    if(twoPhase&&NativePeerJoin.VerdictFor(rpc)is null)
                        EvaluateServer(frame.Payload);
                }
            }
            else if(frame.Kind==FrameKind.Reply&&session.AuthorityReady&&
                    frame.WorldId==session.WorldId&&frame.Epoch==session.SessionId)
                OnReply?.Invoke(frame);
            return;
        }
        // The server path serves only peers that ZNet reports as ready.
        var peer=znet.GetPeers().FirstOrDefault(p=>ReferenceEquals(p.m_rpc,rpc));
        if(peer is null||!peer.IsReady())return;
        NativePeerJoin.MarkCrucible(peer);
        if(!session.AuthorityReady)return;
        // Probes are answered before the world and session check because the client does not know
        // those values yet.
        if(frame.Kind==FrameKind.Probe)
        {
            Send(rpc,new(FrameKind.Hello,session.WorldId,session.SessionId,frame.RequestId,"",
                PeerClassHandshake?PeerProtocol.CapabilitiesV2(services):[]));
            return;
        }
        if(frame.WorldId!=session.WorldId||frame.Epoch!=session.SessionId)return;
        // The peer uid as an invariant string, the same form that Context and Validate use for
        // SenderId.
        var sender=peer.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        state.Sender=sender;
        if(frame.Kind==FrameKind.Capabilities)
        {
            if(!PeerClassHandshake)
            {
                foreach(var capability in PeerProtocol.ReadCapabilities(frame.Payload))
                    services.Sessions.Peers.RecordVerified(session,sender,capability.Id,capability.Protocol);
            }
            else
            {
                // A client v2 hello names its products directly; each is
                // recorded with the protocol version.
                foreach(var product in CapabilityCodec.Decode(frame.Payload).Products)
                    services.Sessions.Peers.RecordVerified(session,sender,product.Id,PeerProtocol.Version);
            }
            return;
        }
        // Requests, status and cancels need a resolved actor; a peer without a valid owned player
        // character gets no reply.
        var context=sessions.Context(rpc);
        if(context is null)return;
        var identity=new RequestIdentity(context.ActorId,frame.WorldId,frame.Epoch,frame.RequestId);
        switch(frame.Kind)
        {
            case FrameKind.Request:
                // The envelope is stamped with PeerProtocol.Version rather than a version from the
                // frame.
                var admission=services.Requests.Submit(context,new(frame.OperationId,PeerProtocol.Version,
                    frame.WorldId,frame.Epoch,frame.RequestId,frame.Payload));
                // If admission produces no result, a Rejected reply carries the admission code
                // instead.
                Reply(rpc,frame,admission.Result??new(identity,OperationState.Rejected,admission.Code,null));
                break;
            case FrameKind.Status:
                Reply(rpc,frame,services.Requests.Status(identity));break;
            case FrameKind.Cancel:
                services.Requests.Cancel(identity);
                Reply(rpc,frame,services.Requests.Status(identity));break;
        }
    }
    // Classification of the server's negotiated hello; the verdict is
    // applied to the server products and recorded.
    private void EvaluateServer(byte[] payload)
    {
        // NotSupportedException is logged and ends the evaluation; other exceptions are not caught
        // here.
        CapabilitySet caps;
        try{caps=CapabilityCodec.Decode(payload);}
        catch(NotSupportedException e){Log.Warning(e.Message);return;}
        var local=PeerProtocol.LocalProducts(services);
        var verdict=PeerClassPolicy.Evaluate(caps.Products,local);
        // Every local product receives the server state the verdict gives it.
        CyribexAuthority.SetServerProducts(local.Select(p=>
            new KeyValuePair<string,ServerProduct>(p.Id,verdict.ServerStateOf(p.Id))));
        foreach(var notice in verdict.Notices)Log.Warning(notice);
        if(!verdict.Admit)
            foreach(var line in verdict.RefusalLines)Log.Error("The server refuses this connection: "+line);
        CyribexRefusals.Record(verdict);
    }
    /// <summary>
    /// Ids come from the result identity and the operation id from the request, which matches the
    /// checks in NativeRequestClient.Receive.
    /// </summary>
    private void Reply(ZRpc rpc,ProtocolFrame request,OperationResult result)=>Send(rpc,new(
        FrameKind.Reply,result.Identity.WorldId,result.Identity.SessionId,result.Identity.RequestId,
        request.OperationId,PeerProtocol.Reply(result)));
    /// <summary>
    /// Returns false without sending when there is no connected server RPC or Update has not
    /// registered it yet; the client treats false as "SessionUnavailable".
    /// </summary>
    internal bool SendServer(ProtocolFrame frame)
    {
        var rpc=ZNet.instance?.GetServerRPC();
        if(rpc is null||!rpc.IsConnected()||!connections.ContainsKey(rpc))return false;
        Send(rpc,frame);return true;
    }
    private static void Send(ZRpc rpc,ProtocolFrame frame)=>rpc.Invoke(RpcName,[new ZPackage(frame.Encode())]);
    /// <summary>
    /// Peer records in services.Sessions.Peers are not removed here.
    /// </summary>
    public void Dispose()
    {
        foreach(var rpc in connections.Keys)rpc.Unregister(RpcName);
        connections.Clear();
        OnReply=null;
    }
}

/// <summary>
/// Publishes ZNet and Jotunn state to services.Sessions and resolves the actor and admin status
/// behind a local or peer request.
/// </summary>
internal sealed class NativeSessionAdapter:IDisposable
{
    private readonly ProductRegistry services;
    private ZNet? network;
    private ZRpc? server;
    private bool synchronized;
    private long authoritativeWorld;
    private int synchronizationEvents,initialSynchronizationEvents;
    private bool initialNetworkReferenceCurrent,initialServerReferenceCurrent;
    private string epoch="";
    internal NativeSessionAdapter(ProductRegistry services)
    {
        this.services=services;
        Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized+=OnSynchronized;
        Jotunn.Managers.SynchronizationManager.OnAdminStatusChanged+=OnAdminChanged;
    }
    /// <summary>
    /// Update runs before synchronized is set, so a reset that Update makes for a new connection
    /// cannot clear the flag from this initial sync.
    /// </summary>
    private void OnSynchronized(object? sender,Jotunn.Utils.ConfigurationSynchronizationEventArgs args)
    {
        synchronizationEvents++;
        if(!args.InitialSynchronization)return;
        initialSynchronizationEvents++;
        var znet=ZNet.instance;
        initialNetworkReferenceCurrent=ReferenceEquals(network,znet);
        initialServerReferenceCurrent=ReferenceEquals(server,znet?.GetServerRPC());
        Update();
        synchronized=true;
    }
    // Role transitions are captured by the next Update.
    private void OnAdminChanged(){}
    /// <summary>
    /// Accepts a Hello only from the current, connected server RPC, and stores the echoed epoch and
    /// world for later Updates.
    /// </summary>
    internal bool AcceptServer(ZRpc rpc,PeerHandshake handshake,ProtocolFrame frame)
    {
        var znet=ZNet.instance;
        if(znet==null||znet.IsServer()||!ReferenceEquals(znet.GetServerRPC(),rpc)||!rpc.IsConnected())return false;
        if(!handshake.Accept(true,frame.RequestId,frame.WorldId,frame.Epoch))return false;
        epoch=handshake.Epoch;
        authoritativeWorld=handshake.WorldId;
        return true;
    }
    internal void Update()
    {
        var znet=ZNet.instance;
        var serverRpc=znet!=null&&!znet.IsServer()?znet.GetServerRPC():null;
        // A new ZNet instance or server RPC clears sync, epoch and the authoritative world, so the
        // next connection must handshake and synchronize again.
        if(!ReferenceEquals(network,znet)||!ReferenceEquals(server,serverRpc))
        {
            network=znet;server=serverRpc;synchronized=false;epoch="";authoritativeWorld=0;
        }
        var previous=services.Sessions.Current;
        var localWorld=znet==null||znet.GetWorld()==null?0L:znet.GetWorldUID();
        // A client uses the world id from its handshake once it has one; otherwise the local world
        // uid is used, which is 0 without a world.
        var sessionWorld=znet!=null&&!znet.IsServer()&&authoritativeWorld!=0?authoritativeWorld:localWorld;
        var connected=znet!=null&&(znet.IsServer()||serverRpc is not null&&serverRpc.IsConnected());
        var syncAvailable=znet!=null&&(znet.IsServer()||synchronized);
        // A listen host asks ZNet; everyone else uses Jotunn's synchronized admin flag.
        var isAdmin=znet!=null&&(znet.IsServer()&&!znet.IsDedicated()?znet.LocalPlayerIsAdminOrHost()
            :Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin);
        var facts=new SessionFacts(sessionWorld!=0,connected,znet!=null&&znet.IsServer(),
            znet!=null&&znet.IsDedicated(),znet==null?0:znet.GetPeers().Count,sessionWorld,
            syncAvailable,isAdmin,epoch,znet!=null&&znet.IsServer()&&ZNet.IsOpenServer());
        var snapshot=services.Sessions.Update(facts);
        // A new session generation resets the request registry for that snapshot.
        if(snapshot.Generation!=previous.Generation)services.Requests.ResetSession(snapshot);
    }
    internal static string? LocalActor()
    {
        var player=Player.m_localPlayer;
        return player==null||player.GetPlayerID()==0?null:
            player.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    // A peer's actor is the player id on its own ready, owned player character;
    // the copy held on the peer must agree.
    internal static string? PeerActor(ZNetPeer peer)
    {
        if(!peer.IsReady()||!peer.m_rpc.IsConnected())return null;
        var zdo=ZDOMan.instance?.GetZDO(peer.m_characterID);
        if(zdo is null||zdo.GetOwner()!=peer.m_uid)return null;
        var prefab=ZNetScene.instance?ZNetScene.instance.GetPrefab(zdo.GetPrefab()):null;
        if(prefab==null||prefab.GetComponent<Player>()==null)return null;
        var actorId=zdo.GetLong(ZDOVars.s_playerID,0);
        // A peer playerID of 0 is not compared; any other value must match the character's stored
        // id.
        if(actorId==0||(peer.m_playerID!=0&&peer.m_playerID!=actorId))return null;
        return actorId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// The context is recomputed from live state, and validation requires the same actor and the
    /// same admin flag.
    /// </summary>
    internal bool Validate(AuthorityContext context)
    {
        if(context.IsLocal)
        {
            // No dynamic value may choose a local identity without the current player object.
            var local=Context(null);
            return local is not null&&local.ActorId==context.ActorId&&local.IsAdmin==context.IsAdmin;
        }
        var znet=ZNet.instance;
        var peer=znet?.GetPeers().FirstOrDefault(p=>p.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture)==context.SenderId);
        var current=peer is null?null:Context(peer.m_rpc);
        return current is not null&&current.ActorId==context.ActorId&&current.IsAdmin==context.IsAdmin;
    }
    internal AuthorityContext? Context(ZRpc? rpc)
    {
        var session=services.Sessions.Current;
        var znet=ZNet.instance;
        // Only a ready authority resolves contexts.
        if(znet==null||!session.IsAuthority||!session.AuthorityReady)return null;
        if(rpc is null)
        {
            var actor=LocalActor();
            return actor is null?null:new(session,"local",actor,znet.LocalPlayerIsAdminOrHost(),true);
        }
        var peer=znet.GetPeers().FirstOrDefault(p=>ReferenceEquals(p.m_rpc,rpc));
        var actorId=peer is null?null:PeerActor(peer);
        if(actorId is null)return null;
        return new(session,peer!.m_uid.ToString(System.Globalization.CultureInfo.InvariantCulture),
            actorId,znet.IsAdmin(rpc.GetSocket().GetHostName()),false);
    }
    public void Dispose()
    {
        Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized-=OnSynchronized;
        Jotunn.Managers.SynchronizationManager.OnAdminStatusChanged-=OnAdminChanged;
    }
}
