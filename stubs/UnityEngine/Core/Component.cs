// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity engine core): lifecycle messages Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        GameObject owner;

        internal void AttachTo(GameObject go) => owner = go;

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        internal override string GetObjectName() => owner != null ? owner.GetObjectName() : base.GetObjectName();

        internal override void SetObjectName(string value)
        {
            if (owner != null)
                owner.SetObjectName(value);
            else
                base.SetObjectName(value);
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => owner.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => owner.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            if (this is Transform)
            {
                // The engine refuses to remove a Transform on its own; it goes with its GameObject.
                Debug.LogError("Can't destroy Transform component of '" + name + "'. Destroy the GameObject instead.");
                return;
            }
            if (this is Behaviour b)
                b.Teardown();
            owner?.RemoveComponent(this);
            MarkDestroyed();
        }
    }

    public partial class Behaviour : Component
    {
        bool enabledFlag = true;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
        [NonSerialized] internal bool running;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value)
                    return;
                enabledFlag = value;
                Sync();
            }
        }

        public bool isActiveAndEnabled => Object.IsAlive(this) && running;

        /// <summary>Brings the lifecycle in line with the object's state: Awake once the object is active, then OnEnable/OnDisable as it runs or stops.</summary>
        internal void Sync()
        {
            if (destroyed || gameObject == null)
                return;
            bool activeObject = gameObject.activeInHierarchy;
            if (activeObject && !awoken)
            {
                awoken = true;
                EngineLoop.Register(this);
                MessageCache.Call(this, "Awake");
                if (destroyed || gameObject == null)
                    return;
                activeObject = gameObject.activeInHierarchy;
            }
            bool shouldRun = activeObject && enabledFlag && awoken;
            if (shouldRun && !running)
            {
                running = true;
                MessageCache.Call(this, "OnEnable");
            }
            else if (!shouldRun && running)
            {
                running = false;
                MessageCache.Call(this, "OnDisable");
            }
        }

        internal static void SyncTree(GameObject root)
        {
            var behaviours = new List<Behaviour>();
            foreach (GameObject go in GameObject.Walk(root, true))
                foreach (Component c in go.components)
                    if (c is Behaviour b)
                        behaviours.Add(b);
            foreach (Behaviour b in behaviours)
                b.Sync();
        }

        internal void Teardown()
        {
            if (running)
            {
                running = false;
                MessageCache.Call(this, "OnDisable");
            }
            if (awoken)
                MessageCache.Call(this, "OnDestroy");
            EngineLoop.Unregister(this);
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
    }

    /// <summary>Finds and calls the engine's message methods (Awake, Update, ...) whatever their access.</summary>
    internal static partial class MessageCache
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> cache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int parameterCount)
        {
            var key = (type, name, parameterCount);
            lock (cache)
            {
                if (cache.TryGetValue(key, out MethodInfo found))
                    return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethodDefinition)
                        {
                            found = m;
                            break;
                        }
                    }
                    if (found != null)
                        break;
                }
                cache[key] = found;
                return found;
            }
        }

        /// <summary>Calls a message; an exception is logged as the engine does and does not stop the frame.</summary>
        internal static void Call(Behaviour target, string name)
        {
            MethodInfo m = Find(target.GetType(), name, 0);
            if (m == null)
                return;
            try
            {
                object result = m.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb && name == "Start")
                    EngineLoop.StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                EngineLoop.ReportException(e.InnerException ?? e, target);
            }
        }

        internal static bool Send(MonoBehaviour target, string name, object value)
        {
            MethodInfo m = Find(target.GetType(), name, 1);
            object[] args = null;
            if (m != null)
                args = new[] { value };
            else
                m = Find(target.GetType(), name, 0);
            if (m == null)
                return false;
            try
            {
                m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                EngineLoop.ReportException(e.InnerException ?? e, target);
            }
            return true;
        }
    }

    /// <summary>
    /// Copies a component's state into its clone the way the engine's serializer does: for scripts, public and
    /// [SerializeField] fields; for the engine's own components, every field that is not [NonSerialized].
    /// References into the cloned hierarchy are pointed at the copies; lists, arrays and [Serializable] classes are copied.
    /// </summary>
    internal static partial class ComponentCopier
    {
        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            Assembly engine = typeof(Object).Assembly;
            for (Type t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                bool engineType = t.Assembly == engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Copies(f, engineType))
                        continue;
                    object value = f.GetValue(from);
                    if (!TryCopy(value, map, engineType, 0, out object copy))
                        continue;
                    f.SetValue(to, copy);
                }
            }
        }

        static bool Copies(FieldInfo f, bool engineType)
        {
            if (f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false))
                return false;
            if (f.IsInitOnly && !engineType)
                return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType))
                return false;
            return engineType || f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        static bool TryCopy(object value, Dictionary<Object, Object> map, bool engineType, int depth, out object copy)
        {
            copy = null;
            // Null is copied as null for every field here. Unity's serializer instead turns null
            // strings, arrays, lists and [Serializable] class fields into empty or
            // default-constructed values in the clone.
            if (value == null)
                return true;
            if (value is Object o)
            {
                copy = map.TryGetValue(o, out Object mapped) ? mapped : o;
                return true;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal)
            {
                copy = value;
                return true;
            }
            if (depth > 8 || value is Delegate)
                return false;
            if (type.IsValueType)
            {
                copy = value;
                return true;
            }
            if (value is Array array)
            {
                Type element = type.GetElementType();
                Array result = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (TryCopy(array.GetValue(i), map, engineType, depth + 1, out object item))
                        result.SetValue(item, i);
                copy = result;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var source = (IList)value;
                var result = (IList)Activator.CreateInstance(type);
                foreach (object item in source)
                    if (TryCopy(item, map, engineType, depth + 1, out object itemCopy))
                        result.Add(itemCopy);
                copy = result;
                return true;
            }
            if (type.Assembly == typeof(object).Assembly)
                return false; // dictionaries, hash sets and the like are not serialized
            if (!type.IsDefined(typeof(SerializableAttribute), false))
                return false;
            object clone;
            try
            {
                clone = Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                clone = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            }
            bool engineClass = type.Assembly == typeof(Object).Assembly;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Copies(f, engineClass))
                        continue;
                    if (TryCopy(f.GetValue(value), map, engineClass, depth + 1, out object fieldCopy))
                        f.SetValue(clone, fieldCopy);
                }
            copy = clone;
            return true;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal bool done;
    }

    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float waitUntil = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public float waitTime { get; set; }
        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f)
                    waitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < waitUntil;
                if (!wait)
                    waitUntil = -1f;
                return wait;
            }
        }
        public override void Reset() { waitUntil = -1f; }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
}
