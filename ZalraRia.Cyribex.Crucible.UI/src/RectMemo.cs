/*
 * Captures a RectTransform's position and size once, when the memo is created. Every Set then
 * applies offsets to that baseline, never to the last result.
 */
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // Remembers anchoredPosition/sizeDelta at first capture, so a layout can rewrite them every
    // pass without drifting.
    public sealed class RectMemo
    {
        private readonly RectTransform rect;
        private readonly Vector2 position;
        private readonly Vector2 size;

        private RectMemo(RectTransform rect)
        {
            this.rect = rect;
            position = rect.anchoredPosition;
            size = rect.sizeDelta;
        }

        public static RectMemo Of(Transform transform)
        {
            // Returns null for a plain Transform, so callers must check for null.
            return transform is RectTransform rect ? new RectMemo(rect) : null;
        }

        public Vector2 Size { get { return size; } }
        /// <summary>
        /// Unity's overloaded null comparison makes this false once the captured object has been
        /// destroyed.
        /// </summary>
        public bool Alive { get { return rect != null; } }

        public void Set(Vector2 move, Vector2 grow)
        {
            if (rect == null)
                return;

            // Example: a captured position of (10, 0) with move (5, 0) gives (15, 0) on every call
            // and never accumulates.
            Vector2 p = position + move;
            Vector2 s = size + grow;
            // Each value is written only when it differs, so unchanged passes make no writes.
            if (rect.anchoredPosition != p)
                rect.anchoredPosition = p;
            if (rect.sizeDelta != s)
                rect.sizeDelta = s;
        }
    }
}
