/*
 * Sends typed commands from the authority host to one peer and completes a task with the outcome.
 * A remote peer gets encoded frames over its RPC binding; the host's own peer id goes straight
 * into the local request queue. SendAsync checks the session, capacity, codec and payload, stores
 * a Pending entry keyed by RequestIdentity, and returns a task that only Finish completes. Finish
 * is reached from SendAsync itself, from Receive (reply frames raised by the transport's OnReply),
 * from Update (loss, cancellation, timeout or a polled final status) and from Dispose. Update must
 * be called regularly, because timeouts and status polling happen only there.
 */
namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>Bounded caller-side owner command client over Valheim RPC or the local request queue.</summary>
public sealed class NativePeerCommandClient : IDisposable
{
    public Task<OperationResult<TReply>> SendAsync<TCommand, TReply>(string nativePeerId, string commandId, string correlationId, TCommand command, CancellationToken cancellation)
    {
        // Continuations run asynchronously, so code awaiting the task does not run inline inside
        // Finish, Receive or Update.
        TaskCompletionSource<OperationResult<TReply>> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Reject uses SetResult because it runs only before the item is registered, when nothing
        // else can have completed the task; its results carry no identity.
        Task<OperationResult<TReply>> Reject(string code, OperationState state = OperationState.Rejected)
        { completion.SetResult(new OperationResult<TReply>(state, code, default!, null)); return completion.Task; }
        SessionSnapshot snapshot = services.Sessions.Current;
        // Commands leave only from the authority, so the session snapshot and ZNet must both
        // report a ready server.
        if (disposed || !snapshot.AuthorityReady || !snapshot.IsAuthority || ZNet.instance == null || !ZNet.instance.IsServer())
            return Reject("AuthorityUnavailable");
        if (cancellation.IsCancellationRequested) return Reject("Canceled", OperationState.Cancelled);
        RequestIdentity identity;
        // Any exception from building the identity becomes InvalidIdentity instead of escaping to
        // the caller.
        try { identity = new(nativePeerId, snapshot.WorldId, snapshot.SessionId, correlationId); }
        catch { return Reject("InvalidIdentity"); }
        if (pending.ContainsKey(identity)) return Reject("AlreadyPending");
        // Limits are 256 pending overall and 32 per target peer. With 32 pending for peer "7", a
        // 33rd for "7" is rejected, while other peers are accepted until the total reaches 256.
        if (pending.Count >= 256 || pending.Values.Count(p => p.Identity.ActorId == nativePeerId) >= 32)
            return Reject("PendingCapacity");
        if (!services.PeerCommands.TryGetCodec(commandId, out OperationDescriptor descriptor, out IOperationCodec<TCommand, TReply> codec,
            out ProductRegistration owner, out PeerCommandLease lease))
            return Reject("CommandUnavailable");
        NativePeerCommandBinding? binding = transport.Bind(nativePeerId, owner);
        if (binding is null) return Reject("PeerUnavailable");
        byte[] payload;
        try { payload = codec.EncodeRequest(command); } catch { return Reject("MalformedCommand"); }
        // A null payload and one over 16384 bytes are both reported as PayloadTooLarge.
        if (payload is null || payload.Length > 16384) return Reject("PayloadTooLarge");
        // The lease is checked again after the codec has run and just before the request is
        // registered.
        if (!lease.IsActive) return Reject("CommandUnavailable");
        RequestEnvelope envelope = new(commandId, descriptor.Protocol, snapshot.WorldId, snapshot.SessionId, correlationId, payload);
        Pending item = new()
        {
            Binding = binding, Envelope = envelope, Identity = identity, Owner = owner, Cancellation = cancellation,
            Started = clock.Elapsed.TotalSeconds,
        };
        // Receive and Update call Active to notice that the command's lease has ended.
        item.Active = () => lease.IsActive;
        // Complete turns an untyped result into a typed one. The reply is decoded only for
        // Succeeded, and a decode exception gives MalformedReply. TrySetResult makes any later
        // completion a no-op.
        item.Complete = raw =>
        {
            if (!item.Active()) { completion.TrySetResult(new(OperationState.RecoveryRequired, "OwnerUnavailable", default!, identity)); return; }
            try { completion.TrySetResult(new(raw.State, raw.Code, raw.State == OperationState.Succeeded ? codec.DecodeReply(raw.Reply) : default!, raw.Identity)); }
            catch { completion.TrySetResult(new(OperationState.RecoveryRequired, "MalformedReply", default!, raw.Identity)); }
        };
        // The item is registered before dispatch, so a Finish that runs right away in the branches
        // below finds and removes it.
        pending.Add(identity, item);
        // A null Rpc marks the host's local binding. The envelope is submitted to the request
        // queue directly, and Update polls its status.
        if (binding.Rpc is null)
        {
            PeerCommandContext? context = transport.Context(binding);
            RequestAdmission? admission = context is null ? null : services.PeerCommandRequests.Submit(context, envelope);
            // With no context the result is SessionUnavailable; a refused admission keeps its own
            // code.
            if (admission is null || !admission.Accepted) Finish(item, new OperationResult(identity, OperationState.Rejected, admission?.Code ?? "SessionUnavailable"));
        }
        else if (!transport.Send(binding, Frame(item, PeerCommandFrameKind.Request)))
            Finish(item, new OperationResult(identity, OperationState.RecoveryRequired, "OutcomeUnknown"));
        return completion.Task;
    }

