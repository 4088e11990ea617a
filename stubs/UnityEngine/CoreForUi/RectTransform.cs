// Stand-in for UnityEngine.RectTransform (Unity engine, UI layout): anchors, pivot, sizeDelta and anchoredPosition; computes its rect and keeps its children placed when its rect changes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A Transform with a rectangle. As in the engine, anchorMin/anchorMax/pivot/sizeDelta/anchoredPosition are the
    /// stored values and localPosition follows from them and the parent's rect: when a rect changes, the children
    /// are placed again so that their anchored positions hold. A localPosition written directly is taken over.
    /// </summary>
    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        Vector2 pivotValue = new Vector2(0.5f, 0.5f);
        Vector2 sizeDeltaValue = new Vector2(100f, 100f);
        Vector2 anchoredValue;
        // The localPosition this transform last wrote; a different one was written from outside.
        Vector3 placedAt;

        protected internal RectTransform() { }

        // ---- stored values -------------------------------------------------------------

        public Vector2 anchorMin
        {
            get => anchorMinValue;
            set => Change(() => anchorMinValue = value);
        }

        public Vector2 anchorMax
        {
            get => anchorMaxValue;
            set => Change(() => anchorMaxValue = value);
        }

        public Vector2 pivot
        {
            get => pivotValue;
            set => Change(() => pivotValue = value);
        }

        public Vector2 sizeDelta
        {
            get => sizeDeltaValue;
            set => Change(() => sizeDeltaValue = value);
        }

        public Vector2 anchoredPosition
        {
            get
            {
                TakeOverLocalPosition();
                return anchoredValue;
            }
            set
            {
                TakeOverLocalPosition();
                anchoredValue = value;
                Place();
            }
        }

        public Vector3 anchoredPosition3D
        {
            get
            {
                Vector2 a = anchoredPosition;
                return new Vector3(a.x, a.y, localPosition.z);
            }
            set
            {
                TakeOverLocalPosition();
                anchoredValue = new Vector2(value.x, value.y);
                Vector3 p = localPosition;
                localPosition = new Vector3(p.x, p.y, value.z);
                placedAt = localPosition;
                Place();
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition - Vector2.Scale(sizeDelta, pivot));
                Change(() =>
                {
                    sizeDeltaValue -= offset;
                    anchoredValue += Vector2.Scale(offset, Vector2.one - pivotValue);
                });
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot));
                Change(() =>
                {
                    sizeDeltaValue += offset;
                    anchoredValue += Vector2.Scale(offset, pivotValue);
                });
            }
        }

        // ---- computed ------------------------------------------------------------------

        /// <summary>The rectangle in local space: its size comes from the parent's size between the anchors plus sizeDelta; the pivot sits at the origin.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        Vector2 ParentSize()
        {
            return parent is RectTransform p ? p.Size() : Vector2.zero;
        }

        Vector2 Size()
        {
            Vector2 parentSize = ParentSize();
            return new Vector2(
                parentSize.x * (anchorMaxValue.x - anchorMinValue.x) + sizeDeltaValue.x,
                parentSize.y * (anchorMaxValue.y - anchorMinValue.y) + sizeDeltaValue.y);
        }

        /// <summary>Where anchoredPosition (0,0) lies in the parent's space: the point between the anchors that the pivot picks.</summary>
        Vector2 AnchorReference()
        {
            if (!(parent is RectTransform p))
                return Vector2.zero;
            Rect r = p.rect;
            float ax = anchorMinValue.x + (anchorMaxValue.x - anchorMinValue.x) * pivotValue.x;
            float ay = anchorMinValue.y + (anchorMaxValue.y - anchorMinValue.y) * pivotValue.y;
            return new Vector2(r.x + r.width * ax, r.y + r.height * ay);
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>The corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++)
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentSize();
            Vector2 delta = sizeDelta;
            delta[i] = size - parentSize[i] * (anchorMaxValue[i] - anchorMinValue[i]);
            sizeDelta = delta;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            Change(() =>
            {
                Vector2 min = anchorMinValue, max = anchorMaxValue, delta = sizeDeltaValue;
                min[axis] = anchor;
                max[axis] = anchor;
                delta[axis] = size;
                anchorMinValue = min;
                anchorMaxValue = max;
                sizeDeltaValue = delta;
                Vector2 a = anchoredValue;
                a[axis] = end ? -inset - size * (1f - pivotValue[axis]) : inset + size * pivotValue[axis];
                anchoredValue = a;
            });
        }

        // ---- keeping localPosition in line ------------------------------------------------

        void TakeOverLocalPosition()
        {
            // Unlike the engine, where anchoredPosition always follows a localPosition write at
            // once, this stub notices a directly written localPosition only here, when it differs
            // from placedAt. That happens when anchoredPosition is read or set, when a stored
            // value changes through Change (for this transform and all RectTransforms below it),
            // or on a hierarchy change. The new anchoredPosition is then taken as that
            // localPosition minus AnchorReference().
            Vector3 now = localPosition;
            if (now.x == placedAt.x && now.y == placedAt.y && now.z == placedAt.z)
                return;
            Vector2 reference = AnchorReference();
            anchoredValue = new Vector2(now.x - reference.x, now.y - reference.y);
            placedAt = now;
        }

        void Place()
        {
            Vector2 reference = AnchorReference();
            Vector3 now = localPosition;
            Vector3 placed = new Vector3(reference.x + anchoredValue.x, reference.y + anchoredValue.y, now.z);
            localPosition = placed;
            placedAt = placed;
        }

        void PlaceTree()
        {
            foreach (Transform child in children)
                if (child is RectTransform r && Object.IsAlive(r))
                {
                    r.Place();
                    r.PlaceTree();
                }
        }

        static void TakeOverTree(RectTransform root)
        {
            root.TakeOverLocalPosition();
            foreach (Transform child in root.children)
                if (child is RectTransform r && Object.IsAlive(r))
                    TakeOverTree(r);
        }

        /// <summary>Applies a change to the stored values, then places this transform and all below it again.</summary>
        void Change(Action change)
        {
            TakeOverTree(this);
            Rect before = rect;
            change();
            Place();
            PlaceTree();
            Rect after = rect;
            if (before.width != after.width || before.height != after.height)
                DimensionsChanged(this);
        }

        /// <summary>Tells the scripts on this object and below it that their rect changed size.</summary>
        static void DimensionsChanged(RectTransform root)
        {
            if (root.gameObject == null)
                return;
            var targets = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.Walk(root.gameObject, false))
                foreach (Component c in go.components)
                    if (c is MonoBehaviour mb && mb.isActiveAndEnabled)
                        targets.Add(mb);
            foreach (MonoBehaviour mb in targets)
                if (Object.IsAlive(mb))
                    MessageCache.Call(mb, "OnRectTransformDimensionsChange");
        }

        internal override void OnHierarchyChanged()
        {
            // A move that kept the world position wrote a new localPosition, which is taken over; a move that
            // kept the local values places the transform against its new parent.
            TakeOverLocalPosition();
            Place();
            PlaceTree();
            base.OnHierarchyChanged();
        }

        internal override void CopyLocalFrom(Transform other)
        {
            base.CopyLocalFrom(other);
            if (other is RectTransform r)
            {
                anchorMinValue = r.anchorMinValue;
                anchorMaxValue = r.anchorMaxValue;
                pivotValue = r.pivotValue;
                sizeDeltaValue = r.sizeDeltaValue;
                anchoredValue = r.anchoredValue;
                placedAt = r.placedAt;
            }
            else
            {
                placedAt = localPosition;
                Vector2 reference = AnchorReference();
                anchoredValue = new Vector2(placedAt.x - reference.x, placedAt.y - reference.y);
            }
        }
    }
}
