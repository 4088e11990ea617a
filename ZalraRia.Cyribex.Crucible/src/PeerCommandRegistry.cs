/*
 * Keeps a table of typed peer command handlers keyed by id, each owned by a ProductRegistration
 * and removed when the owner or the returned handle is disposed. Find, TryGetCodec and Snapshot
 * skip entries that are removed or whose owner reports it is no longer active. TryGetCodec can
 * also return a PeerCommandLease that checks again, at each read, that the same entry is still
 * registered and live. TypedEntry decodes the payload, runs the handler with the caller's
 * PeerCommandContext and frames the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// Shared base for typed entries, so one table can hold commands of any request and reply type;
/// Register sets Owner and Descriptor right after construction.
/// </summary>
internal abstract class PeerCommandEntry
{
    internal ProductRegistration Owner = null!;
    internal OperationDescriptor Descriptor = null!;
    internal System.Action? Cleanup;
    internal bool Active = true;
    internal abstract ExecutionFrame Execute(PeerCommandContext context, byte[] payload);
    internal abstract object Codec { get; }
}

public sealed class PeerCommandRegistry : IDisposable
{
    private readonly Dictionary<string, PeerCommandEntry> entries =
        new Dictionary<string, PeerCommandEntry>(StringComparer.Ordinal);
    private bool disposed;

    public IDisposable Register<TCommand, TReply>(
        ProductRegistration owner,
        OperationDescriptor descriptor,
        IOperationCodec<TCommand, TReply> codec,
        Func<PeerCommandContext, TCommand, OperationExecution<TReply>> handler)
    {
        if (disposed) throw new ObjectDisposedException(nameof(PeerCommandRegistry));
        if (owner is null || descriptor is null || codec is null || handler is null) throw new ArgumentNullException();
        owner.EnsureActive();
        // Registration does no protocol check; the protocol is matched only in Find.
        if (entries.ContainsKey(descriptor.Id)) throw new InvalidOperationException("Peer command already registered.");
        if (entries.Count >= 256) throw new InvalidOperationException("Peer command registry capacity reached.");
        var entry = new TypedEntry<TCommand, TReply>(codec, handler) { Owner = owner, Descriptor = descriptor };
        // One delegate serves both owner disposal and the returned handle, so whichever comes
        // first removes the entry and unsubscribes it by reference.
        entry.Cleanup = () => Remove(entry);
        owner.Disposed += entry.Cleanup;
        entries.Add(descriptor.Id, entry);
        return new OwnedDisposal(entry.Cleanup);
    }

    /// <summary>
    /// Needs an exact protocol match, and returns null for every failing case.
    /// </summary>
    internal PeerCommandEntry? Find(string command, Version protocol) =>
        disposed || !entries.TryGetValue(command, out var entry) || !entry.Active || !entry.Owner.IsActive || entry.Descriptor.Protocol != protocol
            ? null
            : entry;

    /// <summary>
    /// Same lookup as the overload below, without a lease.
    /// </summary>
    public bool TryGetCodec<TCommand, TReply>(string command, out OperationDescriptor? descriptor,
        out IOperationCodec<TCommand, TReply>? codec, out ProductRegistration? owner) =>
        TryGetCodec(command, out descriptor, out codec, out owner, out _);

    public bool TryGetCodec<TCommand, TReply>(string command, out OperationDescriptor? descriptor,
        out IOperationCodec<TCommand, TReply>? codec, out ProductRegistration? owner,
        out PeerCommandLease? lease)
    {
        descriptor = null;
        codec = null;
        owner = null;
        lease = null;
        if (disposed || !entries.TryGetValue(command, out var entry) || !entry.Active || !entry.Owner.IsActive ||
            entry.Codec is not IOperationCodec<TCommand, TReply> typed)
            return false;
        descriptor = entry.Descriptor;
        codec = typed;
        owner = entry.Owner;
        // The closure captures the entry itself, so the lease turns false after removal, registry
        // disposal or owner deactivation, or when a new entry is later registered under the same
        // id.
        lease = new PeerCommandLease(() => !disposed && entry.Active && entry.Owner.IsActive &&
            entries.TryGetValue(command, out var current) && ReferenceEquals(current, entry));
        return true;
    }

    public IReadOnlyList<OperationDescriptor> Snapshot()
    {
        return Array.AsReadOnly(entries.Values.Where(e => e.Active && e.Owner.IsActive).Select(e => e.Descriptor)
            .OrderBy(e => e.Id, StringComparer.Ordinal).ToArray());
    }

    private void Remove(PeerCommandEntry entry)
    {
        if (!entry.Active) return;
        entry.Active = false;
        if (entry.Cleanup is not null) entry.Owner.Disposed -= entry.Cleanup;
        // The reference check stops a removed entry from deleting a newer entry with the same id.
        if (entries.TryGetValue(entry.Descriptor.Id, out var current) && ReferenceEquals(current, entry))
            entries.Remove(entry.Descriptor.Id);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Values are copied first, since Remove edits the dictionary.
        foreach (var entry in entries.Values.ToArray()) Remove(entry);
    }

    private sealed class TypedEntry<TCommand, TReply>(
        IOperationCodec<TCommand, TReply> codec,
        Func<PeerCommandContext, TCommand, OperationExecution<TReply>> handler) : PeerCommandEntry
    {
        internal override object Codec => codec;

        /// <summary>
        /// Only Succeeded results are encoded, and other states send an empty reply; a reply over
        /// 16384 bytes throws. When the result has Next, Poll frames the next result lazily by the
        /// same rules.
        /// </summary>
        private ExecutionFrame Frame(OperationExecution<TReply>? result)
        {
            if (result is null) throw new InvalidOperationException("Missing command result.");
            var reply = result.State == OperationState.Succeeded ? codec.EncodeReply(result.Reply!) : Array.Empty<byte>();
            if (reply is null || reply.Length > 16_384)
                throw new InvalidOperationException("Command reply exceeds bounds.");
            var code = result.Code;
            // For example, a 65-char code or one holding a line break is sent as "Rejected".
            if (string.IsNullOrWhiteSpace(code) || code.Length > 64 || code.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                code = "Rejected";
            return new ExecutionFrame { State = result.State, Reply = (byte[])reply.Clone(), Code = code,
                Poll = result.Next is null ? null : () => Frame(result.Next()) };
        }

        internal override ExecutionFrame Execute(PeerCommandContext context, byte[] payload) =>
            Frame(handler(context, codec.DecodeRequest(payload)));
    }
}
