/*
 * Holds the state, code and reply of one request. The byte form copies the reply in and again on
 * every read, so stored bytes can't be altered through either side, and a null reply reads as
 * empty. The generic form keeps its values as given.
 */
using System;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class OperationResult
    {
        readonly byte[] reply;
        public OperationResult(RequestIdentity id, OperationState state, string code, byte[] reply = null) { Identity=id ?? throw new ArgumentNullException(nameof(id)); State=state; Code=code; this.reply=reply==null?Array.Empty<byte>():(byte[])reply.Clone(); }
        public RequestIdentity Identity { get; }
        public OperationState State { get; }
        public string Code { get; }
        public byte[] Reply => (byte[])reply.Clone();
    }

    public sealed class OperationResult<T>
    {
        public OperationResult(OperationState state,string code,T reply,RequestIdentity identity){State=state;Code=code;Reply=reply;Identity=identity;}
        public OperationState State{get;}
        public string Code{get;}
        public T Reply{get;}
        public RequestIdentity Identity{get;}
    }
}
