// Stand-in for Unity's player loop and object registry (engine not available here).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal sealed class SceneRec { public int handle, buildIndex; public string name; public bool loaded; }

    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> queue = new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();
        internal Thread thread;
        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == thread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }
        public override SynchronizationContext CreateCopy() => this;
        internal void Drain()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
            {
                try { item.Key(item.Value); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    internal static class Engine
    {
        internal const int AssetScene = -1, DontDestroyScene = -2;
        internal static int ActiveSceneHandle;
        internal static readonly Dictionary<int, SceneRec> scenes = new Dictionary<int, SceneRec>();
        internal static readonly List<string> sceneOrder = new List<string>();
        internal static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static int nextSceneHandle = 1;

        static List<GameObject> objects = new List<GameObject>();
        static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static List<Component> pendingWake = new List<Component>();
        static int suspend;
        static List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static List<Coroutine> coroutines = new List<Coroutine>();
        static List<InvokeRec> invokes = new List<InvokeRec>();
        static List<AsyncOperation> sceneOps = new List<AsyncOperation>();
        static string pendingLoad; static LoadSceneMode pendingMode;
        internal static bool inFrame, quitRequested, quitting;
        internal static MainThreadContext context = new MainThreadContext();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrameClock;

        sealed class InvokeRec { public MonoBehaviour owner; public string name; public float at, repeat; }

        static Engine() { NewScene("Untitled", -1); }

        static SceneRec NewScene(string name, int buildIndex)
        {
            var r = new SceneRec { handle = nextSceneHandle++, name = name, buildIndex = buildIndex, loaded = true };
            scenes[r.handle] = r; ActiveSceneHandle = r.handle;
            return r;
        }

        internal static float RealTime => (float)clock.Elapsed.TotalSeconds;

        // ---- registry
        internal static void RegisterGameObject(GameObject g) => objects.Add(g);
        internal static void RegisterComponent(Component c) { if (c is MonoBehaviour mb) behaviours.Add(mb); }
        internal static IEnumerable<GameObject> AllObjects() { for (int i = 0; i < objects.Count; i++) if (!objects[i].destroyed) yield return objects[i]; }
        internal static IEnumerable<GameObject> SceneObjects() => AllObjects().Where(g => !g.isAsset);
        internal static IEnumerable<GameObject> Roots() => SceneObjects().Where(g => g.tr.parentT == null);
        internal static IEnumerable<GameObject> Subtree(GameObject g)
        {
            yield return g;
            foreach (var c in g.tr.children.ToArray()) foreach (var d in Subtree(c.go)) yield return d;
        }
        internal static int RootIndex(GameObject g) => Roots().Where(r => r.sceneHandle == g.sceneHandle).ToList().IndexOf(g);
        internal static void SetRootIndex(GameObject g, int index)
        {
            var roots = Roots().Where(r => r.sceneHandle == g.sceneHandle && r != g).ToList();
            objects.Remove(g);
            if (index < roots.Count) objects.Insert(objects.IndexOf(roots[Math.Max(0, index)]), g); else objects.Add(g);
        }

        // ---- messages
        static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
        internal static MethodInfo FindMethod(Type type, string name, int args)
        {
            var key = (type, name, args);
            if (methodCache.TryGetValue(key, out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args && !x.IsGenericMethodDefinition);
            return methodCache[key] = m;
        }
        internal static bool Send(MonoBehaviour mb, string name, object arg = null, bool hasArg = false)
        {
            var m = hasArg ? FindMethod(mb.GetType(), name, 1) ?? FindMethod(mb.GetType(), name, 0) : FindMethod(mb.GetType(), name, 0);
            if (m == null) return false;
            try
            {
                var r = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (r is IEnumerator e && !mb.destroyed && mb.go.activeInHierarchy) StartCoroutine(mb, e, name);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
            return true;
        }
        static void Broadcast(string name, object arg)
        {
            foreach (var mb in behaviours.ToArray()) if (!mb.destroyed && mb.go.activeInHierarchy) Send(mb, name, arg, arg != null);
        }

        // ---- life cycle
        internal static void Suspend() => suspend++;
        internal static void Resume()
        {
            if (--suspend > 0) return;
            while (pendingWake.Count > 0)
            {
                var list = pendingWake; pendingWake = new List<Component>();
                foreach (var c in list) Wake(c);
            }
        }
        internal static void Wake(Component c)
        {
            if (c.destroyed || c.go == null || !c.go.activeInHierarchy) return;
            if (suspend > 0) { pendingWake.Add(c); return; }
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour mb) Send(mb, "Awake");
                if (c.destroyed || !c.go.activeInHierarchy) return;
            }
            if (c is Behaviour b && b.enabledField && !c.enabledCalled)
            {
                c.enabledCalled = true;
                if (c is MonoBehaviour mb) Send(mb, "OnEnable");
            }
        }
        internal static void Sleep(Component c)
        {
            if (!c.enabledCalled) return;
            c.enabledCalled = false;
            if (c is MonoBehaviour mb) Send(mb, "OnDisable");
        }
        internal static void ActiveChanged(GameObject root, bool nowActive)
        {
            foreach (var g in Subtree(root).ToList())
                foreach (var c in g.comps.ToArray())
                {
                    if (nowActive) Wake(c);
                    else { Sleep(c); if (c is MonoBehaviour mb) StopCoroutines(mb, x => true); }
                }
        }

        // ---- destruction
        internal static void ScheduleDestroy(Object o, float t) => pendingDestroy.Add(new KeyValuePair<Object, float>(o, Time.time + t));
        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                var all = Subtree(g).ToList();
                foreach (var x in all) foreach (var c in x.comps.ToArray()) Sleep(c);
                foreach (var x in all)
                    foreach (var c in x.comps.ToArray())
                        if (!c.destroyed) Finish(c);
                g.tr.parentT?.children.Remove(g.tr);
                g.tr.parentT = null;
                foreach (var x in all) x.destroyed = true;
            }
            else if (o is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead."); return; }
                Sleep(c);
                Finish(c);
                c.go.comps.Remove(c);
            }
            else o.destroyed = true;
        }
        static void Finish(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb, x => true);
                CancelInvokes(mb, null);
                if (mb.awoken) Send(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        // ---- coroutines
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.destroyed || !owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, root = routine, methodName = methodName };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (var co in coroutines) if (co.owner == (object)owner && !co.done && match(co)) co.done = true;
        }
        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                var e = co.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, co.owner); co.done = true; return; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); if (co.stack.Count == 0) co.done = true; continue; }
                var y = e.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y; co.yieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                return;
            }
        }
        /// <summary>
        /// No fixed-timestep loop exists in this stub. FixedUpdate is never sent, and a
        /// WaitForFixedUpdate yield falls through to the frame check below, so it resumes on the
        /// next frame like a plain yield. In Unity, it resumes after the physics step.
        /// </summary>
        static bool Ready(Coroutine co)
        {
            if (co.wait is WaitForEndOfFrame) return false;
            if (co.wait is AsyncOperation op) return op.isDone;
            if (co.wait is Coroutine other) return other.done;
            if (Time.frameCount <= co.yieldFrame) return false;
            if (co.wait is WaitForSeconds) return Time.time >= co.resumeAt;
            return true;
        }
        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.go.activeInHierarchy) { co.done = true; continue; }
                if (endOfFrame ? co.wait is WaitForEndOfFrame : Ready(co)) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // ---- invokes
        internal static void AddInvoke(MonoBehaviour mb, string name, float time, float repeat) =>
            invokes.Add(new InvokeRec { owner = mb, name = name, at = Time.time + time, repeat = repeat });
        internal static void CancelInvokes(MonoBehaviour mb, string name) =>
            invokes.RemoveAll(r => r.owner == (object)mb && (name == null || r.name == name));
        internal static bool IsInvoking(MonoBehaviour mb, string name) =>
            invokes.Any(r => r.owner == (object)mb && (name == null || r.name == name));
        static void RunInvokes()
        {
            foreach (var r in invokes.ToArray())
            {
                if (!invokes.Contains(r) || Time.time < r.at) continue;
                if (r.owner.destroyed) { invokes.Remove(r); continue; }
                if (r.repeat > 0f) r.at += r.repeat; else invokes.Remove(r);
                if (!Send(r.owner, r.name)) Debug.LogError("Trying to Invoke method: " + r.owner.GetType().Name + "." + r.name + " couldn't be called.");
            }
        }

        // ---- scenes
        internal static void RequestLoad(string name, LoadSceneMode mode)
        {
            // A load requested outside a frame runs at once in this stub. A load requested inside
            // a frame runs at the end of that frame. There is no scene asset: the scene's contents
            // come from the Action registered in builders under that name.
            if (inFrame) { pendingLoad = name; pendingMode = mode; } else LoadNow(name, mode);
        }
        internal static AsyncOperation RequestLoadAsync(string name, LoadSceneMode mode)
        {
            var op = new AsyncOperation { sceneName = name, sceneMode = mode };
            sceneOps.Add(op);
            return op;
        }
        internal static bool LoadNow(string name, LoadSceneMode mode, Action beforeBuild = null)
        {
            if (!builders.TryGetValue(name, out var build))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
                return false;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in Roots().Where(r => r.sceneHandle != DontDestroyScene).ToList()) DestroyNow(g);
                foreach (var s in scenes.Values.Where(s => s.handle != DontDestroyScene && s.loaded).ToList())
                {
                    s.loaded = false;
                    SceneManager.RaiseUnloaded(new Scene(s.handle));
                }
            }
            int previous = ActiveSceneHandle;
            var rec = NewScene(name, sceneOrder.IndexOf(name));
            beforeBuild?.Invoke();
            Suspend();
            try { build(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { if (mode == LoadSceneMode.Additive) ActiveSceneHandle = previous; Resume(); }
            SceneManager.RaiseLoaded(new Scene(rec.handle), mode, new Scene(previous));
            return true;
        }

        // ---- frame
        internal static void EnsureContext()
        {
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
            context.thread = Thread.CurrentThread;
        }

        internal static void Frame(float frameSeconds)
        {
            if (quitting) return;
            EnsureContext();
            inFrame = true;
            // What was destroyed between frames (the start's input, which stands for the event system's update) is gone before
            // this frame starts, as an object destroyed during a frame is gone by the next.
            DestroyDue();
            double now = clock.Elapsed.TotalSeconds;
            float dt = frameSeconds > 0f ? frameSeconds : (float)Math.Min(now - lastFrameClock, Time.maximumDeltaTime);
            lastFrameClock = now;
            Time.Advance(dt);

            context.Drain();
            foreach (var op in sceneOps.ToArray())
            {
                // Each async load finishes within a single frame in this stub. While activation is
                // held back, progress sits at 0.9. Once activation is allowed, the scene is built,
                // and progress jumps straight to 1 when Complete runs. In Unity, progress rises
                // over several frames as the scene loads.
                if (!op.allowSceneActivation) { op.progress = 0.9f; continue; }
                sceneOps.Remove(op);
                LoadNow(op.sceneName, op.sceneMode);
                op.Complete();
            }
            for (int i = 0; i < behaviours.Count; i++)
            {
                var mb = behaviours[i];
                if (mb.destroyed || mb.started || !mb.enabledCalled) continue;
                mb.started = true;
                Send(mb, "Start");
            }
            MouseEvents();
            int n = behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                var mb = behaviours[i];
                if (!mb.destroyed && mb.started && mb.enabledCalled) Send(mb, "Update");
            }
            RunInvokes();
            RunCoroutines(false);
            n = behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                var mb = behaviours[i];
                if (!mb.destroyed && mb.started && mb.enabledCalled) Send(mb, "LateUpdate");
            }
            RunCoroutines(true);
            DestroyDue();
            if (pendingLoad != null) { var s = pendingLoad; pendingLoad = null; LoadNow(s, pendingMode); }
            behaviours.RemoveAll(b => b.destroyed);
            objects.RemoveAll(g => g.destroyed);
            Input.EndFrame();
            inFrame = false;
            if (quitRequested) Quit();
        }

        static void DestroyDue()
        {
            var due = pendingDestroy.Where(p => p.Value <= Time.time).ToList();
            pendingDestroy.RemoveAll(p => p.Value <= Time.time);
            foreach (var p in due) DestroyNow(p.Key);
        }

        static GameObject mouseTarget;
        static GameObject MouseHit()
        {
            var cam = Camera.main;
            return cam != null && Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out var hit) && hit.collider != null ? hit.collider.gameObject : null;
        }
        static void SendAll(GameObject g, string message)
        {
            foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour mb && mb.enabledCalled) Send(mb, message);
        }
        /// <summary>
        /// Only left-button down, drag, up and up-as-button messages are sent in this stub, found
        /// by one Physics.Raycast from Camera.main. Unity also sends OnMouseEnter, OnMouseOver and
        /// OnMouseExit, which never arrive here.
        /// </summary>
        static void MouseEvents()
        {
            if (Input.GetMouseButtonDown(0)) { mouseTarget = MouseHit(); if (mouseTarget != null) SendAll(mouseTarget, "OnMouseDown"); }
            else if (mouseTarget != null && Input.GetMouseButton(0)) SendAll(mouseTarget, "OnMouseDrag");
            if (Input.GetMouseButtonUp(0) && mouseTarget != null)
            {
                var target = mouseTarget; mouseTarget = null;
                SendAll(target, "OnMouseUp");
                if (MouseHit() == target) SendAll(target, "OnMouseUpAsButton");
            }
        }

        internal static void Quit()
        {
            if (quitting) return;
            if (inFrame) { quitRequested = true; return; }
            quitting = true;
            Broadcast("OnApplicationQuit", null);
            Application.RaiseQuitting();
            foreach (var g in Roots().ToList()) DestroyNow(g);
            PlayerPrefs.Save();
        }

        internal static void Focus(bool focus) { Broadcast("OnApplicationFocus", focus); Application.RaiseFocus(focus); }
        internal static void Pause(bool pause) => Broadcast("OnApplicationPause", pause);

        internal static void Reset()
        {
            foreach (var g in objects) { g.destroyed = true; foreach (var c in g.comps) c.destroyed = true; }
            objects = new List<GameObject>(); behaviours = new List<MonoBehaviour>(); pendingWake = new List<Component>();
            pendingDestroy = new List<KeyValuePair<Object, float>>(); coroutines = new List<Coroutine>();
            invokes = new List<InvokeRec>(); sceneOps = new List<AsyncOperation>();
            suspend = 0; pendingLoad = null; mouseTarget = null; inFrame = quitRequested = quitting = false;
            scenes.Clear();
            scenes[DontDestroyScene] = new SceneRec { handle = DontDestroyScene, name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };
            NewScene("Untitled", -1);
            context = new MainThreadContext();
            EnsureContext();
            lastFrameClock = clock.Elapsed.TotalSeconds;
            Time.Reset();
            Input.Reset();
        }

        internal static void RunInitializers(bool afterScene)
        {
            var types = new List<Type>();
            // Only types in the assembly that holds Engine are scanned for
            // RuntimeInitializeOnLoadMethod. Unity scans the game's script assemblies.
            try { types.AddRange(typeof(Engine).Assembly.GetTypes()); }
            catch (ReflectionTypeLoadException e) { types.AddRange(e.Types.Where(t => t != null)); }
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            var found = types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => new { m, a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() })
                .Where(x => x.a != null && x.m.GetParameters().Length == 0 && !x.m.ContainsGenericParameters)
                .Where(x => (x.a.loadType == RuntimeInitializeLoadType.AfterSceneLoad) == afterScene)
                .OrderBy(x => Array.IndexOf(order, x.a.loadType)).ToList();
            foreach (var x in found)
            {
                try { x.m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
}
