// Stand-in for UnityEngine.Object (Unity engine core): names, live-object registry, Destroy (deferred to the end of the frame, runs OnDestroy), Instantiate (clones a GameObject hierarchy).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public partial class Object
    {
        static int nextInstanceId = 1;
        static readonly List<Object> live = new List<Object>();

        int instanceId;
        string objectName = "";
        internal bool destroyed;
        internal bool destroyQueued;
        internal bool dontDestroyOnLoad;

        public Object()
        {
            instanceId = nextInstanceId++;
            lock (live)
                live.Add(this);
        }

        public string name
        {
            get { ThrowIfDestroyed(); return GetObjectName(); }
            set { ThrowIfDestroyed(); SetObjectName(value ?? ""); }
        }

        internal virtual string GetObjectName() => objectName;

        internal virtual void SetObjectName(string value) => objectName = value;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other is Object o)
                return this == o;
            return other == null && !IsAlive(this);
        }

        public override string ToString()
            => IsAlive(this) ? GetObjectName() + " (" + GetType().FullName + ")" : "null";

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        void ThrowIfDestroyed()
        {
            if (destroyed)
                throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = IsAlive(x), yAlive = IsAlive(y);
            if (!xAlive && !yAlive)
                return true;
            if (!xAlive || !yAlive)
                return false;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        // ---- lifetime ----------------------------------------------------------------

        /// <summary>Destroys the object at the end of the current frame (the next frame when called between frames), as the engine does.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj) || obj.destroyQueued)
                return;
            obj.destroyQueued = true;
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj))
                return;
            // The allowDestroyingAssets argument is ignored here, so any live object is torn down.
            // Unity refuses to destroy assets unless that argument is true.
            obj.DestroyNow();
        }

        /// <summary>Tears the object down at once: a GameObject takes its children and components with it; a component leaves its GameObject.</summary>
        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            lock (live)
                live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target))
                return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // When the target is not a root, this stub marks its root object. Unity only warns in
            // that case and leaves the object to be unloaded with its scene.
            if (go != null)
                go.transform.root.gameObject.dontDestroyOnLoad = true;
            target.dontDestroyOnLoad = true;
        }

        // ---- lookup ------------------------------------------------------------------

        internal static List<Object> LiveObjects()
        {
            lock (live)
                return new List<Object>(live);
        }

        // ---- instantiate -------------------------------------------------------------

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneObject(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = (T)CloneObject(original, null, false);
            Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }
            return clone;
        }

        static Object CloneObject(Object original, Transform parent, bool worldPositionStays)
        {
            if (!IsAlive(original))
                throw new ArgumentException("The Object you want to instantiate is null.");

            if (original is GameObject go)
                return GameObject.CloneHierarchy(go, parent, worldPositionStays);
            if (original is Component c)
            {
                GameObject clone = GameObject.CloneHierarchy(c.gameObject, parent, worldPositionStays);
                Component[] originals = c.gameObject.GetComponents<Component>();
                Component[] copies = clone.GetComponents<Component>();
                int index = Array.IndexOf(originals, c);
                return index >= 0 && index < copies.Length ? copies[index] : clone.GetComponent(c.GetType());
            }

            Object copy = (Object)original.MemberwiseCloneForEngine();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>A shallow copy that is registered as a new live object with its own instance id.</summary>
        internal object MemberwiseCloneForEngine()
        {
            Object copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            copy.destroyQueued = false;
            copy.dontDestroyOnLoad = false;
            copy.instanceId = nextInstanceId++;
            lock (live)
                live.Add(copy);
            return copy;
        }
    }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
