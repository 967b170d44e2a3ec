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
        }

        private static bool Runs(MonoBehaviour b) =>
            !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        // ---- lifecycle messages ----

        // Calls a message if the script or one of its bases has it; an exception is logged, not thrown.
        private static void Call(MonoBehaviour b, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }
                try
                {
                    method.Invoke(b, null);
                }
                catch (TargetInvocationException e)
                {
                    Log(e.InnerException);
                }
                return;
            }
        }

        private static void Log(Exception e)
        {
            Errors.Add(e);
            System.Console.Error.WriteLine(e);
        }

        // Awake, once, for a behaviour of an object active in hierarchy.
        internal static void Wake(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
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

        // OnDestroy of a behaviour being destroyed; drops its invokes and coroutines.
        internal static void Kill(MonoBehaviour b)
        {
            if (b.destroyed)
            {
                return;
            }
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
                // Gone if cancelled meanwhile.
                if (Invokes.Remove(invoke))
                {
                    Call(invoke.owner, invoke.method);
                }
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour b, IEnumerator routine)
        {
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
                // Done when its behaviour died during this loop.
                if (!co.done && co.resumeAt <= _time + 1e-6)
                {
                    Advance(co);
                }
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
