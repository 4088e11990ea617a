// Stand-in for UnityEngine.UI Selectable, Navigation, ColorBlock, SpriteState, Button, Toggle, Slider, Scrollbar and InputField (Unity UI): pointer and selection events change state, clicks and value changes fire their events.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public partial struct Navigation : IEquatable<Navigation>
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };

        public bool Equals(Navigation other)
            => mode == other.mode && wrapAround == other.wrapAround && selectOnUp == other.selectOnUp
               && selectOnDown == other.selectOnDown && selectOnLeft == other.selectOnLeft && selectOnRight == other.selectOnRight;
    }

    [Serializable]
    public partial struct ColorBlock : IEquatable<ColorBlock>
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };

        public bool Equals(ColorBlock other)
            => normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor
               && selectedColor == other.selectedColor && disabledColor == other.disabledColor
               && colorMultiplier == other.colorMultiplier && fadeDuration == other.fadeDuration;
    }

    [Serializable]
    public partial struct SpriteState : IEquatable<SpriteState>
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }

        public bool Equals(SpriteState other)
            => highlightedSprite == other.highlightedSprite && pressedSprite == other.pressedSprite
               && selectedSprite == other.selectedSprite && disabledSprite == other.disabledSprite;
    }

    /// <summary>
    /// A control that can be hovered, pressed, selected and disabled. Each change of state shows on the target
    /// graphic as the transition says (colour tint on its renderer, or the state's sprite).
    /// </summary>
    [DisallowMultipleComponent]
    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        protected enum SelectionState { Normal = 0, Highlighted = 1, Pressed = 2, Selected = 3, Disabled = 4 }

        [SerializeField] Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] Transition m_Transition = Transition.ColorTint;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] SpriteState m_SpriteState;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;

        public Navigation navigation
        {
            get => m_Navigation;
            set => m_Navigation = value;
        }

        public Transition transition
        {
            get => m_Transition;
            set
            {
                m_Transition = value;
                ShowState();
            }
        }

        public ColorBlock colors
        {
            get => m_Colors;
            set
            {
                m_Colors = value;
                ShowState();
            }
        }

        public SpriteState spriteState
        {
            get => m_SpriteState;
            set
            {
                m_SpriteState = value;
                ShowState();
            }
        }

        public Graphic targetGraphic
        {
            get => m_TargetGraphic;
            set
            {
                m_TargetGraphic = value;
                ShowState();
            }
        }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value)
                    return;
                m_Interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject
                    && !EventSystem.current.alreadySelecting)
                    EventSystem.current.SetSelectedGameObject(null);
                ShowState();
            }
        }

        // Read by name (non-public) as in the engine.
        bool isPointerInside { get; set; }
        bool isPointerDown { get; set; }
        bool hasSelection { get; set; }

        /// <summary>Interactable, and no CanvasGroup above forbids it.</summary>
        public virtual bool IsInteractable() => m_Interactable && CanvasGroup.AllowsInteraction(transform);

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable())
                    return SelectionState.Disabled;
                if (isPointerDown)
                    return SelectionState.Pressed;
                if (hasSelection)
                    return SelectionState.Selected;
                if (isPointerInside)
                    return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        protected virtual void Awake()
        {
            if (m_TargetGraphic == null)
                m_TargetGraphic = GetComponent<Graphic>();
        }

        protected virtual void OnEnable() => ShowState();

        protected virtual void OnDisable()
        {
            isPointerInside = isPointerDown = hasSelection = false;
            ShowState();
        }

        /// <summary>Shows the current state on the target graphic.</summary>
        void ShowState()
        {
            if (!Object.IsAlive(this) || gameObject == null)
                return;
            SelectionState state = currentSelectionState;
            Graphic target = m_TargetGraphic;
            if (target == null)
                return;
            Image targetImage = target as Image;
            if (targetImage != null)
                targetImage.swapSprite = null;
            switch (m_Transition)
            {
                case Transition.ColorTint:
                    Color tint = state switch
                    {
                        SelectionState.Highlighted => m_Colors.highlightedColor,
                        SelectionState.Pressed => m_Colors.pressedColor,
                        SelectionState.Selected => m_Colors.selectedColor,
                        SelectionState.Disabled => m_Colors.disabledColor,
                        _ => m_Colors.normalColor
                    };
                    // Sets the tint at once and never reads fadeDuration. Unity's Selectable
                    // instead cross-fades the target graphic's colour over fadeDuration.
                    target.canvasRenderer.SetColor(tint * m_Colors.colorMultiplier);
                    break;
                case Transition.SpriteSwap:
                    if (targetImage != null)
                        targetImage.swapSprite = state switch
                        {
                            SelectionState.Highlighted => m_SpriteState.highlightedSprite,
                            SelectionState.Pressed => m_SpriteState.pressedSprite,
                            SelectionState.Selected => m_SpriteState.selectedSprite,
                            SelectionState.Disabled => m_SpriteState.disabledSprite,
                            _ => null
                        };
                    // Transition.Animation, like None, leaves the target unchanged in this stub.
                    // Unity's Selectable fires the animator trigger named for the new state.
                    break;
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            ShowState();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            isPointerDown = false;
            ShowState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
            ShowState();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
            ShowState();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
            ShowState();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
            ShowState();
        }
    }

    /// <summary>A button: a left click (or submit) on an active, interactable button invokes onClick.</summary>
    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public partial class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
            set => m_OnClick = value;
        }

        void Press()
        {
            if (!IsActive() || !IsInteractable())
                return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            Press();
        }
    }

    /// <summary>An on/off switch: a click flips isOn; the graphic shows only while on.</summary>
    public partial class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public partial class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        [SerializeField] Graphic m_Graphic;
        [SerializeField] ToggleEvent m_OnValueChanged = new ToggleEvent();

        public Graphic graphic
        {
            get => m_Graphic;
            set
            {
                m_Graphic = value;
                ShowMark();
            }
        }

        public ToggleEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        public bool isOn
        {
            get => m_IsOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (m_IsOn == value)
                return;
            m_IsOn = value;
            ShowMark();
            if (notify && IsActive())
                m_OnValueChanged.Invoke(m_IsOn);
        }

        void ShowMark()
        {
            if (m_Graphic != null && Object.IsAlive(m_Graphic))
                m_Graphic.canvasRenderer.SetAlpha(m_IsOn ? 1f : 0f);
        }

        void InternalToggle()
        {
            if (!IsActive() || !IsInteractable())
                return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            InternalToggle();
        }
    }

    /// <summary>A value between minValue and maxValue; pressing or dragging over the handle's area sets it from the pointer.</summary>
    public partial class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        [Serializable]
        public partial class SliderEvent : UnityEvent<float> { }

        [SerializeField] RectTransform m_HandleRect;
        [SerializeField] RectTransform m_FillRect;
        [SerializeField] Direction m_Direction = Direction.LeftToRight;
        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform handleRect
        {
            get => m_HandleRect;
            set
            {
                m_HandleRect = value;
                ShowValue();
            }
        }

        public Direction direction
        {
            get => m_Direction;
            set
            {
                m_Direction = value;
                ShowValue();
            }
        }

        public float minValue
        {
            get => m_MinValue;
            set
            {
                m_MinValue = value;
                // Set returns before ShowValue when the clamped value has not changed, so changing
                // the range leaves the handle where it was. For example, with value 0.5 and
                // maxValue raised from 1 to 2, the normalized value becomes 0.25 but the handle
                // stays at half. Unity's Slider redraws after minValue, maxValue or wholeNumbers
                // change, even when the value itself is kept.
                Set(m_Value, true);
            }
        }

        public float maxValue
        {
            get => m_MaxValue;
            set
            {
                m_MaxValue = value;
                Set(m_Value, true);
            }
        }

        public bool wholeNumbers
        {
            get => m_WholeNumbers;
            set
            {
                m_WholeNumbers = value;
                Set(m_Value, true);
            }
        }

        public SliderEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        public virtual float value
        {
            get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value;
            set => Set(value, true);
        }

        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        float Clamp(float input)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input, bool sendCallback)
        {
            float newValue = Clamp(input);
            if (m_Value == newValue)
                return;
            m_Value = newValue;
            ShowValue();
            if (sendCallback)
                m_OnValueChanged.Invoke(newValue);
        }

        int Axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;

        bool Reversed => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        /// <summary>Places the handle (and the fill's end) at the value along the slider's axis.</summary>
        void ShowValue()
        {
            float n = normalizedValue;
            if (Reversed)
                n = 1f - n;
            int axis = Axis;
            if (m_FillRect != null && Object.IsAlive(m_FillRect))
            {
                Vector2 min = m_FillRect.anchorMin, max = m_FillRect.anchorMax;
                min[axis] = 0f;
                max[axis] = n;
                if (Reversed)
                {
                    min[axis] = n;
                    max[axis] = 1f;
                }
                m_FillRect.anchorMin = min;
                m_FillRect.anchorMax = max;
            }
            if (m_HandleRect != null && Object.IsAlive(m_HandleRect))
            {
                Vector2 min = m_HandleRect.anchorMin, max = m_HandleRect.anchorMax;
                min[axis] = n;
                max[axis] = n;
                m_HandleRect.anchorMin = min;
                m_HandleRect.anchorMax = max;
            }
        }

        /// <summary>Sets the value from a screen point over the handle's area (else the slider's own rect).</summary>
        void UpdateDrag(PointerEventData eventData)
        {
            RectTransform area = m_HandleRect != null && m_HandleRect.parent is RectTransform parent ? parent : transform as RectTransform;
            if (area == null)
                return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out Vector2 local))
                return;
            Rect r = area.rect;
            int axis = Axis;
            float size = r.size[axis];
            if (size <= 0f)
                return;
            float n = Mathf.Clamp01((local[axis] - r.min[axis]) / size);
            normalizedValue = Reversed ? 1f - n : n;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            base.OnPointerDown(eventData);
            // The value always jumps to the pointer, even when the press lands on the handle.
            // Unity's Slider leaves the value alone in that case and records the grab offset for
            // the drag that follows.
            if (IsActive() && IsInteractable())
                UpdateDrag(eventData);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
                return;
            UpdateDrag(eventData);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }

    /// <summary>A scroll position between 0 and 1 with a handle of a given size.</summary>
    public partial class Scrollbar : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        [Serializable]
        public partial class ScrollEvent : UnityEvent<float> { }

        [SerializeField] RectTransform m_HandleRect;
        [SerializeField] Direction m_Direction = Direction.LeftToRight;
        [SerializeField] float m_Value;
        [SerializeField] float m_Size = 0.2f;
        [SerializeField] ScrollEvent m_OnValueChanged = new ScrollEvent();

        public RectTransform handleRect
        {
            get => m_HandleRect;
            set => m_HandleRect = value;
        }

        public Direction direction
        {
            get => m_Direction;
            set => m_Direction = value;
        }

        public float size
        {
            get => m_Size;
            set => m_Size = Mathf.Clamp01(value);
        }

        public ScrollEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        public float value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool sendCallback)
        {
            float before = m_Value;
            m_Value = Mathf.Clamp01(input);
            if (before == m_Value)
                return;
            // Neither Set nor the size and handleRect setters touch the handle's anchors, so the
            // handle never moves. Unity's Scrollbar repositions and resizes its handle whenever
            // value or size changes.
            if (sendCallback)
                m_OnValueChanged.Invoke(value);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
                return;
            if (!(transform is RectTransform area)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out Vector2 local))
                return;
            Rect r = area.rect;
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            float room = r.size[axis] * (1f - m_Size);
            if (room <= 0f)
                return;
            // Measures against the scrollbar's own rect with the handle centred on the pointer.
            // Unity's Scrollbar measures in the handle's parent rect and keeps the offset at which
            // the handle was grabbed.
            float n = Mathf.Clamp01((local[axis] - r.min[axis] - r.size[axis] * m_Size * 0.5f) / room);
            value = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom ? 1f - n : n;
        }
    }

    /// <summary>The legacy text field: text, focus and its change events.</summary>
    public partial class InputField : Selectable
    {
        [Serializable]
        public partial class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public partial class SubmitEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [NonSerialized] bool focused;

        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? "";
                if (v == m_Text)
                    return;
                // Stores the text as given, apart from null becoming empty. Unity's InputField
                // also cuts it to characterLimit, applies its content validation and strips line
                // breaks from single-line fields before storing it.
                m_Text = v;
                m_OnValueChanged.Invoke(m_Text);
            }
        }

        public void DeactivateInputField()
        {
            if (!focused)
                return;
            focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }
    }
}