    /// <summary>
    /// After Dispose, later SendAsync calls return AuthorityUnavailable. The snapshot from ToArray
    /// is needed because Finish removes entries from the dictionary.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return; disposed = true; transport.OnReply -= Receive;
        foreach (Pending item in pending.Values.ToArray()) Finish(item, new(item.Identity, OperationState.RecoveryRequired, "Shutdown"));
    }

    private ProductRegistry services; private NativePeerCommandTransport transport; private bool disposed;
    /// <summary>
    /// Timeouts and poll times are read from this stopwatch, in seconds since the client was built.
    /// </summary>
    private Dictionary<RequestIdentity, Pending> pending = new(); private Stopwatch clock = Stopwatch.StartNew();
    internal NativePeerCommandClient(ProductRegistry services, NativePeerCommandTransport transport)
    { this.services = services; this.transport = transport; transport.OnReply += Receive; }

    /// <summary>
    /// NextPoll starts at 0, so the first Update after sending sends a Status poll for a remote
    /// binding.
    /// </summary>
    private sealed class Pending
    {
        internal NativePeerCommandBinding? Binding; internal RequestEnvelope Envelope = null!; internal CancellationToken Cancellation;
        internal RequestIdentity Identity = null!; internal ProductRegistration Owner = null!; internal double Started, NextPoll;
        internal Action<OperationResult> Complete = null!; internal Func<bool> Active = null!;
    }
    /// <summary>
    /// Only Request frames carry the payload; Status and Cancel frames send an empty array. The
    /// target peer is the identity's ActorId, and Binding must be set.
    /// </summary>
    private static PeerCommandFrame Frame(Pending item, PeerCommandFrameKind kind) => new(kind,
        item.Envelope.WorldId, item.Envelope.SessionId, item.Identity.ActorId, item.Binding!.ConnectionId,
        item.Envelope.RequestId, item.Envelope.OperationId, item.Envelope.Protocol, kind == PeerCommandFrameKind.Request ? item.Envelope.Payload : Array.Empty<byte>());
    /// <summary>
    /// Only these states end a request; a result in any other state leaves it pending.
    /// </summary>
    private static bool CompleteState(OperationState state) => state is OperationState.Succeeded or OperationState.Rejected or OperationState.Cancelled or OperationState.RecoveryRequired;
    /// <summary>
    /// The entry is removed before completion, so a repeat completion for the same identity cannot
    /// find it.
    /// </summary>
    private void Finish(Pending item, OperationResult result) { pending.Remove(item.Identity); item.Complete!(result); }
    private void Receive(NativePeerCommandBinding binding, PeerCommandFrame frame)
    {
        // The frame's Epoch is the session id, which rebuilds the same identity SendAsync stored.
        RequestIdentity identity = new(frame.TargetPeerId, frame.WorldId, frame.Epoch, frame.CorrelationId);
        // A frame is ignored unless it matches a pending request on the same binding object, that
        // binding is still current, and the connection, command and protocol all agree.
        if (!pending.TryGetValue(identity, out Pending item) || !ReferenceEquals(item.Binding, binding) || !transport.Current(binding)
            || frame.ConnectionId != binding.ConnectionId || frame.CommandId != item.Envelope.OperationId || frame.Protocol != item.Envelope.Protocol) return;
        if (!item.Active()) { Finish(item, new(identity, OperationState.RecoveryRequired, "OwnerUnavailable")); return; }
        // A reply in a non-final state is dropped and the request keeps waiting.
        try { OperationResult result = frame.ReadReply(); if (CompleteState(result.State)) Finish(item, result); }
        catch { Finish(item, new(identity, OperationState.RecoveryRequired, "MalformedReply")); }
    }
    /// <summary>
    /// For each item, loss is checked first, then cancellation or timeout, then status polling.
    /// </summary>
    internal void Update()
    {
        if (pending.Count == 0) return;
        foreach (Pending item in pending.Values.ToArray())
        {
            // A lease that has ended or a binding that is no longer current ends the request as
            // ConnectionChanged.
            if (!item.Active() || !transport.Current(item.Binding!)) { Finish(item, new(item.Identity, OperationState.RecoveryRequired, "ConnectionChanged")); continue; }
            // The timeout is 10 seconds from Started. A request started at 3.0 s times out on the
            // first Update at or after 13.0 s.
            if (item.Cancellation.IsCancellationRequested || clock.Elapsed.TotalSeconds - item.Started >= 10)
            {
                if (item.Binding!.Rpc is null)
                {
                    // For local requests the queue is told to cancel, and whatever status it then
                    // reports becomes the result.
                    services.PeerCommandRequests.Cancel(item.Identity);
                    Finish(item, services.PeerCommandRequests.Status(item.Identity));
                }
                else
                {
                    // The Cancel frame's send result is not checked, and no reply is awaited, so
                    // the outcome is unknown.
                    transport.Send(item.Binding, Frame(item, PeerCommandFrameKind.Cancel));
                    Finish(item, new(item.Identity, OperationState.RecoveryRequired, "OutcomeUnknown"));
                }
                continue;
            }
            if (item.Binding!.Rpc is null)
            {
                // Local requests are polled on every Update.
                OperationResult result = services.PeerCommandRequests.Status(item.Identity);
                if (CompleteState(result.State)) Finish(item, result);
            }
            else if (clock.Elapsed.TotalSeconds >= item.NextPoll)
            {
                // Remote status polls are spaced 0.25 s apart. A poll at 5.0 s schedules the next
                // for 5.25 s.
                item.NextPoll = clock.Elapsed.TotalSeconds + 0.25;
                transport.Send(item.Binding, Frame(item, PeerCommandFrameKind.Status));
            }
        }
    }
}
