/*
 * Declares the shapes shared by registered operations: a result frame, and an abstract entry that
 * subclasses implement to run or recover an operation.
 */
using System;

namespace ZalraRia.Cyribex.Crucible
{
    internal sealed class ExecutionFrame
    {
        public OperationState State;
        /// <summary>
        /// Reply and Code start empty rather than null.
        /// </summary>
        public byte[] Reply = Array.Empty<byte>();
        public string Code = "";
        public Func<ExecutionFrame> Poll;
    }

    internal abstract class OperationEntry
    {
        internal ProductRegistration Owner;
        internal OperationDescriptor Descriptor;
        internal System.Action Cleanup;
        /// <summary>
        /// Entries start active; Remove switches them off.
        /// </summary>
        internal bool Active = true;

        internal abstract ExecutionFrame Execute(AuthorityContext context, byte[] payload);
        internal abstract ExecutionFrame Recover(RequestIdentity identity);
        internal abstract object Codec { get; }
    }
}
