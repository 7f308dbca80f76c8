// Stand-in for the Unity engine API (UnityEngine: Time, YieldInstruction, WaitForSeconds,
// Coroutine) and the frame loop that drives this project's scripts on a console host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal bool done;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        float resumeAt;
        Coroutine awaited;
        int steppedFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Due => !done && steppedFrame != Engine.frame && Time.time >= resumeAt && (awaited == null || awaited.done);

        internal void Step()
        {
            steppedFrame = Engine.frame;
            awaited = null;
            while (!done)
            {
                var top = stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        done = stack.Count == 0;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                switch (top.Current)
                {
                    case IEnumerator inner:
                        stack.Push(inner);
                        break;
                    case WaitForSeconds wait:
                        resumeAt = Time.time + wait.seconds;
                        return;
                    case Coroutine other:
                        awaited = other;
                        return;
                    default:
                        return;
                }
            }
        }
    }

    /// <summary>The frame loop of the stand-in: the host program and tests drive the scripts with it.</summary>
    public static class Engine
    {
        internal static readonly object Gate = new object();
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static int frame;
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Repeat> repeats = new List<Repeat>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly LoopContext context = new LoopContext();
        static List<(SendOrPostCallback, object)> posted = new List<(SendOrPostCallback, object)>();
        static Stopwatch clock;
        static string pendingScene;
        static bool running;
        static volatile bool quit;
        static int quitting;

        public static bool HasQuit => quit;

        public static int ExitCode { get; private set; }

        public static int Run()
        {
            RunUntil(() => false, double.PositiveInfinity);
            return ExitCode;
        }

        public static bool RunUntil(Func<bool> condition, double timeoutSeconds)
        {
            var watch = Stopwatch.StartNew();
            var was = running;
            running = true;
            try
            {
                while (!condition())
                {
                    if (quit || watch.Elapsed.TotalSeconds >= timeoutSeconds)
                    {
                        return false;
                    }
                    Frame();
                }
                return true;
            }
            finally
            {
                running = was;
            }
        }

        public static void RunFrames(int count)
        {
            var was = running;
            running = true;
            try
            {
                for (var i = 0; i < count && !quit; i++)
                {
                    Frame();
                }
            }
            finally
            {
                running = was;
            }
        }

        public static void Reset()
        {
            DestroyRoots(true);
            lock (Gate)
            {
                Objects.Clear();
                coroutines.ForEach(c => c.done = true);
                coroutines.Clear();
                repeats.Clear();
                doomed.Clear();
                posted = new List<(SendOrPostCallback, object)>();
                pendingScene = null;
                clock = null;
                frame = 0;
            }
            PlayerPrefs.DeleteAll();
            quitting = 0;
            quit = false;
            ExitCode = 0;
            Time.time = 0;
            Time.deltaTime = 0;
            Application.targetFrameRate = -1;
            EventSystem.current = null;
            SceneManager.Activate("");
        }

        static void Frame()
        {
            lock (Gate)
            {
                clock = clock ?? Stopwatch.StartNew();
                frame++;
            }
            var start = clock.Elapsed.TotalSeconds;
            Time.deltaTime = frame == 1 ? 0 : (float)start - Time.time;
            Time.time = (float)start;
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                List<(SendOrPostCallback, object)> callbacks;
                lock (Gate)
                {
                    callbacks = posted;
                    posted = new List<(SendOrPostCallback, object)>();
                }
                foreach (var (callback, state) in callbacks)
                {
                    Guard(() => callback(state));
                }
                List<MonoBehaviour> behaviours;
                lock (Gate)
                {
                    behaviours = Objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();
                }
                foreach (var b in behaviours.Where(b => Live(b) && !b.started))
                {
                    b.started = true;
                    Call(b, "Start");
                }
                foreach (var b in behaviours.Where(b => Live(b) && b.started))
                {
                    Call(b, "Update");
                }
                Coroutine[] routines;
                Repeat[] due;
                lock (Gate)
                {
                    routines = coroutines.ToArray();
                    due = repeats.Where(r => Time.time >= r.next).ToArray();
                }
                foreach (var c in routines.Where(c => c.Due))
                {
                    Step(c);
                }
                foreach (var r in due)
                {
                    lock (Gate)
                    {
                        if (!repeats.Contains(r))
                        {
                            continue;
                        }
                        r.next += r.rate;
                    }
                    Call(r.owner, r.method);
                }
                Object[] dying;
                string scene;
                lock (Gate)
                {
                    dying = doomed.ToArray();
                    doomed.Clear();
                    scene = pendingScene;
                    pendingScene = null;
                }
                foreach (var o in dying)
                {
                    Destroy(o, true);
                }
                if (scene != null)
                {
                    Guard(() => SceneManager.Load(scene));
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            var rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 100;
            var rest = 1.0 / rate - (clock.Elapsed.TotalSeconds - start);
            if (rest > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }

        static bool Live(MonoBehaviour b)
        {
            return !b.destroyed && b.enabled && !b.gameObject.destroyed && b.gameObject.activeInHierarchy;
        }

        static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Debug.LogException(e.InnerException);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        static void WithContext(Action action)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                Guard(action);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        internal static void Call(MonoBehaviour target, string methodName)
        {
            Call(target, Method(target.GetType(), methodName));
        }

        static void Call(MonoBehaviour target, MethodInfo method)
        {
            if (method != null)
            {
                WithContext(() => method.Invoke(target, null));
            }
        }

        static MethodInfo Method(Type type, string name)
        {
            lock (methods)
            {
                if (!methods.TryGetValue((type, name), out var found))
                {
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    for (var t = type; t != null && found == null; t = t.BaseType)
                    {
                        found = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                    }
                    methods[(type, name)] = found;
                }
                return found;
            }
        }

        static void Step(Coroutine c)
        {
            WithContext(c.Step);
            if (c.done)
            {
                lock (Gate)
                {
                    coroutines.Remove(c);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            WithContext(c.Step);
            lock (Gate)
            {
                if (!c.done && !owner.destroyed)
                {
                    coroutines.Add(c);
                }
            }
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            lock (Gate)
            {
                foreach (var c in coroutines.Where(c => c.owner == owner))
                {
                    c.done = true;
                }
                coroutines.RemoveAll(c => c.owner == owner);
            }
        }

        internal static void AddRepeat(MonoBehaviour owner, string methodName, float time, float repeatRate)
        {
            var method = Method(owner.GetType(), methodName);
            if (method == null)
            {
                Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            lock (Gate)
            {
                repeats.Add(new Repeat { owner = owner, method = method, next = Time.time + time, rate = repeatRate });
            }
        }

        internal static void CancelRepeats(MonoBehaviour owner, string methodName)
        {
            lock (Gate)
            {
                repeats.RemoveAll(r => r.owner == owner && (methodName == null || r.method.Name == methodName));
            }
        }

        internal static void Quit(int exitCode)
        {
            if (Interlocked.Exchange(ref quitting, 1) == 1)
            {
                return;
            }
            ExitCode = exitCode;
            List<MonoBehaviour> behaviours;
            lock (Gate)
            {
                behaviours = Objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();
            }
            foreach (var b in behaviours.Where(b => !b.destroyed))
            {
                Call(b, "OnApplicationQuit");
            }
            quit = true;
        }

        internal static bool DeferScene(string sceneName)
        {
            lock (Gate)
            {
                if (running)
                {
                    pendingScene = sceneName;
                }
                return running;
            }
        }

        internal static void DestroyRoots(bool all)
        {
            GameObject[] roots;
            lock (Gate)
            {
                roots = Objects.Where(o => o.transform.parent == null && (all || !o.keep)).ToArray();
            }
            foreach (var root in roots)
            {
                Destroy(root, true);
            }
        }

        internal static void Destroy(Object target, bool now)
        {
            if (target == null || target.destroyed)
            {
                return;
            }
            if (!now)
            {
                lock (Gate)
                {
                    doomed.Add(target);
                }
                return;
            }
            if (target is GameObject go)
            {
                go.destroyed = true;
                Component[] parts;
                Transform[] children;
                lock (Gate)
                {
                    parts = go.components.ToArray();
                    children = go.transform.children.ToArray();
                }
                foreach (var c in parts)
                {
                    Retire(c);
                }
                foreach (var child in children)
                {
                    Destroy(child.gameObject, true);
                }
                lock (Gate)
                {
                    go.transform.parent?.children.Remove(go.transform);
                    Objects.Remove(go);
                }
            }
            else if (target is Component c)
            {
                if (!(c is Transform))
                {
                    lock (Gate)
                    {
                        c.gameObject.components.Remove(c);
                    }
                    Retire(c);
                }
            }
            else
            {
                target.destroyed = true;
            }
        }

        static void Retire(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour b)
            {
                StopCoroutines(b);
                CancelRepeats(b, null);
                Call(b, "OnDestroy");
            }
        }

        internal static void Post(SendOrPostCallback callback, object state)
        {
            lock (Gate)
            {
                posted.Add((callback, state));
            }
        }

        sealed class Repeat
        {
            public MonoBehaviour owner;
            public MethodInfo method;
            public float next;
            public float rate;
        }

        sealed class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                Engine.Post(d, state);
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
