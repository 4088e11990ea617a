// Stand-in for UnityEngine.Transform (Unity engine core): parent/children hierarchy with sibling order, local and world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        static readonly List<Transform> roots = new List<Transform>();

        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPositionValue = Vector3.zero;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        protected internal Transform() { }

        internal static void AddRoot(Transform t)
        {
            lock (roots)
                if (!roots.Contains(t))
                    roots.Add(t);
        }

        static void RemoveRoot(Transform t)
        {
            lock (roots)
                roots.Remove(t);
        }

        // ---- hierarchy -------------------------------------------------------------------

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentTransform != null)
                    t = t.parentTransform;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count)
                throw new UnityException("Transform child out of bounds");
            return children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (destroyed)
                return;
            if (parent != null && !Object.IsAlive(parent))
                parent = null;
            if (ReferenceEquals(parent, parentTransform))
                return;
            for (Transform t = parent; t != null; t = t.parentTransform)
                if (ReferenceEquals(t, this))
                    throw new UnityException("Cannot make '" + name + "' a child of its own descendant.");

            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;

            if (parentTransform != null)
                parentTransform.children.Remove(this);
            else
                RemoveRoot(this);

            parentTransform = parent;
            if (parent != null)
                parent.children.Add(this);
            else
                AddRoot(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                localScaleValue = new Vector3(
                    parentScale.x != 0f ? worldScale.x / parentScale.x : worldScale.x,
                    parentScale.y != 0f ? worldScale.y / parentScale.y : worldScale.y,
                    parentScale.z != 0f ? worldScale.z / parentScale.z : worldScale.z);
            }

            OnHierarchyChanged();
            if (gameObject != null)
                Behaviour.SyncTree(gameObject);
        }

        /// <summary>Called after the parent changed; derived transforms (RectTransform) may react.</summary>
        internal virtual void OnHierarchyChanged()
        {
            if (gameObject == null)
                return;
            foreach (GameObject go in GameObject.Walk(gameObject, true))
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb && mb.awoken && Object.IsAlive(mb))
                        MessageCache.Call(mb, "OnTransformParentChanged");
            if (parentTransform != null && parentTransform.gameObject != null)
                foreach (Component c in parentTransform.gameObject.components.ToArray())
                    if (c is MonoBehaviour mb && mb.awoken && Object.IsAlive(mb))
                        MessageCache.Call(mb, "OnTransformChildrenChanged");
        }

        public int GetSiblingIndex()
        {
            if (parentTransform != null)
                return parentTransform.children.IndexOf(this);
            lock (roots)
                return Math.Max(0, roots.IndexOf(this));
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> list = parentTransform != null ? parentTransform.children : roots;
            lock (roots)
            {
                int current = list.IndexOf(this);
                if (current < 0)
                    return;
                list.RemoveAt(current);
                if (index < 0)
                    index = 0;
                if (index > list.Count)
                    index = list.Count;
                list.Insert(index, this);
            }
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
                if (ReferenceEquals(t, parent))
                    return true;
            return false;
        }

        /// <summary>Finds a child by name, or a descendant by a path "a/b/c" (direct children only at each step).</summary>
        public Transform Find(string n)
        {
            if (n == null)
                return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                    continue;
                Transform next = null;
                foreach (Transform child in current.children)
                    if (Object.IsAlive(child) && child.name == part)
                    {
                        next = child;
                        break;
                    }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => new List<Transform>(children).GetEnumerator();

        internal void TakeHierarchyFrom(Transform old)
        {
            parentTransform = old.parentTransform;
            if (parentTransform != null)
            {
                int i = parentTransform.children.IndexOf(old);
                if (i >= 0)
                    parentTransform.children[i] = this;
            }
            else
            {
                lock (roots)
                {
                    int i = roots.IndexOf(old);
                    if (i >= 0)
                        roots[i] = this;
                    else
                        roots.Add(this);
                }
            }
            foreach (Transform child in old.children)
            {
                child.parentTransform = this;
                children.Add(child);
            }
            old.children.Clear();
            old.parentTransform = null;
            CopyLocalFrom(old);
        }

        internal virtual void CopyLocalFrom(Transform other)
        {
            localPositionValue = other.localPositionValue;
            localRotationValue = other.localRotationValue;
            localScaleValue = other.localScaleValue;
        }

        internal void DetachForDestroy()
        {
            if (parentTransform != null)
                parentTransform.children.Remove(this);
            else
                RemoveRoot(this);
            parentTransform = null;
        }

        // ---- space -----------------------------------------------------------------------

        public Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set => localRotationValue = value;
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set => localScaleValue = value;
        }

        public Vector3 localEulerAngles
        {
            get => localRotationValue.eulerAngles;
            set => localRotationValue = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPositionValue : parentTransform.TransformPoint(localPositionValue);
            set => localPositionValue = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotationValue : parentTransform.rotation * localRotationValue;
            set => localRotationValue = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        /// <summary>
        /// The scale here is the plain product of the local scales up the parent chain, with
        /// rotations left out. Unity derives lossyScale from the world matrix, so for a rotated
        /// child under a non-uniformly scaled parent the two give different values. SetParent's
        /// scale restoring, which divides by this value, inherits the same difference.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScaleValue;
                for (Transform t = parentTransform; t != null; t = t.parentTransform)
                    s = Vector3.Scale(s, t.localScaleValue);
                return s;
            }
        }
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localRotationValue * Vector3.Scale(point, localScaleValue) + localPositionValue;
            return parentTransform == null ? p : parentTransform.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            p = Quaternion.Inverse(localRotationValue) * (p - localPositionValue);
            return new Vector3(
                localScaleValue.x != 0f ? p.x / localScaleValue.x : 0f,
                localScaleValue.y != 0f ? p.y / localScaleValue.y : 0f,
                localScaleValue.z != 0f ? p.z / localScaleValue.z : 0f);
        }
    }
}
