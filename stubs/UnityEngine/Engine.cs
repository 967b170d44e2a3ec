// Stand-in for UnityEngine's player loop and Time. Engine is NOT a Unity API:
// it is the frame loop that the host and the tests step by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static int frameCount { get; internal set; }

        // Simulated like game time, so runs are repeatable.
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Engine
    {
        // Root GameObjects in scene order.
        internal static readonly List<GameObject> roots = new List<GameObject>();

        // Every MonoBehaviour in creation order (dead ones are dropped each frame).
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string method, double due)> Invokes =
            new List<(MonoBehaviour, string, double)>();

        private static readonly List<Object> EndOfFrame = new List<Object>();
        private static readonly List<(Object target, double due)> Delayed = new List<(Object, double)>();

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        // Game time kept in double so long runs do not drift.
        private static double _time;

        // Exceptions thrown by scripts; Unity logs them and goes on, so does this loop.
        public static readonly List<Exception> Errors = new List<Exception>();

        // Runs one frame of deltaTime seconds.
        public static void Step(float deltaTime)
        {
            _time += deltaTime;
            Time.time = (float)_time;
            Time.deltaTime = deltaTime;
            Time.realtimeSinceStartup = (float)_time;
            Time.frameCount++;

            behaviours.RemoveAll(b => b.destroyed);
            MonoBehaviour[] current = behaviours.ToArray();
            foreach (MonoBehaviour b in current)
            {
                if (!b.started && b.awoken && Runs(b))
                {
                    b.started = true;
                    Call(b, "Start");
                }
            }
            foreach (MonoBehaviour b in current)
            {
                if (b.started && Runs(b))
                {
                    Call(b, "Update");
                }
            }
            foreach (MonoBehaviour b in current)
            {
                if (b.started && Runs(b))
                {
                    Call(b, "LateUpdate");
                }
            }
            RunCoroutines();
            RunInvokes();
            RunDestroys();
        }

        // Steps whole frames covering the given seconds.
        public static void Run(float seconds, float deltaTime = 1f / 30f)
        {
            int frames = (int)Math.Ceiling(seconds / deltaTime - 1e-4);
            for (int i = 0; i < frames; i++)
            {
                Step(deltaTime);
            }
        }

        // Destroys at once every root object not marked DontDestroyOnLoad.
        public static void Reset()
        {
            foreach (GameObject go in roots.ToArray())
            {
                if (!go.dontDestroy)
                {
                    go.DestroyNow();
                }
            }
            EndOfFrame.RemoveAll(o => o.destroyed);
            Delayed.RemoveAll(d => d.target.destroyed);
        }

        private static bool Runs(MonoBehaviour b) =>
            !b.destroyed && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;

        // ---- lifecycle messages ----

        private static MethodInfo FindMethod(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo found))
            {
                return found;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    break;
                }
            }
            Methods[(type, name)] = found;
            return found;
        }

        // Calls a message if the script has it; an exception is logged, not thrown.
        private static object Call(MonoBehaviour b, string name)
        {
            MethodInfo method = FindMethod(b.GetType(), name);
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Log(e.InnerException ?? e);
                return null;
            }
        }

        private static void Log(Exception e)
        {
            Errors.Add(e);
            System.Console.Error.WriteLine(e);
        }

        // Awake then OnEnable for one behaviour of an object active in hierarchy.
        internal static void Wake(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (!b.destroyed && b.enabled && !b.enabledNotified && b.gameObject.activeInHierarchy)
            {
                b.enabledNotified = true;
                Call(b, "OnEnable");
            }
        }

        // Wakes every behaviour of a tree that is active in hierarchy: parents first, components in order.
        internal static void Activate(GameObject go)
        {
            if (go.destroyed || !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour b && !b.destroyed)
                {
                    Wake(b);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                Activate(child.gameObject);
            }
        }

        // OnDisable on every behaviour of a tree that just left the active hierarchy; its coroutines stop.
        private static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour b)
                {
                    Disable(b);
                    StopCoroutines(b);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                Deactivate(child.gameObject);
            }
        }

        private static void Disable(MonoBehaviour b)
        {
            if (b.enabledNotified)
            {
                b.enabledNotified = false;
                Call(b, "OnDisable");
            }
        }

        // Called when an object's activeInHierarchy may have changed (SetActive, SetParent).
        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now && !wasActive)
            {
                Activate(go);
            }
            else if (!now && wasActive)
            {
                Deactivate(go);
            }
        }

        // Called when Behaviour.enabled flips.
        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (!b.awoken || b.gameObject == null || !b.gameObject.activeInHierarchy)
            {
                return;
            }
            if (b.enabled)
            {
                Wake(b);
            }
            else
            {
                Disable(b);
            }
        }

        // OnDisable and OnDestroy of a behaviour being destroyed; drops its invokes and coroutines.
        internal static void Kill(MonoBehaviour b)
        {
            if (b.destroyed)
            {
                return;
            }
            Disable(b);
            if (b.awoken)
            {
                b.awoken = false;
                Call(b, "OnDestroy");
            }
            StopCoroutines(b);
            Invokes.RemoveAll(i => ReferenceEquals(i.owner, b));
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour b, string method, float delay) =>
            Invokes.Add((b, method, _time + Math.Max(0f, delay)));

        internal static bool IsInvoking(MonoBehaviour b, string method) =>
            Invokes.Exists(i => ReferenceEquals(i.owner, b) && i.method == method);

        internal static void CancelInvoke(MonoBehaviour b, string method) =>
            Invokes.RemoveAll(i => ReferenceEquals(i.owner, b) && i.method == method);

        private static void RunInvokes()
        {
            var due = Invokes.FindAll(i => i.due <= _time + 1e-6);
            due.Sort((a, b) => a.due.CompareTo(b.due));
            foreach (var invoke in due)
            {
                if (!Invokes.Remove(invoke) || invoke.owner.destroyed)
                {
                    continue;
                }
                MethodInfo method = FindMethod(invoke.owner.GetType(), invoke.method);
                if (method == null)
                {
                    Log(new MissingMethodException(invoke.owner.GetType().Name, invoke.method));
                    continue;
                }
                Call(invoke.owner, invoke.method);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour b, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }
            var co = new Coroutine(b, routine);
            Coroutines.Add(co);
            Advance(co);
            return co;
        }

        private static void StopCoroutines(MonoBehaviour b)
        {
            foreach (Coroutine co in Coroutines)
            {
                if (ReferenceEquals(co.owner, b))
                {
                    co.done = true;
                }
            }
            Coroutines.RemoveAll(co => co.done);
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (co.done || co.owner.destroyed)
                {
                    co.done = true;
                    continue;
                }
                if (co.resumeAt > _time + 1e-6)
                {
                    continue;
                }
                Advance(co);
            }
            Coroutines.RemoveAll(co => co.done);
        }

        // Runs the coroutine until its next wait: WaitForSeconds, or the next frame for anything else.
        private static void Advance(Coroutine co)
        {
            co.resumeAt = 0;
            bool more;
            try
            {
                more = co.routine.MoveNext();
            }
            catch (Exception e)
            {
                Log(e);
                co.done = true;
                return;
            }
            if (!more)
            {
                co.done = true;
            }
            else if (co.routine.Current is WaitForSeconds wait)
            {
                co.resumeAt = _time + wait.seconds;
            }
        }

        // ---- Destroy ----

        internal static void DestroyLater(Object target, float delay)
        {
            if (delay <= 0f)
            {
                EndOfFrame.Add(target);
            }
            else
            {
                Delayed.Add((target, _time + delay));
            }
        }

        private static void RunDestroys()
        {
            foreach (var d in Delayed.FindAll(x => x.due <= _time + 1e-6))
            {
                Delayed.Remove(d);
                EndOfFrame.Add(d.target);
            }
            // OnDestroy may ask for more destroys: loop until none is left.
            while (EndOfFrame.Count > 0)
            {
                Object[] batch = EndOfFrame.ToArray();
                EndOfFrame.Clear();
                foreach (Object o in batch)
                {
                    if (!o.destroyed)
                    {
                        o.DestroyNow();
                    }
                }
            }
        }
    }
}
