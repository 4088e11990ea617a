/*
 * Holds distinct, non-null items in arrival order until the caller can show them. Enqueue ignores
 * nulls and duplicates. Prune drops items the predicate reports gone. Release shows items from the
 * front for as long as place accepts them, and ReleaseAll empties the queue and shows everything
 * unconditionally.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public sealed class KitPopupQueue<T> where T : class
    {
        private readonly List<T> waiting = new List<T>();

        public int Count => waiting.Count;
        public bool Contains(T item) => item != null && waiting.Contains(item);

        public void Enqueue(T item)
        {
            if (item != null && !waiting.Contains(item)) waiting.Add(item);
        }

        public void Prune(Func<T, bool> gone)
        {
            waiting.RemoveAll(item => gone(item));
        }

        // Shows waiting entries in order until place refuses one.
        public int Release(Func<T, bool, bool> place, Func<bool> anyShown, Action<T> show)
        {
            int released = 0;
            while (waiting.Count > 0)
            {
                T item = waiting[0];
                // anyShown is asked again for each item, so place sees whether anything is shown
                // after the previous show.
                if (!place(item, !anyShown())) break;
                waiting.RemoveAt(0);
                show(item);
                released++;
            }
            return released;
        }

        public void ReleaseAll(Action<T> show)
        {
            // Works on a copy taken before clearing, so a show that enqueues again does not change
            // this loop.
            T[] list = waiting.ToArray();
            waiting.Clear();
            foreach (T item in list) show(item);
        }
    }
}
