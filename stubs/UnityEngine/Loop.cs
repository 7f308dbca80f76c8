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
        public WaitForSeconds(float seconds) => this.seconds = seconds;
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
            // A yielded IEnumerator runs nested on top of the stack; the outer one resumes when it ends.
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
                    done = true;
                    Debug.LogException(e);
                    return;
                }
                if (top.Current is IEnumerator inner)
                {
                    stack.Push(inner);
                    continue;
                }
                resumeAt = top.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0;
                awaited = top.Current as Coroutine;
                return;
            }
        }
    }

    /// <summary>The frame loop of the stand-in; the host program and tests drive the scripts with it.</summary>
    public static class Engine
    {
        internal static readonly object Gate = new object();
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static int frame;
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Repeat> repeats = new List<Repeat>();
        static List<Object> doomed = new List<Object>();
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
            var met = false;
            Loop(() => (met = condition()) || quit || watch.Elapsed.TotalSeconds >= timeoutSeconds);
            return met;
        }

        public static void RunFrames(int count)
        {
            var left = count;
            Loop(() => left-- <= 0 || quit);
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
                posted.Clear();
                pendingScene = null;
                clock = null;
                frame = 0;
            }
            PlayerPrefs.Unload();
            quitting = 0;
            quit = false;
            ExitCode = 0;
            Time.time = Time.deltaTime = 0;
            Application.targetFrameRate = -1;
            EventSystem.current = null;
            SceneManager.Activate("");
        }

        internal static T Locked<T>(Func<T> read)
        {
            lock (Gate)
            {
                return read();
            }
        }

        internal static void Locked(Action change)
        {
            lock (Gate)
            {
                change();
            }
        }

        static void Loop(Func<bool> stop)
        {
            var was = running;
            running = true;
            try
            {
                while (!stop())
                {
                    Frame();
                }
            }
            finally
            {
                running = was;
            }
        }

        static void Frame()
        {
            Locked(() => frame++);
            clock = clock ?? Stopwatch.StartNew();
            var start = clock.Elapsed.TotalSeconds;
            Time.deltaTime = frame == 1 ? 0 : (float)start - Time.time;
            Time.time = (float)start;
            Guard(FrameWork);
            var rest = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 100) - (clock.Elapsed.TotalSeconds - start);
            Thread.Sleep(TimeSpan.FromSeconds(Math.Max(rest, 0)));
        }

        static void FrameWork()
        {
            Locked(() => Take(ref posted)).ForEach(p => Guard(() => p.Item1(p.Item2)));
            var behaviours = Behaviours();
            foreach (var b in behaviours.Where(b => Live(b) && !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            behaviours.Where(b => Live(b) && b.started).ToList().ForEach(b => Call(b, "Update"));
            var routines = Locked(() => coroutines.ToArray());
            var due = Locked(() => repeats.Where(r => Time.time >= r.next).ToArray());
            routines.Where(c => c.Due).ToList().ForEach(Step);
            foreach (var r in due.Where(r => Locked(() => repeats.Contains(r))))
            {
                r.next += r.rate;
                Call(r.owner, r.method);
            }
            Locked(() => Take(ref doomed)).ForEach(o => Destroy(o, true));
            var scene = Interlocked.Exchange(ref pendingScene, null);
            if (scene != null)
            {
                Guard(() => SceneManager.Load(scene));
            }
        }

        static List<T> Take<T>(ref List<T> list)
        {
            var taken = list;
            list = new List<T>();
            return taken;
        }

        static List<MonoBehaviour> Behaviours() => Locked(() => Objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList());
        static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && !b.gameObject.destroyed && b.gameObject.activeInHierarchy;

        static void Guard(Action action)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        internal static void Call(MonoBehaviour target, string methodName) => Call(target, Method(target.GetType(), methodName));

        /// <summary>
        /// The return value is dropped here, so a Start or other lifecycle method declared as
        /// IEnumerator builds its iterator but never runs its body; Unity starts such a Start as a
        /// coroutine.
        /// </summary>
        static void Call(MonoBehaviour target, MethodInfo method)
        {
            if (method != null)
            {
                Guard(() => method.Invoke(target, null));
            }
        }

        static MethodInfo Method(Type type, string name)
        {
            // Lifecycle and invoked methods may have any access level and may be declared on a base class.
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
            Guard(c.Step);
            if (c.done)
            {
                Locked(() => coroutines.Remove(c));
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Guard(c.Step);
            Locked(() =>
            {
                if (!c.done && !owner.destroyed)
                {
                    coroutines.Add(c);
                }
            });
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner) => Locked(() => coroutines.RemoveAll(c => c.owner == owner && (c.done = true)));

        internal static void AddRepeat(MonoBehaviour owner, string methodName, float time, float repeatRate)
        {
            var method = Method(owner.GetType(), methodName);
            if (method == null)
            {
                Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            Locked(() => repeats.Add(new Repeat { owner = owner, method = method, next = Time.time + time, rate = repeatRate }));
        }

        internal static void CancelRepeats(MonoBehaviour owner, string methodName) =>
            Locked(() => repeats.RemoveAll(r => r.owner == owner && (methodName == null || r.method.Name == methodName)));

        internal static void Quit(int exitCode)
        {
            // Only the first request counts; OnApplicationQuit runs on the calling thread.
            if (Interlocked.Exchange(ref quitting, 1) == 0)
            {
                ExitCode = exitCode;
                Behaviours().Where(b => !b.destroyed).ToList().ForEach(b => Call(b, "OnApplicationQuit"));
                quit = true;
            }
        }

        internal static bool DeferScene(string sceneName) => Locked(() => running && (pendingScene = sceneName) != null);

        internal static void DestroyRoots(bool all) =>
            Locked(() => Objects.Where(o => o.transform.parent == null && (all || !o.keep)).ToList()).ForEach(o => Destroy(o, true));

        internal static void Destroy(Object target, bool now)
        {
            // A Transform is skipped silently in this stub, while Unity logs an error that a
            // Transform component cannot be destroyed.
            if (target == null || target.destroyed || target is Transform)
            {
                return;
            }
            if (!now)
            {
                Locked(() => doomed.Add(target));
                return;
            }
            target.destroyed = true;
            if (target is GameObject go)
            {
                Locked(() => go.components.ToList()).ForEach(Retire);
                Locked(() => go.transform.children.ToList()).ForEach(t => Destroy(t.gameObject, true));
                Locked(() =>
                {
                    go.transform.parent?.children.Remove(go.transform);
                    Objects.Remove(go);
                });
            }
            else if (target is Component c)
            {
                Locked(() => c.gameObject.components.Remove(c));
                Retire(c);
            }
        }

        /// <summary>
        /// OnDestroy runs here for every retired MonoBehaviour, even one whose object was never
        /// active; Unity calls it only on objects that had been active.
        /// </summary>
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

        sealed class Repeat
        {
            public MonoBehaviour owner;
            public MethodInfo method;
            public float next;
            public float rate;
        }

        sealed class LoopContext : SynchronizationContext
        {
            // Callbacks posted from any thread run at the start of the next frame on the loop thread.
            public override void Post(SendOrPostCallback d, object state) => Locked(() => posted.Add((d, state)));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
