// Stand-in for UnityEngine.EventSystems (Unity UI): the current EventSystem and its selection, the pointer fed by the host (Click, Drag, Scroll, PointerEnter, PointerExit), event data, the handler interfaces and ExecuteEvents.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components: a MonoBehaviour that reports whether it is active.</summary>
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    /// <summary>
    /// The scene's event system. The one enabled last is <see cref="current"/>; it holds the selected object and
    /// tells the old and new selection through <see cref="IDeselectHandler"/> and <see cref="ISelectHandler"/>.
    /// </summary>
    public partial class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        /// <summary>The engine's default drag threshold in pixels.</summary>
        const int DragThreshold = 10;
        GameObject selected;
        bool selecting;

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[systems.Count - 1] : null;
            set
            {
                if (value == null)
                    return;
                systems.Remove(value);
                systems.Add(value);
            }
        }

        public GameObject currentSelectedGameObject => selected;

        public bool alreadySelecting => selecting;

        protected virtual void OnEnable()
        {
            systems.Remove(this);
            systems.Add(this);
        }

        protected virtual void OnDisable()
        {
            systems.Remove(this);
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (selecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            selecting = true;
            try
            {
                if (selected == this.selected)
                    return;
                ExecuteEvents.Execute(this.selected, pointer, ExecuteEvents.deselectHandler);
                this.selected = selected;
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                selecting = false;
            }
        }

        // ---- host feed: the mouse over the UI, delivered as the input module does ---------

        /// <summary>A left click at <paramref name="position"/> on an object: a press and release without moving.</summary>
        public void Click(GameObject target, Vector2 position = default) => Drag(target, null, position);

        /// <summary>
        /// A left press on <paramref name="target"/> at the first point of <paramref name="path"/>, a move to each next
        /// point over <paramref name="over"/> (the target when null) and the release at the last. As the input module
        /// does: the press deselects the selection unless the pressed object is it, goes to the first pointer-down
        /// handler up from the target, and offers a potential drag to the first drag handler up from it; the first move
        /// past the drag threshold begins the drag (a press elsewhere is let go and can no longer click), and each move
        /// from then on drags; the release lets go of the press, clicks when still eligible and over the same click
        /// handler, and ends the drag.
        /// </summary>
        public void Drag(GameObject target, GameObject over, params Vector2[] path)
        {
            var data = new PointerEventData(this) { button = PointerEventData.InputButton.Left, position = path[0], pressPosition = path[0], eligibleForClick = true, pointerCurrentRaycast = new RaycastResult { gameObject = target } };
            if (ExecuteEvents.GetEventHandler<ISelectHandler>(target) != selected)
                SetSelectedGameObject(null, data);
            GameObject click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            GameObject pressed = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler) ?? click;
            GameObject drag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
            ExecuteEvents.Execute(drag, data, ExecuteEvents.initializePotentialDrag);

            over ??= target;
            for (int i = 1; i < path.Length; i++)
            {
                data.delta = path[i] - data.position;
                data.position = path[i];
                data.pointerCurrentRaycast = new RaycastResult { gameObject = over };
                if (drag == null || data.delta == Vector2.zero)
                    continue;
                if (!data.dragging && (!data.useDragThreshold || (data.position - data.pressPosition).sqrMagnitude >= DragThreshold * DragThreshold))
                {
                    ExecuteEvents.Execute(drag, data, ExecuteEvents.beginDragHandler);
                    data.dragging = true;
                }
                if (!data.dragging)
                    continue;
                if (pressed != drag)
                {
                    ExecuteEvents.Execute(pressed, data, ExecuteEvents.pointerUpHandler);
                    data.eligibleForClick = false;
                    pressed = null;
                }
                ExecuteEvents.Execute(drag, data, ExecuteEvents.dragHandler);
            }

            ExecuteEvents.Execute(pressed, data, ExecuteEvents.pointerUpHandler);
            if (data.eligibleForClick && click == ExecuteEvents.GetEventHandler<IPointerClickHandler>(over))
                ExecuteEvents.Execute(click, data, ExecuteEvents.pointerClickHandler);
            if (data.dragging)
                ExecuteEvents.Execute(drag, data, ExecuteEvents.endDragHandler);
        }

        /// <summary>The wheel turns by <paramref name="delta"/> over an object: the first object up from it that handles scrolling gets it.</summary>
        public void Scroll(GameObject target, Vector2 delta, Vector2 position = default)
        {
            var data = new PointerEventData(this) { scrollDelta = delta, position = position, pointerCurrentRaycast = new RaycastResult { gameObject = target } };
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.scrollHandler);
        }

        /// <summary>The pointer moves onto an object: it and every object above it are entered.</summary>
        public void PointerEnter(GameObject target) => Hover(target, ExecuteEvents.pointerEnterHandler);

        /// <summary>The pointer leaves an object: it and every object above it are exited.</summary>
        public void PointerExit(GameObject target) => Hover(target, ExecuteEvents.pointerExitHandler);

        void Hover<T>(GameObject target, ExecuteEvents.EventFunction<T> function) where T : IEventSystemHandler
        {
            var data = new PointerEventData(this);
            for (Transform t = target.transform; t != null; t = t.parent)
                ExecuteEvents.Execute(t.gameObject, data, function);
        }
    }

    public partial class BaseEventData
    {
        readonly EventSystem eventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }
    }

    /// <summary>A move of the keys or the pad's stick, sent to the selected object.</summary>
    public partial class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    /// <summary>What a raycast hit: only the object is kept.</summary>
    public partial struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
            eligibleForClick = false;
            pointerId = -1;
            useDragThreshold = true;
        }

        public int pointerId { get; set; }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool dragging { get; set; }
        public bool useDragThreshold { get; set; }
        public bool eligibleForClick { get; set; }
        public Camera pressEventCamera { get; set; }
        public Camera enterEventCamera { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { }

    /// <summary>Sends an event to the handlers on an object (or the first object up the hierarchy that has one).</summary>
    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, d) => h.OnInitializePotentialDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll(ValidateEventData<PointerEventData>(d));
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (data is T typed)
                return typed;
            throw new ArgumentException("Invalid type: " + (data?.GetType().Name ?? "null") + " passed to event expecting " + typeof(T).Name);
        }

        static void Handlers<T>(GameObject target, List<T> results) where T : IEventSystemHandler
        {
            results.Clear();
            if (target == null || !target.activeInHierarchy)
                return;
            foreach (Component c in target.GetComponents<Component>())
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled))
                    results.Add(handler);
        }

        /// <summary>Calls every enabled handler of the kind on the object; true when there was one.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = new List<T>();
            Handlers(target, handlers);
            foreach (T handler in handlers)
            {
                try
                {
                    functor(handler, eventData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }

        /// <summary>The first object up from the root (itself included) with an enabled handler of the kind.</summary>
        internal static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            var handlers = new List<T>();
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
            {
                Handlers(t.gameObject, handlers);
                if (handlers.Count > 0)
                    return t.gameObject;
            }
            return null;
        }

        /// <summary>Walks up from the object to the first one that handles the event, runs it there and returns that object.</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            Execute(handler, eventData, callbackFunction);
            return handler;
        }
    }
}
