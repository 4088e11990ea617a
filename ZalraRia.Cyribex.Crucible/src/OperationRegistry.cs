/*
 * Keeps a table of typed operation handlers keyed by id, each tied to a ProductRegistration so
 * that disposing the owner or the returned handle takes the entry out. Register checks that the
 * owner is active and that the protocol equals RemoteProtocol when that is set. It also checks
 * that the id is unused and that fewer than 256 entries exist. It then wires one cleanup delegate
 * into both the owner's Disposed event and the handle. Find and TryGetCodec look entries up by id,
 * and Find also needs an exact protocol match. TypedEntry decodes a payload, runs the handler and
 * turns each result into an ExecutionFrame whose Poll chains later results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

public sealed class OperationRegistry : IDisposable
{
    /// <summary>
    /// Ordinal comparison makes ids case-sensitive, so "Echo" and "echo" are two separate entries.
    /// </summary>
    private readonly Dictionary<string, OperationEntry> entries =
        new Dictionary<string, OperationEntry>(StringComparer.Ordinal);
    private bool disposed;
    /// <summary>
    /// When null, Register does no protocol check; setting it affects only later Register calls and
    /// leaves stored entries as they are.
    /// </summary>
    public Version? RemoteProtocol { get; set; }

    public IDisposable Register<TRequest, TReply>(
        ProductRegistration owner,
        OperationDescriptor descriptor,
        IOperationCodec<TRequest, TReply> codec,
        Func<AuthorityContext, TRequest, OperationExecution<TReply>> handler,
        Func<RequestIdentity, OperationExecution<TReply>>? recovery = null)
    {
        if (disposed) throw new ObjectDisposedException(nameof(OperationRegistry));
        if (owner is null || descriptor is null || codec is null || handler is null) throw new ArgumentNullException();
        owner.EnsureActive();
        if (RemoteProtocol is not null && descriptor.Protocol != RemoteProtocol)
            throw new InvalidOperationException("Operation " + descriptor.Id + " of product " + owner.Metadata.Id +
                " is declared at protocol " + descriptor.Protocol + ", but remote requests reach the router at " +
                RemoteProtocol + " only, so no client could call it. Declare it at " + RemoteProtocol + ".");
        if (entries.ContainsKey(descriptor.Id)) throw new InvalidOperationException("Operation already registered.");
        if (entries.Count >= 256) throw new InvalidOperationException("Operation registry capacity reached.");
        var entry = new TypedEntry<TRequest, TReply>(codec, handler, recovery) { Owner = owner, Descriptor = descriptor };
        // The same delegate instance is stored, subscribed and wrapped in the handle, so Remove
        // can unsubscribe it by reference. Whichever of owner disposal, handle disposal or
        // registry disposal comes first does the work, and the later ones find Active false and
        // return.
        Action cleanup = () => Remove(entry);
        entry.Cleanup = cleanup;
        owner.Disposed += cleanup;
        entries.Add(descriptor.Id, entry);
        return new OwnedDisposal(cleanup);
    }

    /// <summary>
    /// Returns null rather than throwing for a disposed registry, an unknown id, a removed entry,
    /// or a protocol that is not equal, e.g. a request at 1.1 for an entry declared at 1.0.
    /// </summary>
    internal OperationEntry? Find(string operation, Version protocol) =>
        disposed || !entries.TryGetValue(operation, out var entry) || !entry.Active || entry.Descriptor.Protocol != protocol
            ? null
            : entry;

    public IReadOnlyList<OperationDescriptor> Snapshot()
    {
        return Array.AsReadOnly(entries.Values.Where(e => e.Active).Select(e => e.Descriptor)
            .OrderBy(d => d.Id, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Succeeds only when the stored codec has exactly these type arguments; a type mismatch
    /// returns false like an unknown id, with every out value null. The protocol is not checked
    /// here.
    /// </summary>
    public bool TryGetCodec<TRequest, TReply>(string operation, out OperationDescriptor? descriptor,
        out IOperationCodec<TRequest, TReply>? codec, out ProductRegistration? owner)
    {
        descriptor = null; codec = null; owner = null;
        if (disposed || !entries.TryGetValue(operation, out var entry) || !entry.Active ||
            entry.Codec is not IOperationCodec<TRequest, TReply> typed) return false;
        descriptor = entry.Descriptor; codec = typed; owner = entry.Owner;
        return true;
    }

    private void Remove(OperationEntry entry)
    {
        if (!entry.Active) return;
        entry.Active = false;
        if (entry.Cleanup is not null) entry.Owner.Disposed -= entry.Cleanup;
        // The reference check keeps a stale entry from deleting a different entry stored later
        // under the same id.
        if (entries.TryGetValue(entry.Descriptor.Id, out var current) && ReferenceEquals(entry, current))
            entries.Remove(entry.Descriptor.Id);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Values are copied first because Remove edits the dictionary during the loop.
        foreach (var entry in entries.Values.ToList()) Remove(entry);
    }

    private sealed class TypedEntry<TRequest, TReply> : OperationEntry
    {
        private readonly IOperationCodec<TRequest, TReply> codec;
        private readonly Func<AuthorityContext, TRequest, OperationExecution<TReply>> handler;
        private readonly Func<RequestIdentity, OperationExecution<TReply>>? recovery;

        internal override object Codec => codec;

        internal TypedEntry(IOperationCodec<TRequest, TReply> codec,
            Func<AuthorityContext, TRequest, OperationExecution<TReply>> handler,
            Func<RequestIdentity, OperationExecution<TReply>>? recovery)
        { this.codec = codec; this.handler = handler; this.recovery = recovery; }

        /// <summary>
        /// Only Succeeded results are encoded, and other states carry an empty reply; an encoded
        /// reply over 16384 bytes throws. When the result offers Next, Poll builds the next frame
        /// lazily by the same rules.
        /// </summary>
        private ExecutionFrame Frame(OperationExecution<TReply>? result)
        {
            if (result is null) throw new InvalidOperationException("Missing operation result.");
            var reply = result.State == OperationState.Succeeded ? codec.EncodeReply(result.Reply!) : Array.Empty<byte>();
            if (reply is null || reply.Length > 16_384) throw new InvalidOperationException("Operation reply exceeds bounds.");
            return new ExecutionFrame { State = result.State, Reply = (byte[])reply.Clone(), Code = SafeCode(result.Code),
                Poll = result.Next is null ? null : () => Frame(result.Next()) };
        }
        /// <summary>
        /// A blank code, one over 64 chars, or one containing CR, LF or NUL becomes "Rejected";
        /// e.g. "Timeout\n" is sent as "Rejected".
        /// </summary>
        private static string SafeCode(string code) => !string.IsNullOrWhiteSpace(code) && code.Length <= 64 &&
            code.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0 ? code : "Rejected";
        internal override ExecutionFrame Execute(AuthorityContext context, byte[] payload) =>
            Frame(handler(context, codec.DecodeRequest(payload)));
        /// <summary>
        /// Null means no recovery handler was registered, which callers can tell apart from a
        /// returned frame.
        /// </summary>
        internal override ExecutionFrame? Recover(RequestIdentity identity) => recovery is null ? null : Frame(recovery(identity));
    }
}

internal sealed class OwnedDisposal : IDisposable
{
    private Action? action;
    internal OwnedDisposal(Action action) { this.action = action; }
    /// <summary>
    /// The action is cleared before it is invoked, so a second Dispose does nothing.
    /// </summary>
    public void Dispose() { var release = action; action = null; release?.Invoke(); }
}
