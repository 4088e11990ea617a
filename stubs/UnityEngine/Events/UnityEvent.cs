// Stand-in for UnityEngine.Events (Unity engine): UnityEvent keeps runtime and persistent listeners and calls them on Invoke.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>
    /// Common part of the events: the persistent listeners (in the engine they are set up in the editor and
    /// serialised; here <see cref="AddPersistentListener"/> sets them up) and the runtime listener list.
    /// </summary>
    [Serializable]
    public abstract partial class UnityEventBase
    {
        [Serializable]
        sealed class Persistent
        {
            public Object Target;
            public string MethodName;
        }

        List<Persistent> persistent = new List<Persistent>();
        List<Delegate> calls = new List<Delegate>();

        public int GetPersistentEventCount() => persistent.Count;

        public Object GetPersistentTarget(int index)
            => index >= 0 && index < persistent.Count ? persistent[index].Target : null;

        public string GetPersistentMethodName(int index)
            => index >= 0 && index < persistent.Count ? persistent[index].MethodName : null;

        /// <summary>Adds a listener as the editor would: a target object and the name of one of its methods.</summary>
        public void AddPersistentListener(Object target, string methodName)
        {
            persistent.Add(new Persistent { Target = target, MethodName = methodName });
        }

        public void RemoveAllListeners() => calls.Clear();

        protected void AddCall(Delegate call)
        {
            if (call != null)
                calls.Add(call);
        }

        protected void RemoveCall(Delegate call)
        {
            for (int i = calls.Count - 1; i >= 0; i--)
                if (Equals(calls[i], call))
                {
                    calls.RemoveAt(i);
                    return;
                }
        }

        /// <summary>Calls the persistent listeners (by reflection, with the arguments when the method takes them) and then the runtime ones.</summary>
        protected void InvokeAll(object[] args, Action<Delegate> runtime)
        {
            foreach (Persistent p in persistent.ToArray())
            {
                if (p.Target == null || string.IsNullOrEmpty(p.MethodName))
                    continue;
                MethodInfo method = FindMethod(p.Target.GetType(), p.MethodName, args.Length);
                if (method == null)
                    continue;
                method.Invoke(p.Target, method.GetParameters().Length == 0 ? null : args);
            }
            foreach (Delegate call in calls.ToArray())
                runtime(call);
        }

        static MethodInfo FindMethod(Type type, string name, int argumentCount)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo none = null;
            for (Type t = type; t != null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(flags | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name)
                        continue;
                    int count = m.GetParameters().Length;
                    if (count == argumentCount)
                        return m;
                    if (count == 0 && none == null)
                        none = m;
                }
            return none;
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);

        public void RemoveListener(UnityAction call) => RemoveCall(call);

        public void Invoke() => InvokeAll(Array.Empty<object>(), call => ((UnityAction)call)());
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);

        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);

        public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 }, call => ((UnityAction<T0>)call)(arg0));
    }
}
