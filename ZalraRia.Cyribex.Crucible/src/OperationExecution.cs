/*
 * Describes one step of an operation: a terminal success or rejection carrying a code, a recovery
 * request, or a pending state. Only Pending carries a function that yields the next step.
 */
using System;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class OperationExecution<T>
    {
        private OperationExecution(OperationState state, T reply, string code, Func<OperationExecution<T>> next = null) { State=state; Reply=reply; Code=code; Next=next; }
        public OperationState State { get; }
        public T Reply { get; }
        public string Code { get; }
        internal Func<OperationExecution<T>> Next { get; }
        public static OperationExecution<T> Success(T reply)=>new OperationExecution<T>(OperationState.Succeeded,reply,"Success");
        public static OperationExecution<T> Rejected(string code)=>new OperationExecution<T>(OperationState.Rejected,default,code);
        /// <summary>
        /// Next is filled only here; the other factories leave it null, so a caller polls again
        /// only while the state is Pending.
        /// </summary>
        public static OperationExecution<T> Pending(Func<OperationExecution<T>> poll)=>new OperationExecution<T>(OperationState.Pending,default,"Pending",poll);
    public static OperationExecution<T> RecoveryRequired()=>new OperationExecution<T>(OperationState.RecoveryRequired,default,"RecoveryRequired");
    }
}
