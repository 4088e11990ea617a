/*
 * Admits peer command requests keyed by RequestIdentity and keeps each one as a Work item until it
 * is purged. Submit checks session currency, payload size, registry lookup, duplicates, ledger
 * admission and pending caps, then queues the item. Later Drain calls execute queued items through
 * their registry entry and poll the frames they return. Status reports the stored result,
 * downgraded when the owner or session has gone, and Stop cancels outstanding work. The work
 * dictionary, its cached snapshot and the ledger are the shared state every entry point reads or
 * updates.
 */
namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Routes peer commands through queue, dispatch and polling; no member locks, so
/// all of them are called from one thread.
/// </summary>
public sealed class PeerCommandRouter
{
    private readonly PeerCommandRegistry registry; private readonly SessionTracker sessions; private readonly Func<double> clock;
    public Func<PeerCommandContext,bool>? ValidateLiveAuthority { get; set; }
    private bool stopped; private readonly Dictionary<RequestIdentity,Work> work=new(); private readonly RequestLedger ledger=new();
    /// <summary>
    /// This cached copy of work.Values is rebuilt lazily and set to null whenever an entry is added
    /// or removed. Drain therefore iterates a stable array even if results change during dispatch.
    /// </summary>
    private Work[]? workSnapshot;
    private Work[] SnapshotWork() => workSnapshot??=work.Values.ToArray();
    private void RemoveWork(RequestIdentity id) { if(work.Remove(id)) workSnapshot=null; }
    public PeerCommandRouter(PeerCommandRegistry registry,SessionTracker sessions,Func<double> monotonicClock)
    { this.registry=registry??throw new ArgumentNullException(nameof(registry)); this.sessions=sessions??throw new ArgumentNullException(nameof(sessions)); this.clock=monotonicClock??throw new ArgumentNullException(nameof(monotonicClock)); }
    private static bool Terminal(OperationState state)=>state==OperationState.Succeeded||state==OperationState.Rejected||state==OperationState.Cancelled;
    /// <summary>
    /// Both snapshots must be authority-ready and agree on generation, world and session. A local
    /// context then needs both to be the authority. A remote context needs neither to be the
    /// authority and a verified server connection.
    /// </summary>
    private bool Current(PeerCommandContext context)
    {
        SessionSnapshot current=sessions.Current,contextSession=context.Session;
        if(!current.AuthorityReady||!contextSession.AuthorityReady||contextSession.Generation!=current.Generation||contextSession.WorldId!=current.WorldId||contextSession.SessionId!=current.SessionId) return false;
        if(context.IsLocal) return current.IsAuthority&&contextSession.IsAuthority;
        return !current.IsAuthority&&!contextSession.IsAuthority&&context.ServerConnectionVerified;
    }
    /// <summary>
    /// When no ValidateLiveAuthority hook is set, the session check alone decides.
    /// </summary>
    private bool NativeCurrent(PeerCommandContext context)=>Current(context)&&(ValidateLiveAuthority?.Invoke(context)??true);
    public RequestAdmission Submit(PeerCommandContext context,RequestEnvelope envelope)
    {
        if(context is null||envelope is null) throw new ArgumentNullException();
        // A stopped router, a stale session, or an envelope naming a different world or session
        // than its context all give the same SessionUnavailable answer.
        if(stopped||!NativeCurrent(context)||context.Session.WorldId!=envelope.WorldId||context.Session.SessionId!=envelope.SessionId) return new(false,"SessionUnavailable");
        if(envelope.PayloadLength>16384) return new(false,"PayloadTooLarge");
        var id=new RequestIdentity(context.LocalPeerId,envelope.WorldId,envelope.SessionId,envelope.RequestId);
        // Expired ledger records drop their work first. As a result, a later duplicate check no
        // longer finds them.
        var expired=new List<RequestIdentity>(); ledger.Expire(clock(),expired); foreach(var old in expired) RemoveWork(old);
        var entry=registry.Find(envelope.OperationId,envelope.Protocol); if(entry is null) return new(false,"CommandUnavailable");
        // A repeated identity is only answered from existing work. The stored result comes back as
        // Existing when the envelope matches byte for byte. When it differs, the answer is
        // IdentityConflict with no result.
        if(work.TryGetValue(id,out var existing)) { if(existing.Entry!=entry||!entry.Active||!entry.Owner.IsActive) return new(false,"OwnerUnavailable"); if(existing.Context.ConnectionId!=context.ConnectionId||existing.Context.AuthorityPeerId!=context.AuthorityPeerId||!NativeCurrent(existing.Context)) return new(false,"ConnectionChanged"); var same=existing.Envelope.Same(envelope); return new(same,same?"Existing":"IdentityConflict",same?existing.Result:null); }
        // Finished work that belongs to a session or world other than the current one is removed
        // from both the work map and the ledger.
        foreach(var stale in work.Where(pair=>Terminal(pair.Value.Result.State)&&(pair.Value.Context.Session.SessionId!=sessions.Current.SessionId||pair.Value.Context.Session.WorldId!=sessions.Current.WorldId)).Select(pair=>pair.Key).ToArray()) { RemoveWork(stale); ledger.Forget(stale); }
        // Any identities the ledger evicts while admitting also lose their work entry. A refused
        // admission stops the request with LedgerCapacity.
        var evicted=new List<RequestIdentity>(); var admitted=ledger.Admit(id.ActorId,work.Count-ledger.Count,clock(),evicted); foreach(var old in evicted) RemoveWork(old); if(!admitted) return new(false,"LedgerCapacity");
        // Non-terminal work is capped at 256 in total and 32 per local peer. For example, a 32nd
        // outstanding request from one peer is refused even if the total is low.
        var active=work.Values.Where(w=>!Terminal(w.Result.State)).ToArray(); if(active.Length>=256||active.Count(w=>w.Context.LocalPeerId==context.LocalPeerId)>=32) return new(false,"PendingCapacity");
        // The stored envelope is rebuilt through its constructor, which clones the payload. The
        // deadline is 10 clock units, seconds with the registry's Stopwatch clock, after
        // admission.
        var item=new Work{Context=context.ForRequest(id),Envelope=new(envelope.OperationId,envelope.Protocol,envelope.WorldId,envelope.SessionId,envelope.RequestId,envelope.Payload),Entry=entry,Deadline=clock()+10d,Result=new(id,OperationState.Queued,"Queued")}; work.Add(id,item); workSnapshot=null; return new(true,"Queued",item.Result);
    }
    /// <summary>
    /// Builds a reply without changing the stored result. If a decision was already made, or the
    /// item had succeeded or needed recovery, it reports RecoveryRequired. Otherwise it reports
    /// Cancelled.
    /// </summary>
    private static OperationResult Unavailable(Work item,string code)=>new(item.Result.Identity,item.Context.DecisionMade||item.Result.State==OperationState.Succeeded||item.Result.State==OperationState.RecoveryRequired?OperationState.RecoveryRequired:OperationState.Cancelled,code);
    public OperationResult Status(RequestIdentity identity) { if(identity is null) throw new ArgumentNullException(nameof(identity)); if(!work.TryGetValue(identity,out var item)) return new(identity,OperationState.Rejected,"UnknownCommand"); if(!item.Entry.Active||!item.Entry.Owner.IsActive) return Unavailable(item,"OwnerUnavailable"); if(!NativeCurrent(item.Context)) return Unavailable(item,"SessionChanged"); return item.Result; }
    /// <summary>
    /// Rejects the lookup as IdentityConflict when a stored item exists but its command, protocol
    /// or connection differ. An unknown identity falls through to UnknownCommand.
    /// </summary>
    public OperationResult Status(RequestIdentity identity,string command,Version protocol,string connection) { if(identity is null) throw new ArgumentNullException(nameof(identity)); if(work.TryGetValue(identity,out var item)&&(item.Envelope.OperationId!=command||item.Envelope.Protocol!=protocol||item.Context.ConnectionId!=connection)) return new(identity,OperationState.Rejected,"IdentityConflict"); return Status(identity); }
    /// <summary>
    /// Once a decision is made, a requested Rejected or Cancelled becomes RecoveryRequired. For
    /// example, cancelling after DecisionMade yields RecoveryRequired, which is not terminal, so
    /// the ledger is not told the request completed. Terminal and recovery states both clear Poll
    /// so Drain stops polling.
    /// </summary>
    private void Set(Work item,OperationState state,string code,byte[]? reply=null) { if(item.Context.DecisionMade||item.Result.State==OperationState.RecoveryRequired) if(state==OperationState.Rejected||state==OperationState.Cancelled) state=OperationState.RecoveryRequired; item.Result=new(item.Result.Identity,state,code,reply); if(Terminal(state)) ledger.Completed(item.Result.Identity,clock()); if(Terminal(state)||state==OperationState.RecoveryRequired) item.Poll=null; }
    /// <summary>
    /// Cancel has no effect on unknown or already terminal identities.
    /// </summary>
    public void Cancel(RequestIdentity identity) { if(identity is null) throw new ArgumentNullException(nameof(identity)); if(work.TryGetValue(identity,out var item)&&!Terminal(item.Result.State)) Set(item,item.Context.DecisionMade?OperationState.RecoveryRequired:OperationState.Cancelled,"Canceled"); }
    public void Drain()
    {
        if(stopped) return;
        // Items in RecoveryRequired are skipped as well as terminal ones, so Drain never advances
        // them again.
        foreach(var item in SnapshotWork()) if(!Terminal(item.Result.State)&&item.Result.State!=OperationState.RecoveryRequired) try
        {
            if(!item.Entry.Active||!item.Entry.Owner.IsActive) { Set(item,OperationState.Cancelled,"OwnerUnavailable"); continue; }
            if(!NativeCurrent(item.Context)) { Set(item,OperationState.Cancelled,"SessionChanged"); continue; }
            if(clock()>=item.Deadline) { Set(item,OperationState.Cancelled,"Expired"); continue; }
            ExecutionFrame? frame=null;
            // The state moves to Pending before Execute runs. If Execute throws, the catch marks
            // the item Rejected rather than leaving it Queued to be dispatched again.
            if(item.Result.State==OperationState.Queued) { item.Result=new(item.Result.Identity,OperationState.Pending,"Dispatching"); frame=item.Entry.Execute(item.Context,item.Envelope.Payload); }
            else if(item.Poll!=null) frame=item.Poll();
            // A returned frame supplies the new state, code and reply. Its Poll delegate is kept
            // for the next Drain. When no frame is returned, the item stays as it is until a later
            // pass or its deadline.
            if(frame!=null) { item.Poll=frame.Poll; Set(item,frame.State,frame.Code,frame.Reply); }
        }
        catch { Set(item,OperationState.Rejected,"HandlerFailed"); }
    }
    /// <summary>
    /// After Stop, Submit answers SessionUnavailable and Drain returns at once. Outstanding items
    /// are cancelled, or become RecoveryRequired if a decision was already made.
    /// </summary>
    public void Stop() { if(stopped) return; stopped=true; foreach(var item in work.Values) if(!Terminal(item.Result.State)) Set(item,OperationState.Cancelled,"Shutdown"); }
    private sealed class Work { internal PeerCommandContext Context=null!; internal PeerCommandEntry Entry=null!; internal RequestEnvelope Envelope=null!; internal OperationResult Result=null!; internal double Deadline; internal Func<ExecutionFrame>? Poll; }
}
