// Stand-in for UnityEngine: the frame driver the host example and tests call (boot, frames, main-thread context, reset).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class Player
    {
        internal sealed class InvokeEntry
        {
            public MonoBehaviour target;
            public string name;
            public MethodInfo method;
            public float time;
            public float repeat;
        }

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        internal static readonly List<(Object obj, float time)> pendingDestroys = new List<(Object, float)>();
        internal static readonly List<Awaitable> endOfFrameAwaitables = new List<Awaitable>();
        internal static GameObject assetRoot;
        public static event Action AfterUpdate;
        static readonly MainThreadContext context = new MainThreadContext();
        static readonly Stopwatch frameClock = Stopwatch.StartNew();
        static double lastFrameSeconds = -1;
        static bool shutDown;

        public static bool QuitRequested { get; internal set; }

        public static int ExitCode { get; internal set; }

        public static List<string> OpenedURLs { get; } = new List<string>();

        // The app is a Windows build (the desktop app): Application.platform is WindowsPlayer and Boot opens the main window.
        public static bool Windows { get; set; }

        public static Transform AssetRoot
        {
            get
            {
                if (assetRoot == null)
                {
                    assetRoot = new GameObject("StandIn Assets");
                    assetRoot.SetActive(false);
                    SceneManagement.SceneManager.OnAssetRegistered(assetRoot);
                }
                return assetRoot.transform;
            }
        }

        public static GameObject NewAsset(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(AssetRoot, false);
            return go;
        }

        public static void Boot(params Assembly[] assemblies) => Boot(null, assemblies);

        public static void Boot(Action loadFirstScene, params Assembly[] assemblies)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            context.mainThread = Thread.CurrentThread;
            PlayerPrefs.Load();
            if (Windows)
            {
                MainWindow.Open();
            }
            var methods = new List<(RuntimeInitializeLoadType type, MethodInfo method)>();
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute != null && !m.ContainsGenericParameters && m.GetParameters().Length == 0)
                        {
                            methods.Add((attribute.loadType, m));
                        }
                    }
                }
            }
            RuntimeInitializeLoadType[] before =
            {
                RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
            };
            foreach (RuntimeInitializeLoadType phase in before)
            {
                CallStatic(methods, phase);
            }
            loadFirstScene?.Invoke();
            CallStatic(methods, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void CallStatic(List<(RuntimeInitializeLoadType type, MethodInfo method)> methods, RuntimeInitializeLoadType phase)
        {
            foreach ((RuntimeInitializeLoadType type, MethodInfo method) in methods)
            {
                if (type != phase)
                {
                    continue;
                }
                try
                {
                    method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public static int Run(int frames) => Run(null, frames);

        public static int Run(Func<bool> until, int maxFrames = int.MaxValue)
        {
            int count = 0;
            while (count < maxFrames && !shutDown && (until == null || !until()))
            {
                if (QuitRequested)
                {
                    Shutdown();
                    break;
                }
                if (Application.targetFrameRate > 0 && lastFrameSeconds >= 0)
                {
                    double wait = lastFrameSeconds + 1.0 / Application.targetFrameRate - frameClock.Elapsed.TotalSeconds;
                    if (wait > 0)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(wait));
                    }
                }
                Frame();
                count++;
            }
            return count;
        }

        public static void Frame()
        {
            double now = frameClock.Elapsed.TotalSeconds;
            float delta = lastFrameSeconds < 0 ? 0.02f : (float)Math.Min(now - lastFrameSeconds, 1.0 / 3.0);
            Frame(delta);
        }

        public static void Frame(float deltaTime)
        {
            lastFrameSeconds = frameClock.Elapsed.TotalSeconds;
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            context.mainThread ??= Thread.CurrentThread;
            try
            {
                Time.Advance(deltaTime);
                InputDevices.NextFrame();
                RunStarts();
                while (Time.fixedTimeValue + Time.fixedDeltaTime <= Time.timeValue)
                {
                    Time.fixedTimeValue += Time.fixedDeltaTime;
                    Time.inFixedStep = true;
                    CallAll("FixedUpdate");
                    Triggers.Step();
                    Time.inFixedStep = false;
                }
                RunStarts();
                CallAll("Update");
                RunInvokes();
                context.Pump();
                ResumeCoroutines(false);
                AfterUpdate?.Invoke();
                CallAll("LateUpdate");
                RunDestroys();
                ResumeCoroutines(true);
                CompleteEndOfFrame();
                RunDestroys();
                behaviours.RemoveAll(b => b.destroyed);
                coroutines.RemoveAll(c => c.done);
                if (QuitRequested)
                {
                    Shutdown();
                }
            }
            finally
            {
                Time.inFixedStep = false;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // A fresh player on a fresh install: nothing saved by an earlier run either.
        public static void Reset()
        {
            Restart();
            PlayerPrefs.Save();
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed); // the window at its default size
        }

        // A fresh player (the next start of the same install): what PlayerPrefs saved stays on disk for Boot to load.
        public static void Restart()
        {
            foreach (GameObject go in gameObjects)
            {
                go.destroyed = true;
                foreach (Component c in go.components)
                {
                    c.destroyed = true;
                }
            }
            gameObjects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            invokes.Clear();
            pendingDestroys.Clear();
            lock (endOfFrameAwaitables)
            {
                endOfFrameAwaitables.Clear();
            }
            while (context.queue.TryDequeue(out _))
            {
            }
            assetRoot = null;
            AfterUpdate = null;
            lastFrameSeconds = -1;
            shutDown = false;
            QuitRequested = false;
            ExitCode = 0;
            OpenedURLs.Clear();
            Windows = false;
            Assets.Reset();
            SceneManagement.SceneManager.Reset();
            PlayerPrefs.DeleteAll();
            MicrophoneInput.Say(null, 1);
            InputDevices.Reset();
            Triggers.Reset();
            Time.Reset();
            Application.targetFrameRate = -1;
            Debug.unityLogger.logEnabled = true;
        }

        internal static void Register(MonoBehaviour b)
        {
            var attribute = b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            b.executionOrder = attribute?.order ?? 0;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].executionOrder > b.executionOrder)
            {
                i--;
            }
            behaviours.Insert(i, b);
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.started && !b.destroyed && b.isActiveAndEnabled)
                {
                    b.CallStart();
                }
            }
        }

        static void CallAll(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.started && !b.destroyed && b.isActiveAndEnabled)
                {
                    MethodInfo m = Messages.Find(b.GetType(), message);
                    if (m != null)
                    {
                        Messages.Invoke(b, m);
                    }
                }
            }
        }

        static void RunInvokes()
        {
            foreach (InvokeEntry entry in invokes.ToArray())
            {
                if (!invokes.Contains(entry))
                {
                    continue;
                }
                if (entry.target.destroyed)
                {
                    invokes.Remove(entry);
                    continue;
                }
                if (entry.time > Time.time)
                {
                    continue;
                }
                if (entry.repeat > 0f)
                {
                    entry.time += entry.repeat;
                }
                else
                {
                    invokes.Remove(entry);
                }
                Messages.Invoke(entry.target, entry.method);
            }
        }

        internal static void CancelInvokes(MonoBehaviour target, string name) =>
            invokes.RemoveAll(e => ReferenceEquals(e.target, target) && (name == null || e.name == name));

        static void RunDestroys()
        {
            foreach ((Object obj, float time) in pendingDestroys.ToArray())
            {
                if (time <= Time.time)
                {
                    pendingDestroys.Remove((obj, time));
                    Object.DestroyImmediate(obj);
                }
            }
        }

        static void CompleteEndOfFrame()
        {
            Awaitable[] due;
            lock (endOfFrameAwaitables)
            {
                due = endOfFrameAwaitables.ToArray();
                endOfFrameAwaitables.Clear();
            }
            foreach (Awaitable a in due)
            {
                try
                {
                    a.Complete();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done || co.wait is Coroutine)
                {
                    continue;
                }
                bool due = co.wait switch
                {
                    WaitForEndOfFrame => endOfFrame,
                    WaitForSeconds => !endOfFrame && Time.frameCount > co.waitFrame && Time.time >= co.resumeTime,
                    AsyncOperation op => !endOfFrame && op.isDone,
                    _ => !endOfFrame && Time.frameCount > co.waitFrame,
                };
                if (due)
                {
                    Step(co);
                }
            }
        }

        internal static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0)
                {
                    Finish(co);
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    Finish(co);
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                if (current is Coroutine inner)
                {
                    if (inner.done)
                    {
                        continue;
                    }
                    co.wait = inner;
                    inner.waiters.Add(co);
                    return;
                }
                co.wait = current;
                co.waitFrame = Time.frameCount;
                if (current is WaitForSeconds w)
                {
                    co.resumeTime = Time.time + w.seconds;
                }
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            co.stack.Clear();
            foreach (Coroutine waiter in co.waiters.ToArray())
            {
                if (!waiter.done && ReferenceEquals(waiter.wait, co))
                {
                    waiter.wait = null;
                    Step(waiter);
                }
            }
            co.waiters.Clear();
        }

        internal static void StopCoroutines(MonoBehaviour owner, Coroutine only)
        {
            var stopped = new List<Coroutine>();
            foreach (Coroutine co in coroutines)
            {
                if (!co.done && ReferenceEquals(co.owner, owner) && (only == null || ReferenceEquals(co, only)))
                {
                    co.done = true;
                    stopped.Add(co);
                }
            }
            foreach (Coroutine co in stopped)
            {
                Finish(co);
            }
        }

        static void Shutdown()
        {
            if (shutDown)
            {
                return;
            }
            shutDown = true;
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.destroyed)
                {
                    Messages.Call(b, "OnApplicationQuit");
                }
            }
            Application.RaiseQuitting();
            PlayerPrefs.Save();
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (!go.destroyed && go.transform.parent == null)
                {
                    Object.DestroyImmediate(go);
                }
            }
        }

        internal sealed class MainThreadContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue =
                new ConcurrentQueue<(SendOrPostCallback, object)>();
            internal Thread mainThread;

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == mainThread)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(s =>
                {
                    try
                    {
                        d(s);
                    }
                    finally
                    {
                        done.Set();
                    }
                }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void Pump()
            {
                int count = queue.Count;
                while (count-- > 0 && queue.TryDequeue(out (SendOrPostCallback callback, object state) item))
                {
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
