// Stand-in for UnityEngine.GameObject (Unity engine core): a real component list and Transform hierarchy; AddComponent runs Awake/OnEnable, SetActive runs OnEnable/OnDisable.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public partial class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class DisallowMultipleComponent : Attribute { }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        Transform transformComponent;
        bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name ?? "";
            bool wantsRect = false;
            if (components != null)
                foreach (Type t in components)
                    if (t != null && typeof(Transform).IsAssignableFrom(t) && t != typeof(Transform))
                        wantsRect = true;
            Transform t0 = null;
            if (wantsRect)
                foreach (Type t in components)
                    if (t != null && typeof(Transform).IsAssignableFrom(t) && t != typeof(Transform))
                    {
                        t0 = (Transform)Activator.CreateInstance(t, true);
                        break;
                    }
            t0 ??= new Transform();
            AttachTransform(t0);
            Transform.AddRoot(t0);
            if (components != null)
                foreach (Type t in components)
                    if (t != null && !typeof(Transform).IsAssignableFrom(t))
                        AddComponent(t);
        }

        void AttachTransform(Transform t)
        {
            t.AttachTo(this);
            if (transformComponent == null)
                components.Insert(0, t);
            else
                components[components.IndexOf(transformComponent)] = t;
            transformComponent = t;
        }

        public Transform transform => transformComponent;

        /// <summary>
        /// Any int is accepted as the layer here, whereas Unity allows only layers 0 to 31 and
        /// reports an error for any other value.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as the tag here, whereas Unity throws a UnityException when the
        /// tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !active)
                    return false;
                Transform parent = transformComponent.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed GameObject this returns silently, whereas Unity throws a
            // MissingReferenceException when a member of a destroyed object is called.
            if (active == value || destroyed)
                return;
            active = value;
            Behaviour.SyncTree(this);
        }

        // ---- components ------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null)
                throw new ArgumentNullException(nameof(componentType));
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent asking for invalid type " + componentType.FullName);
            if (destroyed)
                throw new MissingReferenceException("The GameObject has been destroyed.");

            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transformComponent))
                    return transformComponent;
                // A RectTransform (or another Transform kind) takes the place of the plain Transform and keeps its hierarchy.
                Transform old = transformComponent;
                Transform replacement = (Transform)Activator.CreateInstance(componentType, true);
                replacement.TakeHierarchyFrom(old);
                AttachTransform(replacement);
                old.MarkDestroyed();
                return replacement;
            }

            if (Attribute.IsDefined(componentType, typeof(DisallowMultipleComponent), false))
            {
                Component existing = GetComponent(componentType);
                if (existing != null)
                    return existing;
            }

            foreach (RequireComponent req in (RequireComponent[])Attribute.GetCustomAttributes(componentType, typeof(RequireComponent), true))
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && GetComponent(needed) == null)
                        AddComponent(needed);

            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.AttachTo(this);
            components.Add(component);
            if (component is Behaviour behaviour)
                behaviour.Sync();
            return component;
        }

        internal void RemoveComponent(Component component) => components.Remove(component);

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T match && Object.IsAlive(c))
                    return match;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && Object.IsAlive(c))
                    return c;
            return null;
        }

        /// <summary>Finds a component by its type name (simple or full name).</summary>
        public Component GetComponent(string type)
        {
            foreach (Component c in components)
            {
                if (!Object.IsAlive(c))
                    continue;
                for (Type t = c.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    if (t.Name == type || t.FullName == type)
                        return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in components)
                if (c is T match && Object.IsAlive(c))
                    results.Add(match);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in Walk(this, includeInactive))
            {
                T found = go.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            foreach (GameObject go in Walk(this, includeInactive))
                foreach (Component c in go.components)
                    if (c is T match && Object.IsAlive(c))
                        results.Add(match);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transformComponent; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                    continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInParent(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (Transform t = transformComponent; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                    continue;
                foreach (Component c in t.gameObject.components)
                    if (c is T match && Object.IsAlive(c))
                        results.Add(match);
            }
        }

        /// <summary>Depth-first walk of the object and its descendants; inactive objects (and their subtrees) are skipped unless asked for.</summary>
        internal static IEnumerable<GameObject> Walk(GameObject start, bool includeInactive)
        {
            if (start == null || (!includeInactive && !start.activeInHierarchy))
                yield break;
            var stack = new Stack<Transform>();
            stack.Push(start.transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (!Object.IsAlive(t))
                    continue;
                if (!includeInactive && !t.gameObject.activeSelf)
                    continue;
                yield return t.gameObject;
                for (int i = t.childCount - 1; i >= 0; i--)
                    stack.Push(t.GetChild(i));
            }
        }

        // ---- teardown / cloning ----------------------------------------------------------

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            // OnDisable for everything that is running, then OnDestroy top-down.
            if (activeInHierarchy)
            {
                active = false;
                Behaviour.SyncTree(this);
            }
            foreach (Component c in components.ToArray())
                if (!(c is Transform) && Object.IsAlive(c))
                    c.DestroyNow();
            for (int i = transformComponent.childCount - 1; i >= 0; i--)
                transformComponent.GetChild(i).gameObject.DestroyNow();
            transformComponent.DetachForDestroy();
            transformComponent.MarkDestroyed();
            MarkDestroyed();
        }

        internal static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(original, map);
            clone.name = original.name + "(Clone)";
            // Fields that point into the original hierarchy point into the copy, as the engine's serializer does.
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && !(c is Transform))
                    ComponentCopier.CopyFields((Component)pair.Key, (Component)pair.Value, map);

            // Attach before waking so activeInHierarchy is right.
            if (parent != null)
                clone.transform.SetParent(parent, worldPositionStays);
            else if (original.transform.parent != null)
            {
                clone.transform.localPosition = original.transform.position;
                clone.transform.localRotation = original.transform.rotation;
            }
            Behaviour.SyncTree(clone);
            return clone;
        }

        static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name);
            map[original] = copy;
            copy.active = original.active;
            copy.layer = original.layer;
            copy.tag = original.tag;
            copy.hideFlags = original.hideFlags;
            Transform ot = original.transform;
            if (ot.GetType() != typeof(Transform))
                copy.AddComponent(ot.GetType());
            copy.transform.CopyLocalFrom(ot);
            map[ot] = copy.transform;

            foreach (Component c in original.components)
            {
                if (c is Transform || !Object.IsAlive(c))
                    continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.AttachTo(copy);
                copy.components.Add(cc);
                map[c] = cc;
            }
            for (int i = 0; i < ot.childCount; i++)
            {
                GameObject child = CloneTree(ot.GetChild(i).gameObject, map);
                child.transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }
}
