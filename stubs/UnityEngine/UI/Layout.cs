// Stand-in for UnityEngine.UI layout (Unity UI): LayoutElement, the layout groups and ContentSizeFitter hold their settings; LayoutRebuilder.ForceRebuildLayoutImmediate runs a plain layout pass (preferred sizes up, placement down).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>What a component asks of a layout; -1 means "no opinion".</summary>
    public interface ILayoutElement
    {
        /// <summary>
        /// Unity's interface also declares CalculateLayoutInputHorizontal and
        /// CalculateLayoutInputVertical, which its rebuild calls on every enabled layout element;
        /// this one has only the size properties.
        /// </summary>
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f;
        [SerializeField] float m_MinHeight = -1f;
        [SerializeField] float m_PreferredWidth = -1f;
        [SerializeField] float m_PreferredHeight = -1f;
        [SerializeField] float m_FlexibleWidth = -1f;
        [SerializeField] float m_FlexibleHeight = -1f;
        [SerializeField] int m_LayoutPriority = 1;

        /// <summary>
        /// These setters only store the value, while Unity's also mark the layout dirty for a
        /// rebuild.
        /// </summary>
        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public virtual float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        public virtual int layoutPriority { get => m_LayoutPriority; set => m_LayoutPriority = value; }
    }

    /// <summary>Arranges the children of its rect; the sizes it computes are read by the layout pass.</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public abstract partial class LayoutGroup : UIBehaviour, ILayoutElement
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        [NonSerialized] internal Vector2 totalMin, totalPreferred, totalFlexible;

        public RectOffset padding { get => m_Padding; set => m_Padding = value ?? new RectOffset(); }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }

        protected RectTransform rectTransform => transform as RectTransform;

        public virtual float minWidth => totalMin.x;
        public virtual float preferredWidth => totalPreferred.x;
        public virtual float flexibleWidth => totalFlexible.x;
        public virtual float minHeight => totalMin.y;
        public virtual float preferredHeight => totalPreferred.y;
        public virtual float flexibleHeight => totalFlexible.y;
        public virtual int layoutPriority => 0;

        /// <summary>The children that take part: active and not ignoring layout.</summary>
        internal List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            foreach (Transform child in transform)
            {
                if (!(child is RectTransform rt) || !child.gameObject.activeInHierarchy)
                    continue;
                bool ignored = false;
                foreach (Component c in child.GetComponents<Component>())
                    if (c is ILayoutIgnorer ignorer && (!(c is Behaviour b) || b.isActiveAndEnabled) && ignorer.ignoreLayout)
                        ignored = true;
                if (!ignored)
                    list.Add(rt);
            }
            return list;
        }

        internal abstract void CalculateLayout(int axis);

        internal abstract void SetLayout(int axis);

        /// <summary>Places a child along an axis: anchored to the top/left edge at pos with the given size.</summary>
        internal static void SetChildAlongAxis(RectTransform child, int axis, float pos, float size)
        {
            // Unity also registers the child's position and size as driven by the group, while
            // this stub only moves and sizes it.
            child.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
        }

        internal float AlignmentOnAxis(int axis)
        {
            int a = (int)m_ChildAlignment;
            return axis == 0 ? (a % 3) * 0.5f : (a / 3) * 0.5f;
        }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true;
        [SerializeField] protected bool m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true;
        [SerializeField] protected bool m_ChildControlHeight = true;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }

        internal abstract bool IsVertical { get; }

        bool Controls(int axis) => axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;

        bool Expands(int axis) => axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;

        /// <summary>
        /// Child scale is never applied: Unity can multiply these sizes by the child's local scale
        /// (childScaleWidth/Height), which this group lacks.
        /// </summary>
        void ChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            if (Controls(axis))
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            else
            {
                min = preferred = child.sizeDelta[axis];
                flexible = 0f;
            }
            if (Expands(axis))
                flexible = Mathf.Max(flexible, 1f);
        }

        internal override void CalculateLayout(int axis)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool alongOtherAxis = IsVertical ^ (axis == 1);
            float totalMinSize = pad, totalPreferredSize = pad, totalFlexibleSize = 0f;
            List<RectTransform> children = Children();
            for (int i = 0; i < children.Count; i++)
            {
                ChildSizes(children[i], axis, out float min, out float preferred, out float flexible);
                if (alongOtherAxis)
                {
                    totalMinSize = Mathf.Max(min + pad, totalMinSize);
                    totalPreferredSize = Mathf.Max(preferred + pad, totalPreferredSize);
                    totalFlexibleSize = Mathf.Max(flexible, totalFlexibleSize);
                }
                else
                {
                    float gap = i > 0 ? m_Spacing : 0f;
                    totalMinSize += min + gap;
                    totalPreferredSize += preferred + gap;
                    totalFlexibleSize += flexible;
                }
            }
            totalPreferredSize = Mathf.Max(totalMinSize, totalPreferredSize);
            Vector2 minV = totalMin, prefV = totalPreferred, flexV = totalFlexible;
            minV[axis] = totalMinSize;
            prefV[axis] = totalPreferredSize;
            flexV[axis] = totalFlexibleSize;
            totalMin = minV;
            totalPreferred = prefV;
            totalFlexible = flexV;
        }

        internal override void SetLayout(int axis)
        {
            float size = rectTransform.rect.size[axis];
            bool alongOtherAxis = IsVertical ^ (axis == 1);
            float start = axis == 0 ? padding.left : padding.top;
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            List<RectTransform> children = Children();
            if (alongOtherAxis)
            {
                float inner = size - pad;
                foreach (RectTransform child in children)
                {
                    ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                    float childSize = Mathf.Max(min, Mathf.Min(inner, flexible > 0f ? size : preferred));
                    if (!Controls(axis))
                        childSize = child.sizeDelta[axis];
                    float offset = start + (inner - childSize) * AlignmentOnAxis(axis);
                    SetChildAlongAxis(child, axis, offset, childSize);
                }
                return;
            }
            float pos = start;
            float minTotal = totalMin[axis], prefTotal = totalPreferred[axis], flexTotal = totalFlexible[axis];
            float itemFlexMultiplier = 0f, minMaxLerp = 0f;
            if (size > prefTotal && flexTotal > 0f)
                itemFlexMultiplier = (size - prefTotal) / flexTotal;
            if (prefTotal != minTotal)
                minMaxLerp = Mathf.Clamp01((size - minTotal) / (prefTotal - minTotal));
            if (flexTotal == 0f && size > prefTotal)
                pos = start + (size - prefTotal) * AlignmentOnAxis(axis);
            foreach (RectTransform child in children)
            {
                ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * itemFlexMultiplier;
                if (!Controls(axis))
                    childSize = child.sizeDelta[axis];
                SetChildAlongAxis(child, axis, pos, childSize);
                pos += childSize + m_Spacing;
            }
        }
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => true;
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => false;
    }

    /// <summary>Places children in cells of one size, row by row, up to a fixed column or row count when constrained.</summary>
    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        [SerializeField] Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Spacing = Vector2.zero;
        [SerializeField] Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] int m_ConstraintCount = 2;

        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public Constraint constraint { get => m_Constraint; set => m_Constraint = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }

        int Columns(int count)
        {
            if (count <= 0)
                return 1;
            if (m_Constraint == Constraint.FixedColumnCount)
                return m_ConstraintCount;
            if (m_Constraint == Constraint.FixedRowCount)
                return Mathf.CeilToInt(count / (float)m_ConstraintCount - 0.001f);
            float width = rectTransform.rect.width - padding.horizontal;
            return Mathf.Max(1, Mathf.FloorToInt((width + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
        }

        /// <summary>
        /// In Flexible mode the width here comes from the columns that fit the current width; Unity
        /// instead reports one cell as the minimum width and a column count near the square root of
        /// the child count as the preferred width.
        /// </summary>
        internal override void CalculateLayout(int axis)
        {
            int count = Children().Count;
            int columns = Mathf.Max(1, Columns(count));
            int lines = axis == 0 ? Mathf.Min(columns, Mathf.Max(1, count)) : Mathf.CeilToInt(count / (float)columns - 0.001f);
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            float size = pad + (m_CellSize[axis] + m_Spacing[axis]) * lines - m_Spacing[axis];
            Vector2 minV = totalMin, prefV = totalPreferred, flexV = totalFlexible;
            minV[axis] = size;
            prefV[axis] = size;
            flexV[axis] = 0f;
            totalMin = minV;
            totalPreferred = prefV;
            totalFlexible = flexV;
        }

        /// <summary>
        /// Cells always start at the top-left padding corner in child order, while Unity also
        /// honours startCorner, startAxis and childAlignment, which can move or centre the block.
        /// </summary>
        internal override void SetLayout(int axis)
        {
            List<RectTransform> children = Children();
            int columns = Mathf.Max(1, Columns(children.Count));
            for (int i = 0; i < children.Count; i++)
            {
                int line = axis == 0 ? i % columns : i / columns;
                float start = axis == 0 ? padding.left : padding.top;
                SetChildAlongAxis(children[i], axis, start + (m_CellSize[axis] + m_Spacing[axis]) * line, m_CellSize[axis]);
            }
        }
    }

    /// <summary>Sizes its own rect to its content's min or preferred size.</summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        [SerializeField] FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] FitMode m_VerticalFit = FitMode.Unconstrained;

        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }

        internal void Fit(int axis)
        {
            FitMode mode = axis == 0 ? m_HorizontalFit : m_VerticalFit;
            if (mode == FitMode.Unconstrained || !(transform is RectTransform rt))
                return;
            float size = mode == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    /// <summary>Reads the layout sizes of an object from its enabled layout elements (the highest priority that has an opinion wins; a larger value wins a tie).</summary>
    public static partial class LayoutUtility
    {
        static float Get(RectTransform rect, Func<ILayoutElement, float> property, float fallback)
        {
            if (rect == null)
                return 0f;
            float result = fallback;
            int priority = int.MinValue;
            foreach (Component c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement element) || (c is Behaviour b && !b.isActiveAndEnabled))
                    continue;
                float value = property(element);
                if (value < 0f)
                    continue;
                if (element.layoutPriority > priority)
                {
                    priority = element.layoutPriority;
                    result = value;
                }
                else if (element.layoutPriority == priority && value > result)
                    result = value;
            }
            return result;
        }

        public static float GetMinSize(RectTransform rect, int axis)
            => axis == 0 ? Get(rect, e => e.minWidth, 0f) : Get(rect, e => e.minHeight, 0f);

        public static float GetPreferredSize(RectTransform rect, int axis)
            => axis == 0
                ? Mathf.Max(GetMinSize(rect, 0), Get(rect, e => e.preferredWidth, 0f))
                : Mathf.Max(GetMinSize(rect, 1), Get(rect, e => e.preferredHeight, 0f));

        public static float GetFlexibleSize(RectTransform rect, int axis)
            => axis == 0 ? Get(rect, e => e.flexibleWidth, 0f) : Get(rect, e => e.flexibleHeight, 0f);
    }

    public static partial class LayoutRebuilder
    {
        /// <summary>
        /// Lays out the subtree at once, as the engine does per axis: widths are computed from the leaves up and
        /// applied from the root down, then heights the same way.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy)
                return;
            for (int axis = 0; axis < 2; axis++)
            {
                Calculate(layoutRoot, axis);
                Apply(layoutRoot, axis);
            }
        }

        /// <summary>
        /// Only LayoutGroup components compute sizes here, while Unity calls the calculate methods
        /// of every enabled layout element, such as Text or Image, and skips subtrees that have no
        /// layout components.
        /// </summary>
        static void Calculate(RectTransform rect, int axis)
        {
            foreach (Transform child in rect)
                if (child is RectTransform rt && child.gameObject.activeInHierarchy)
                    Calculate(rt, axis);
            foreach (LayoutGroup group in rect.GetComponents<LayoutGroup>())
                if (group.isActiveAndEnabled)
                    group.CalculateLayout(axis);
        }

        /// <summary>
        /// Every active descendant is visited here; Unity's control pass stops descending at a rect
        /// that has no enabled layout controller.
        /// </summary>
        static void Apply(RectTransform rect, int axis)
        {
            foreach (ContentSizeFitter fitter in rect.GetComponents<ContentSizeFitter>())
                if (fitter.isActiveAndEnabled)
                    fitter.Fit(axis);
            foreach (LayoutGroup group in rect.GetComponents<LayoutGroup>())
                if (group.isActiveAndEnabled)
                    group.SetLayout(axis);
            foreach (Transform child in rect)
                if (child is RectTransform rt && child.gameObject.activeInHierarchy)
                    Apply(rt, axis);
        }
    }
}
