/*
 * Converts between Kit value types and Unity's, retires and finds named children, and describes
 * one row of a virtualized list with checks on its key, height and bind callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>Small Unity construction helpers that do not own product policy.</summary>
    public static class KitUnity
    {
        /// <summary>
        /// Both keep R, G, B, A order, so the Vector4 holds red in x and alpha in w.
        /// </summary>
        public static Color Colour(KitColor colour) => new Color(colour.R, colour.G, colour.B, colour.A);
        public static Vector4 Vector4(KitColor value) => new Vector4(value.R, value.G, value.B, value.A);
        public static KitRect Rect(Rect rect) => new KitRect(rect.x, rect.y, rect.width, rect.height);
        public static Rect Rect(KitRect rect) => new Rect(rect.X, rect.Y, rect.Width, rect.Height);
        public static Vector2 Vector(KitVector vector) => new Vector2(vector.X, vector.Y);
        public static KitVector Vector(Vector2 vector) => new KitVector(vector.x, vector.y);

        /// <summary>
        /// Object.Destroy takes effect only at the end of the frame, so the child is deactivated
        /// now to stop drawing it and renamed through KitChildNames.Retired before it is queued.
        /// </summary>
        public static void Retire(GameObject child)
        {
            if (child == null)
            {
                return;
            }
            child.SetActive(false);
            child.name = KitChildNames.Retired(child.name);
            UnityEngine.Object.Destroy(child);
        }

        /// <summary>
        /// Searches direct children only, in sibling order, and returns the first whose name
        /// KitChildNames.Reusable accepts for name; a null parent or no match gives null.
        /// </summary>
        public static Transform FindLive(Transform parent, string name)
        {
            if (parent == null)
            {
                return null;
            }
            for (int index = 0; index < parent.childCount; index++)
            {
                Transform child = parent.GetChild(index);
                if (child != null && KitChildNames.Reusable(child.name, name))
                {
                    return child;
                }
            }
            return null;
        }
    }

    public sealed class KitVirtualRow
    {
        public string Key { get; }
        public float Height { get; }
        public Action<RectTransform> Bind { get; }
        public Action<RectTransform> Unbind { get; }

        public KitVirtualRow(string key, float height,
            Action<RectTransform> bind, Action<RectTransform> unbind = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("A row requires a stable key.", nameof(key));
            }
            // NaN fails every comparison, so height <= 0f alone would let it through; the explicit
            // checks reject NaN and both infinities along with zero and negatives.
            if (height <= 0f || float.IsNaN(height) || float.IsInfinity(height))
            {
                throw new ArgumentOutOfRangeException(nameof(height));
            }
            Key = key;
            Height = height;
            // Bind is required and throws when null, while Unbind may stay null.
            Bind = bind ?? throw new ArgumentNullException(nameof(bind));
            Unbind = unbind;
        }
    }
}
