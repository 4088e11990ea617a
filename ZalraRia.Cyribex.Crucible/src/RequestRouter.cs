/*
 * Admits requests from authority peers, runs them through their registered operations and reports
 * outcomes. Submit checks the session, size, operation, duplicates, peer support, pending limits
 * and ledger room, then stores Queued work. Drain moves each item on: it dispatches queued items,
 * polls pending ones and recovers those needing recovery. Set is where every result is replaced
 * after admission. It turns cancellations into RecoveryRequired once a decision is made, logs
 * terminal results in the ledger and notifies the owner's listeners. Ledger expiry and
 * ResetSession are what drop work from the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class RequestRouter
    {
        readonly OperationRegistry operations; readonly SessionTracker sessions; readonly Func<double> clock;
        readonly Dictionary<RequestIdentity,Work> work=new Dictionary<RequestIdentity,Work>();
        readonly List<Listener> listeners=new List<Listener>();
        readonly RequestLedger ledger=new RequestLedger();
        bool stopped;
        Work[] workSnapshot;

        /// <summary>
        /// Drain iterates this cached array and not the dictionary. Any add to or removal from work
        /// must clear it, as RemoveWork and Submit do.
        /// </summary>
        Work[] SnapshotWork()=>workSnapshot??(workSnapshot=work.Values.ToArray());
        void RemoveWork(RequestIdentity id){if(work.Remove(id))workSnapshot=null;}

        public RequestRouter(OperationRegistry operations,SessionTracker sessions,Func<double> monotonicClock)
        { this.operations=operations??throw new ArgumentNullException(nameof(operations)); this.sessions=sessions??throw new ArgumentNullException(nameof(sessions)); clock=monotonicClock??throw new ArgumentNullException(nameof(monotonicClock)); }

        /// <summary>
        /// When set, runs just before dispatch; false cancels the item with ActorUnavailable, and
        /// null skips the check.
        /// </summary>
        public Func<AuthorityContext,bool> ValidateLiveAuthority { get; set; }

        static bool Terminal(OperationState state)=>state==OperationState.Succeeded||state==OperationState.Rejected||state==OperationState.Cancelled;
        /// <summary>
        /// Both the peer's snapshot and the tracker's current one must be ready authorities with
        /// equal generation, session and world, so any generation bump invalidates older contexts.
        /// </summary>
        bool Current(AuthorityContext peer)=>peer.Session.AuthorityReady&&peer.Session.IsAuthority&&sessions.Current.AuthorityReady&&sessions.Current.IsAuthority&&peer.Session.Generation==sessions.Current.Generation&&peer.Session.SessionId==sessions.Current.SessionId&&peer.Session.WorldId==sessions.Current.WorldId;

        public RequestAdmission Submit(AuthorityContext peer,RequestEnvelope envelope)
        {
            if(peer==null||envelope==null)throw new ArgumentNullException();
            if(stopped||!Current(peer)||envelope.SessionId!=peer.Session.SessionId||envelope.WorldId!=peer.Session.WorldId)return new RequestAdmission(false,"SessionUnavailable");
            // Payloads longer than 16384 are refused before any state is touched.
            if(envelope.PayloadLength>16384)return new RequestAdmission(false,"PayloadTooLarge");
            var id=new RequestIdentity(peer.ActorId,envelope.WorldId,envelope.SessionId,envelope.RequestId);
            // Expired ledger ids leave work here, so an old request id can be submitted again as
            // new work.
            var removed=new List<RequestIdentity>(); ledger.Expire(clock(),removed);
            foreach(var value in removed)RemoveWork(value);
            var entry=operations.Find(envelope.OperationId,envelope.Protocol);
            if(entry==null)return new RequestAdmission(false,"OperationUnavailable");
            if(work.TryGetValue(id,out var existing))
            {
                if(!ReferenceEquals(existing.Entry,entry)||!existing.Entry.Active)return new RequestAdmission(false,"OwnerUnavailable");
                // A repeat of a known id returns the stored result; it is accepted only when the
                // envelope matches, otherwise it reports IdentityConflict.
                return new RequestAdmission(existing.Envelope.Same(envelope),existing.Envelope.Same(envelope)?"Existing":"IdentityConflict",existing.Result);
            }
            // Remote senders must have declared support for the owner's id at this protocol; local
            // contexts skip the check.
            if(!peer.IsLocal&&!sessions.Peers.Resolve(peer.SenderId,entry.Owner.Metadata.Id,envelope.Protocol))return new RequestAdmission(false,"PeerUnsupported");
            var unresolved=work.Values.Where(w=>!Terminal(w.Result.State)).ToArray();
            // At most 256 unresolved items in all and 32 per sender; terminal work doesn't count
            // here.
            if(unresolved.Length>=256||unresolved.Count(w=>w.Context.SenderId==peer.SenderId)>=32)return new RequestAdmission(false,"PendingCapacity");
            removed.Clear();
            var admitted=ledger.Admit(id.ActorId,0,clock(),removed);
            foreach(var value in removed)RemoveWork(value);
            if(!admitted)return new RequestAdmission(false,"LedgerCapacity");
            // The envelope is copied and the deadline is 10 clock units after admission; the
            // context is a per-request copy carrying the identity.
            var item=new Work{Envelope=new RequestEnvelope(envelope.OperationId,envelope.Protocol,envelope.WorldId,envelope.SessionId,envelope.RequestId,envelope.Payload),Context=peer.ForRequest(id),Entry=entry,Expires=clock()+10,Result=new OperationResult(id,OperationState.Queued,"Queued")};
            work.Add(id,item);
            workSnapshot=null;
            return new RequestAdmission(true,"Queued",item.Result);
        }

        public void Drain()
        {
            if(stopped)return;
            foreach(var item in SnapshotWork())
            {
                if(Terminal(item.Result.State))continue;
                // An inactive owner ends the item: RecoveryRequired if a decision was made, else
                // Cancelled.
                if(!item.Entry.Active){Set(item,item.Context.DecisionMade?OperationState.RecoveryRequired:OperationState.Cancelled,"OwnerUnavailable");continue;}
                try
                {
                    ExecutionFrame frame=null;
                    if(item.Result.State==OperationState.RecoveryRequired)
                    {
                        // Recovery waits, without changing state, until this node is a ready
                        // authority for the same world.
                        if(!sessions.Current.AuthorityReady||!sessions.Current.IsAuthority||sessions.Current.WorldId!=item.Context.Identity.WorldId)continue;
                        // The generation is recorded so later polls can tell if the session moved
                        // on during recovery.
                        item.RecoveryGeneration=sessions.Current.Generation;
                        frame=item.Entry.Recover(item.Context.Identity);
                    }
                    else if(item.RecoveryGeneration>=0)
                    {
                        if(!sessions.Current.AuthorityReady||!sessions.Current.IsAuthority||sessions.Current.Generation!=item.RecoveryGeneration||sessions.Current.WorldId!=item.Context.Identity.WorldId)
                        {Set(item,OperationState.RecoveryRequired,"SessionChanged");continue;}
                        if(item.Poll!=null)frame=item.Poll();
                    }
                    else
                    {
                        if(!Current(item.Context)){Set(item,item.Context.DecisionMade?OperationState.RecoveryRequired:OperationState.Cancelled,"SessionChanged");continue;}
                        if(item.Result.State==OperationState.Queued)
                        {
                            // The deadline is checked only while queued; once dispatched, an item
                            // has no timeout here.
                            if(clock()>=item.Expires){Set(item,OperationState.Cancelled,"Expired");continue;}
                            if(ValidateLiveAuthority!=null&&!ValidateLiveAuthority(item.Context)){Set(item,OperationState.Cancelled,"ActorUnavailable");continue;}
                            // Set directly, so listeners aren't told; if Execute throws, the catch
                            // below reads DecisionMade to choose between RecoveryRequired and
                            // Rejected.
                            item.Result=new OperationResult(item.Context.Identity,OperationState.Pending,"Dispatching");
                            frame=item.Entry.Execute(item.Context,item.Envelope.Payload);
                        }
                        else if(item.Poll!=null)frame=item.Poll();
                    }
                    // A null frame leaves state and poll as they were, so the item is tried again
                    // on the next Drain.
                    if(frame!=null){item.Poll=frame.Poll;Set(item,frame.State,frame.Code,frame.Reply);}
                }
                catch{ Set(item,item.Context.DecisionMade?OperationState.RecoveryRequired:OperationState.Rejected,"HandlerFailed"); }
            }
        }

        void Set(Work item,OperationState state,string code,byte[] reply=null)
        {
            // Once decided, a request can't end cancelled or rejected: Cancel then yields
            // RecoveryRequired with code RecoveryRequired, and "Canceled" is lost.
            if(item.Context.DecisionMade&&(state==OperationState.Cancelled||state==OperationState.Rejected))
            {state=OperationState.RecoveryRequired;code="RecoveryRequired";}
            // Clearing poll and generation sends the next Drain through Recover, not the old poll.
            if(state==OperationState.RecoveryRequired){item.Poll=null;item.RecoveryGeneration=-1;}
            var changed=state!=item.Result.State||code!=item.Result.Code;
            item.Result=new OperationResult(item.Context.Identity,state,code,reply);
            // Called on each terminal Set; the ledger ignores repeats, so the first completion
            // time stands.
            if(Terminal(state))ledger.Completed(item.Context.Identity,clock());
            // Only listeners of the entry's owner hear about it, only on a changed terminal or
            // recovery result, and their exceptions are swallowed.
            if(changed&&(Terminal(state)||state==OperationState.RecoveryRequired))foreach(var listener in listeners.ToArray())if(ReferenceEquals(listener.Owner,item.Entry.Owner))try{listener.Callback(item.Result);}catch{}
        }

        public OperationState Cancel(RequestIdentity id)
        {
            // An unknown id reports Rejected, and a finished request returns its state unchanged.
            if(!work.TryGetValue(id,out var item))return OperationState.Rejected;
            if(Terminal(item.Result.State))return item.Result.State;
            Set(item,item.Context.DecisionMade?OperationState.RecoveryRequired:OperationState.Cancelled,"Canceled");
            return item.Result.State;
        }

        public OperationResult Status(RequestIdentity id)
        {
            if(!work.TryGetValue(id,out var item))return new OperationResult(id,OperationState.Rejected,"UnknownRequest");
            // With the owner gone, a result is made up without touching the stored item; a success
            // or a decided request reads as RecoveryRequired.
            if(!item.Entry.Active)return new OperationResult(id,item.Context.DecisionMade||item.Result.State==OperationState.Succeeded?OperationState.RecoveryRequired:OperationState.Rejected,"OwnerUnavailable");
            return item.Result;
        }

        public IDisposable Subscribe(ProductRegistration owner,Action<OperationResult> callback)
        {
            owner.EnsureActive(); if(callback==null)throw new ArgumentNullException(nameof(callback)); if(stopped)throw new ObjectDisposedException(nameof(RequestRouter));
            var listener=new Listener{Owner=owner,Callback=callback};
            // The same cleanup runs from the returned handle or from the owner's Disposed event,
            // and it unhooks itself from both.
            listener.Cleanup=()=>{listeners.Remove(listener);owner.Disposed-=listener.Cleanup;};
            owner.Disposed+=listener.Cleanup;
            listeners.Add(listener);
            return new OwnedDisposal(listener.Cleanup);
        }

        public void ResetSession(SessionSnapshot next)
        {
            if(next==null)throw new ArgumentNullException(nameof(next));
            // Work from another session or generation is ended; undecided or finished items are
            // dropped from work and ledger, while decided unresolved ones stay in RecoveryRequired
            // for Drain to recover.
            foreach(var item in work.Values.ToArray())if(item.Context.Session.SessionId!=next.SessionId||item.Context.Session.Generation!=next.Generation)
            {
                if(!Terminal(item.Result.State))Set(item,item.Context.DecisionMade?OperationState.RecoveryRequired:OperationState.Cancelled,"SessionChanged");
                if(!item.Context.DecisionMade||Terminal(item.Result.State)){RemoveWork(item.Context.Identity);ledger.Forget(item.Context.Identity);}
            }
        }

        public RequestDiagnostics Diagnostics()=>new RequestDiagnostics(work.Values.Count(w=>!Terminal(w.Result.State)),work.Values.Count(w=>Terminal(w.Result.State)),work.Values.Count(w=>w.Result.State==OperationState.RecoveryRequired));
        public void Stop()
        {
            if(stopped)return;
            // Results are set before listeners are removed, so owners still get the Shutdown
            // outcome; stopped then blocks Submit, Drain and Subscribe.
            foreach(var item in work.Values.Where(w=>!Terminal(w.Result.State)).ToArray())Set(item,item.Context.DecisionMade?OperationState.RecoveryRequired:OperationState.Cancelled,"Shutdown");
            foreach(var listener in listeners.ToArray())listener.Cleanup();
            stopped=true;
        }
        /// <summary>
        /// RecoveryGeneration is -1 whenever no recovery is in progress.
        /// </summary>
        sealed class Work{internal RequestEnvelope Envelope;internal AuthorityContext Context;internal OperationEntry Entry;internal OperationResult Result;internal double Expires;internal Func<ExecutionFrame> Poll;internal long RecoveryGeneration=-1;}
        sealed class Listener{internal ProductRegistration Owner;internal Action<OperationResult> Callback;internal Action Cleanup;}
    }
}
