/*
 * Runs a resolver lazily and caches its first non-null result; a null result isn't cached, so the
 * next Get calls the resolver again. No locking is used.
 */
using System;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class ResolveOnce<T> where T : class
    {
        readonly Func<T> resolve;
        T value;
        public ResolveOnce(Func<T> resolve)
        {
            this.resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
        }
        public T Get()
        {
            var current = value;
            if (current != null) return current;
            return value = resolve();
        }
    }
}
