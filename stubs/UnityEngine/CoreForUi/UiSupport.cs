// Stand-in for UnityEngine.Camera, Animator, RectTransformUtility, RectOffset, TextAnchor, Bounds, GUI and GUILayout (Unity engine): cameras map world and screen orthographically, animators run declared states on the frame time, IMGUI draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2,
        MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    /// <summary>Padding in whole units.</summary>
    [Serializable]
    public partial class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    /// <summary>An axis-aligned box.</summary>
    public partial struct Bounds : IEquatable<Bounds>
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size
        {
            get => extents * 2f;
            set => extents = value * 0.5f;
        }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public bool Equals(Bounds other) => center == other.center && extents == other.extents;
        public override bool Equals(object other) => other is Bounds b && Equals(b);
        public override int GetHashCode() => center.GetHashCode() ^ (extents.GetHashCode() << 2);
    }

    /// <summary>
    /// A camera looking down -z with an orthographic view of <see cref="orthographicSize"/> world units above and
    /// below its position; the screen is <see cref="Screen"/>'s size.
    /// </summary>
    public sealed partial class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;

        float PixelsPerUnit => orthographicSize > 0f ? Screen.height / (2f * orthographicSize) : 1f;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 at = transform.position;
            float k = PixelsPerUnit;
            return new Vector3((position.x - at.x) * k + Screen.width * 0.5f, (position.y - at.y) * k + Screen.height * 0.5f, position.z - at.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 at = transform.position;
            float k = PixelsPerUnit;
            return new Vector3((position.x - Screen.width * 0.5f) / k + at.x, (position.y - Screen.height * 0.5f) / k + at.y, position.z + at.z);
        }
    }

    public partial struct AnimatorStateInfo
    {
        internal string stateName;
        internal string stateTag;
        internal float stateLength;
        internal float stateTime;

        public float length => stateLength;

        /// <summary>Time in the state in loops of its length: 0.5 is half way through, 1 the end of the first pass.</summary>
        public float normalizedTime => stateTime;

        public bool IsTag(string tag) => tag != null && tag == stateTag;
    }

    /// <summary>
    /// An animator without a controller asset: its states are declared with <see cref="AddState"/> (name, tag,
    /// length and the state that follows when it ends); it starts in the first one and advances by the frame's
    /// Time.deltaTime while it runs.
    /// </summary>
    public sealed partial class Animator : Behaviour
    {
        [Serializable]
        sealed class State
        {
            public string Name;
            public string Tag;
            public float Length;
            public string Next;
        }

        readonly List<State> states = new List<State>();
        int current;
        float stateTime;

        public void AddState(string name, string tag, float length, string next = null)
            => states.Add(new State { Name = name, Tag = tag ?? "", Length = Mathf.Max(0f, length), Next = next });

        void Update()
        {
            if (states.Count == 0)
                return;
            stateTime += Time.deltaTime;
            // A finished state hands over to the next one, keeping the time past its end.
            while (true)
            {
                State state = states[current];
                int next = states.FindIndex(s => s.Name == state.Next);
                if (next < 0 || state.Length <= 0f || stateTime < state.Length)
                    break;
                stateTime -= state.Length;
                current = next;
            }
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (states.Count == 0)
                return default;
            State state = states[current];
            return new AnimatorStateInfo
            {
                stateName = state.Name,
                stateTag = state.Tag,
                stateLength = state.Length,
                stateTime = state.Length > 0f ? stateTime / state.Length : 0f
            };
        }
    }

    public static partial class RectTransformUtility
    {
        static Vector2 ToScreen(Camera cam, Vector3 worldPoint)
        {
            if (cam == null)
                return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }

        /// <summary>Screen position of a world point: with no camera (an overlay canvas) world units are screen pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => ToScreen(cam, worldPoint);

        /// <summary>The world point under a screen point on the plane of the rect (here always found).</summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null)
                return false;
            float z = rect.position.z;
            if (cam == null)
                worldPoint = new Vector3(screenPoint.x, screenPoint.y, z);
            else
            {
                Vector3 w = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
                worldPoint = new Vector3(w.x, w.y, z);
            }
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world))
                return false;
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }

    /// <summary>Immediate-mode GUI state: colours and the group/area nesting; nothing is drawn.</summary>
    public static partial class GUI
    {
        internal static readonly Stack<Rect> clips = new Stack<Rect>();

        public static Color color { get; set; } = Color.white;

        public static Color backgroundColor { get; set; } = Color.white;

        public static Color contentColor { get; set; } = Color.white;

        public static void BeginGroup(Rect position) => clips.Push(position);

        public static void EndGroup()
        {
            if (clips.Count == 0)
            {
                Debug.LogError("GUI Error: You are popping more GUIClips than you are pushing. Make sure they are balanced.");
                return;
            }
            clips.Pop();
        }
    }

    public static partial class GUILayout
    {
        static readonly Stack<Rect> areas = new Stack<Rect>();

        public static void BeginArea(Rect screenRect) => areas.Push(screenRect);

        public static void EndArea()
        {
            if (areas.Count == 0)
            {
                Debug.LogError("GUILayout: Mismatched EndArea.");
                return;
            }
            areas.Pop();
        }
    }
}
