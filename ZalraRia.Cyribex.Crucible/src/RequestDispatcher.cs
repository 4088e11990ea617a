/*
 * Queues actions from any thread and runs up to 256 of them per Update call on the caller's
 * thread, capping pending actions at 256 with an interlocked counter. Dispose stops new enqueues,
 * empties the queue, and makes any further Update skip actions it still dequeues.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Bounded inbound execution queue whose handlers run only from Unity Update.</summary>
    internal sealed class RequestDispatcher : IDisposable
    {
        private readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        private int count;
        private volatile bool stopped;

        internal bool Enqueue(Action action)
        {
            if (stopped)
            {
                return false;
            }
            // Increment first and undo on overflow, so concurrent callers cannot both slip past
            // the cap. With 256 pending, the next caller sees 257, backs out and gets false.
            if (Interlocked.Increment(ref count) > 256)
            {
                Interlocked.Decrement(ref count);
                return false;
            }
            queue.Enqueue(action);
            return true;
        }

        internal void Update()
        {
            // At most 256 actions run per call; anything enqueued beyond that waits for the next
            // frame.
            for (var i = 0; i < 256 && queue.TryDequeue(out var action); i++)
            {
                Interlocked.Decrement(ref count);
                // Actions dequeued after Dispose are dropped without running.
                if (!stopped)
                {
                    try { action(); } catch { /* a decoded request handler must not kill the Unity update loop */ }
                }
            }
        }

        public void Dispose()
        {
            stopped = true;
            // Keeps count in step with the queue while it is emptied.
            while (queue.TryDequeue(out _))
            {
                Interlocked.Decrement(ref count);
            }
        }
    }
}
