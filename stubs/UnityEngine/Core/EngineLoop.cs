// Stand-in for the Unity engine's player loop and Time (Unity engine core): EngineLoop.RunFrame advances Time and runs Start, Update, coroutines, LateUpdate and pending destroys. Time never reads the wall clock.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedUnscaledTime { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
    }

    /// <summary>
    /// The engine's frame loop. A host (the example, a test) calls <see cref="RunFrame"/> for each frame; nothing runs
    /// between calls. Order in a frame: Time advances; input for the frame is latched; Start runs once for behaviours
    /// that have not started; Update (scripts, and animators advancing their states); coroutines; LateUpdate;
    /// end-of-frame coroutines; then objects passed to Object.Destroy are destroyed (OnDisable, OnDestroy).
    /// Behaviours of inactive objects and disabled behaviours get no Start/Update/LateUpdate.
    /// </summary>
    public static partial class EngineLoop
    {
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<(Object target, float at)> pendingDestroys = new List<(Object, float)>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<Coroutine, object> waits = new Dictionary<Coroutine, object>();

        /// <summary>True while <see cref="RunFrame"/> is running.</summary>
        public static bool InFrame { get; private set; }

        /// <summary>Raised for an exception thrown by a message (Awake, Update, ...); the engine logs it and goes on.</summary>
        public static event Action<Exception, Object> MessageException;

        /// <summary>Hooks run at the start of each frame, before scripts (stand-ins for engine systems, e.g. the network pump).</summary>
        public static event Action BeforeScripts;

        /// <summary>Hooks run at the end of each frame, after LateUpdate and destroys.</summary>
        public static event Action AfterFrame;

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds (scaled by Time.timeScale for Time.time/deltaTime).</summary>
        public static void RunFrame(float deltaTime)
        {
            if (InFrame)
                throw new InvalidOperationException("RunFrame is already running.");
            if (deltaTime < 0f)
                deltaTime = 0f;
            InFrame = true;
            try
            {
                AdvanceTime(deltaTime);
                Input.BeginFrame();
                BeforeScripts?.Invoke();

                foreach (Behaviour b in Snapshot())
                {
                    if (!Runs(b) || b.started)
                        continue;
                    b.started = true;
                    MessageCache.Call(b, "Start");
                }

                foreach (Behaviour b in Snapshot())
                    if (Runs(b) && b.started)
                        MessageCache.Call(b, "Update");

                StepCoroutines(endOfFrame: false);

                foreach (Behaviour b in Snapshot())
                    if (Runs(b) && b.started)
                        MessageCache.Call(b, "LateUpdate");

                StepCoroutines(endOfFrame: true);
                FlushDestroys();
                AfterFrame?.Invoke();
                Input.EndFrame();
            }
            finally
            {
                InFrame = false;
            }
        }

        /// <summary>Runs <paramref name="count"/> frames of <paramref name="deltaTime"/> each.</summary>
        public static void RunFrames(int count, float deltaTime)
        {
            for (int i = 0; i < count; i++)
                RunFrame(deltaTime);
        }

        /// <summary>Destroys at once every object handed to Object.Destroy whose delay has passed (RunFrame does this at the end of each frame).</summary>
        public static void FlushDestroys()
        {
            while (true)
            {
                List<Object> due = new List<Object>();
                lock (pendingDestroys)
                {
                    for (int i = 0; i < pendingDestroys.Count; i++)
                        if (pendingDestroys[i].at <= Time.time)
                        {
                            due.Add(pendingDestroys[i].target);
                            pendingDestroys.RemoveAt(i--);
                        }
                }
                if (due.Count == 0)
                    return;
                foreach (Object o in due)
                    if (Object.IsAlive(o))
                        o.DestroyNow();
            }
        }

        static void AdvanceTime(float deltaTime)
        {
            float scaled = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.deltaTime = scaled;
            Time.time += scaled;
            Time.timeSinceLevelLoad += scaled;
            Time.fixedTime = Time.time;
            Time.fixedUnscaledTime = Time.unscaledTime;
            Time.smoothDeltaTime = Time.frameCount == 1 ? scaled : Time.smoothDeltaTime * 0.8f + scaled * 0.2f;
        }

        static bool Runs(Behaviour b) => Object.IsAlive(b) && b.running && (b is MonoBehaviour || b is Animator);

        static List<Behaviour> Snapshot()
        {
            lock (behaviours)
            {
                behaviours.RemoveAll(b => !Object.IsAlive(b));
                return new List<Behaviour>(behaviours);
            }
        }

        internal static void Register(Behaviour b)
        {
            lock (behaviours)
                if (!behaviours.Contains(b))
                    behaviours.Add(b);
        }

        internal static void Unregister(Behaviour b)
        {
            lock (behaviours)
                behaviours.Remove(b);
            coroutines.RemoveAll(c => ReferenceEquals(c.owner, b));
        }

        internal static void QueueDestroy(Object target, float delay)
        {
            lock (pendingDestroys)
                pendingDestroys.Add((target, Time.time + Math.Max(0f, delay)));
        }

        internal static void ReportException(Exception e, Object context)
        {
            Debug.LogException(e, context);
            MessageException?.Invoke(e, context);
        }

        // ---- coroutines ------------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            // As in the engine, a coroutine runs up to its first yield at once.
            if (Advance(c))
                coroutines.Add(c);
            return c;
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done || !coroutines.Contains(c))
                    continue;
                if (!Object.IsAlive(c.owner) || !c.owner.gameObject.activeInHierarchy)
                {
                    coroutines.Remove(c);
                    continue;
                }
                waits.TryGetValue(c, out object wait);
                bool wantsEnd = wait is WaitForEndOfFrame;
                if (wantsEnd != endOfFrame)
                    continue;
                if (!Ready(wait))
                    continue;
                waits.Remove(c);
                if (!Advance(c))
                    coroutines.Remove(c);
            }
        }

        static bool Ready(object wait)
        {
            switch (wait)
            {
                case null:
                    return true;
                case WaitUntilTime w:
                    return Time.time >= w.At;
                case Coroutine other:
                    return other.done;
                case IEnumerator custom:
                    return !custom.MoveNext();
                default:
                    return true;
            }
        }

        sealed class WaitUntilTime
        {
            public float At;
        }

        /// <summary>Runs a coroutine to its next yield; false when it has finished.</summary>
        static bool Advance(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext())
                {
                    c.done = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                c.done = true;
                ReportException(e, c.owner);
                return false;
            }
            object current = c.routine.Current;
            switch (current)
            {
                case WaitForSeconds s:
                    waits[c] = new WaitUntilTime { At = Time.time + s.seconds };
                    break;
                case WaitForEndOfFrame:
                    waits[c] = current;
                    break;
                case Coroutine:
                    waits[c] = current;
                    break;
                case IEnumerator nested when !(current is CustomYieldInstruction):
                    waits[c] = StartCoroutine(c.owner, nested);
                    break;
                default:
                    waits[c] = current is CustomYieldInstruction ? current : null;
                    break;
            }
            return true;
        }
    }
}
