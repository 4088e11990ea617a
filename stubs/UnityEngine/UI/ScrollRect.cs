// Stand-in for UnityEngine.UI.ScrollRect (Unity UI): moves its content inside the viewport on scroll, keeps it in bounds and reports the normalized position.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// A scroll view. The content's bounds are measured in the viewport's space; the normalized position is 0 at the
    /// bottom/left end and 1 at the top/right end. The wheel moves the content by scrollDelta times the sensitivity,
    /// clamped to the content (no inertia or elastic spring in this stand-in).
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }

        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        [Serializable]
        public partial class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] float m_ScrollSensitivity = 1f;
        /// <summary>
        /// Only a vertical scrollbar is supported here; Unity's ScrollRect also has a horizontal
        /// scrollbar with its own visibility setting.
        /// </summary>
        [SerializeField] Scrollbar m_VerticalScrollbar;
        [SerializeField] ScrollbarVisibility m_VerticalScrollbarVisibility = ScrollbarVisibility.Permanent;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        [NonSerialized] Vector2 m_Velocity;

        public RectTransform content
        {
            get => m_Content;
            set => m_Content = value;
        }

        public RectTransform viewport
        {
            get => m_Viewport;
            set => m_Viewport = value;
        }

        public bool horizontal
        {
            get => m_Horizontal;
            set => m_Horizontal = value;
        }

        public bool vertical
        {
            get => m_Vertical;
            set => m_Vertical = value;
        }

        public MovementType movementType
        {
            get => m_MovementType;
            set => m_MovementType = value;
        }

        public float scrollSensitivity
        {
            get => m_ScrollSensitivity;
            set => m_ScrollSensitivity = value;
        }

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set
            {
                if (m_VerticalScrollbar != null)
                    m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                m_VerticalScrollbar = value;
                if (m_VerticalScrollbar != null)
                    m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        public ScrollbarVisibility verticalScrollbarVisibility
        {
            get => m_VerticalScrollbarVisibility;
            set => m_VerticalScrollbarVisibility = value;
        }

        public ScrollRectEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

        public void StopMovement() => m_Velocity = Vector2.zero;

        /// <summary>The content's rect in the viewport's space.</summary>
        Rect ContentBounds()
        {
            RectTransform view = viewRect;
            if (m_Content == null || view == null)
                return default;
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            Vector3 a = view.InverseTransformPoint(corners[0]);
            Vector3 b = view.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        float Normalized(int axis)
        {
            RectTransform view = viewRect;
            if (m_Content == null || view == null)
                return 0f;
            Rect content = ContentBounds();
            Rect viewBounds = view.rect;
            float room = content.size[axis] - viewBounds.size[axis];
            if (room <= 0f)
                return viewBounds.min[axis] > content.min[axis] ? 1f : 0f;
            return (viewBounds.min[axis] - content.min[axis]) / room;
        }

        void SetNormalized(float value, int axis)
        {
            RectTransform view = viewRect;
            if (m_Content == null || view == null)
                return;
            Rect content = ContentBounds();
            Rect viewBounds = view.rect;
            float room = content.size[axis] - viewBounds.size[axis];
            float wantedMin = viewBounds.min[axis] - value * room;
            float offset = wantedMin - content.min[axis];
            if (Mathf.Abs(offset) < 0.0001f)
                return;
            Vector2 position = m_Content.anchoredPosition;
            position[axis] += offset;
            MoveContent(position);
        }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set
            {
                SetNormalized(value.x, 0);
                SetNormalized(value.y, 1);
            }
        }

        public float horizontalNormalizedPosition
        {
            get => Normalized(0);
            set => SetNormalized(value, 0);
        }

        public float verticalNormalizedPosition
        {
            get => Normalized(1);
            set => SetNormalized(value, 1);
        }

        void SetVerticalNormalizedPosition(float value) => SetNormalized(value, 1);

        void MoveContent(Vector2 position)
        {
            if (m_Content.anchoredPosition == position)
                return;
            m_Content.anchoredPosition = position;
            Vector2 normalized = normalizedPosition;
            if (m_VerticalScrollbar != null)
                m_VerticalScrollbar.SetValueWithoutNotify(normalized.y);
            // The event fires at once on every move, while Unity fires onValueChanged from
            // LateUpdate, once per frame, when the bounds or position have changed.
            m_OnValueChanged.Invoke(normalized);
        }

        /// <summary>How far the content must move so that it covers the view (or sits at its start when smaller).</summary>
        float Correction(Rect content, Rect view, int axis)
        {
            // Content smaller than the view is pinned to the view's top/right edge whatever its
            // pivot, while Unity places it by the content's pivot.
            if (content.size[axis] <= view.size[axis])
                return view.max[axis] - content.max[axis];
            if (content.min[axis] > view.min[axis])
                return view.min[axis] - content.min[axis];
            if (content.max[axis] < view.max[axis])
                return view.max[axis] - content.max[axis];
            return 0f;
        }

        /// <summary>Keeps the vertical scrollbar in line: its handle size and value, and (auto-hide) shown only while the content overflows.</summary>
        protected virtual void LateUpdate()
        {
            if (m_VerticalScrollbar == null || m_Content == null || viewRect == null)
                return;
            Rect content = ContentBounds();
            Rect view = viewRect.rect;
            bool overflows = content.height > view.height + 0.01f;
            // AutoHideAndExpandViewport acts like AutoHide here, while Unity also widens the
            // viewport into the hidden scrollbar's space.
            if (m_VerticalScrollbarVisibility != ScrollbarVisibility.Permanent && m_VerticalScrollbar.gameObject.activeSelf != overflows)
                m_VerticalScrollbar.gameObject.SetActive(overflows);
            m_VerticalScrollbar.size = content.height > 0f ? Mathf.Clamp01(view.height / content.height) : 1f;
            m_VerticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null)
                return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                    delta.y = delta.x;
                delta.x = 0f;
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
                    delta.x = delta.y;
                delta.y = 0f;
            }
            Vector2 before = m_Content.anchoredPosition;
            Vector2 position = before + delta * m_ScrollSensitivity;
            if (m_MovementType != MovementType.Unrestricted)
            {
                m_Content.anchoredPosition = position;
                Rect content = ContentBounds();
                Rect view = viewRect.rect;
                position.x += m_Horizontal ? Correction(content, view, 0) : 0f;
                position.y += m_Vertical ? Correction(content, view, 1) : 0f;
                m_Content.anchoredPosition = before;
            }
            MoveContent(position);
        }
    }
}
