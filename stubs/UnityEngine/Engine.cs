// Stand-in-only entry point of the engine: runs frames (lifecycle messages, coroutines, Invoke, deferred Destroy), holds the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> _destroyQueue = new List<(Object, float)>();

        /// <summary>Set when the game called Application.Quit().</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>The root GameObjects of the scene, in hierarchy order.</summary>
        public static IEnumerable<GameObject> AllRoots => SceneRoots().ToList();

        public static void Configure(string dataPath, string persistentDataPath)
        {
            Application.dataPath = System.IO.Path.GetFullPath(dataPath).Replace('\\', '/').TrimEnd('/');
            Application.streamingAssetsPath = Application.dataPath + "/StreamingAssets";
            Application.persistentDataPath = System.IO.Path.GetFullPath(persistentDataPath).Replace('\\', '/').TrimEnd('/');
            System.IO.Directory.CreateDirectory(Application.persistentDataPath);
            PlayerPrefs.Reload();
        }

        /// <summary>One frame: time, mouse messages, Start, Update, Invoke, coroutines, legacy animations, LateUpdate, OnWillRenderObject, OnGUI, end-of-frame coroutines, deferred Destroy.</summary>
        public static void Frame(float deltaTime = 1f / 30f)
        {
            // Unity also runs FixedUpdate with its physics step, and calls OnGUI more than once
            // per frame (layout, repaint and input events); this frame has no fixed step and calls
            // OnGUI once per behaviour.
            Time.Advance(deltaTime);
            Input.BeginFrame();
            SendMouseEvents.DoSendMouseEvents();
            RunStarts();
            foreach (var mb in _behaviours.ToArray())
                if (mb.m_Started && Ready(mb)) Messages.Call(mb, "Update");
            RunInvokes();
            StepCoroutines(false);
            Animation.Frame();
            foreach (var mb in _behaviours.ToArray())
                if (mb.m_Started && Ready(mb)) Messages.Call(mb, "LateUpdate");
            // rendering: every enabled renderer is in a camera's view, so its object's behaviours hear OnWillRenderObject
            foreach (var mb in _behaviours.ToArray())
                if (mb.m_Started && Ready(mb) && mb.GetComponent<Renderer>() is Renderer r && r.enabled) Messages.Call(mb, "OnWillRenderObject");
            // immediate-mode GUI pass (OnGUI), after LateUpdate as in Unity; nothing is drawn
            foreach (var mb in _behaviours.ToArray())
                if (mb.m_Started && Ready(mb)) Messages.Call(mb, "OnGUI");
            StepCoroutines(true);
            // Unity completes a pending Destroy before rendering, while here a queued object is
            // removed only at this last step, after OnWillRenderObject, OnGUI and the end-of-frame
            // coroutines.
            ProcessDestroys();
        }

        /// <summary>The player's mouse: where it is and whether its left button is held, from the next frame on; over: the object whose
        /// collider the screen shows under it (the stand-in lays nothing out, so the screen says what a raycast would find), or null.</summary>
        public static void SetMouse(Vector3 position, bool pressed, GameObject over) { Input.Set(position, pressed); SendMouseEvents.over = over; }

        /// <summary>Destroys every object and clears the engine's statics, so a test can start again.</summary>
        public static void Reset()
        {
            foreach (var go in _objects.Where(g => g.transform.parent == null).ToArray())
                if (go.IsAlive) DestroyNow(go);
            foreach (var go in _objects.ToArray()) if (go.IsAlive) DestroyNow(go);
            _objects.Clear();
            _behaviours.Clear();
            _coroutines.Clear();
            _destroyQueue.Clear();
            QuitRequested = false;
            Time.Reset();
            Input.Reset();
            SendMouseEvents.Reset();
            Animation.Reset();
            Random.Reset();
            Caching.Reset();
            PlayerPrefs.Reload();
            Resources.Reset();
            AssetBundle.ResetAll();
            Prefabs.Reset();
            var resetting = Resetting;
            if (resetting != null) resetting();
        }

        /// <summary>Raised by Reset(), for plug-in stand-ins that keep state outside the scene (a new process for them too).</summary>
        public static event System.Action Resetting;

        internal static void RequestQuit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            foreach (var mb in _behaviours.ToArray())
                if (mb.IsAlive && mb.m_GameObject.m_InScene) Messages.Call(mb, "OnApplicationQuit");
        }

        // ---------- registry ----------
        internal static void Register(GameObject go) { _objects.Add(go); }

        static bool Ready(MonoBehaviour mb) =>
            mb.IsAlive && mb.enabled && mb.m_GameObject != null && mb.m_GameObject.m_InScene && mb.m_GameObject.activeInHierarchy;

        internal static List<GameObject> Subtree(GameObject go)
        {
            var list = new List<GameObject>();
            void Walk(Transform t)
            {
                list.Add(t.gameObject);
                foreach (var c in t.m_Children) Walk(c);
            }
            Walk(go.transform);
            return list;
        }

        internal static IEnumerable<GameObject> SceneRoots()
        {
            foreach (var g in _objects.ToArray())
                if (g.IsAlive && g.m_InScene && g.transform.parent == null) yield return g;
        }

        internal static IEnumerable<GameObject> SceneObjects()
        {
            foreach (var r in SceneRoots())
                foreach (var g in Subtree(r)) yield return g;
        }

        internal static int RootIndex(GameObject go) => SceneRoots().ToList().IndexOf(go);
        internal static void SetRootIndex(GameObject go, int index)
        {
            var roots = SceneRoots().ToList();
            roots.Remove(go);
            _objects.Remove(go);
            if (index < 0) index = 0;
            if (index >= roots.Count) { _objects.Add(go); return; }
            _objects.Insert(_objects.IndexOf(roots[index]), go);
        }

        internal static void SetInScene(GameObject go, bool inScene)
        {
            foreach (var g in Subtree(go)) g.m_InScene = inScene;
        }

        internal static IEnumerable<Object> FindObjects(Type type)
        {
            foreach (var g in SceneObjects())
            {
                if (!g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.m_Components.ToArray())
                    if (c.IsAlive && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---------- lifecycle ----------
        /// <summary>Registers a behaviour created by a copy, without messages (they come when the copy enters the scene).</summary>
        internal static void Adopt(MonoBehaviour mb) { _behaviours.Add(mb); }

        internal static void OnComponentAdded(Component c)
        {
            var mb = c as MonoBehaviour;
            if (mb == null) return;
            _behaviours.Add(mb);
            var go = c.m_GameObject;
            if (go.m_InScene && go.activeInHierarchy) AwakeAndEnable(mb);
        }

        static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Messages.Call(mb, "Awake");
            }
            if (!mb.m_OnEnableCalled && Ready(mb))
            {
                mb.m_OnEnableCalled = true;
                Messages.Call(mb, "OnEnable");
            }
        }

        internal static void OnBecameActive(GameObject go)
        {
            if (!go.m_InScene) return;
            foreach (var c in go.m_Components.ToArray())
            {
                var mb = c as MonoBehaviour;
                if (mb == null || !mb.IsAlive) continue;
                if (!go.activeInHierarchy) return;
                AwakeAndEnable(mb);
            }
        }

        internal static void OnBecameInactive(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                var mb = c as MonoBehaviour;
                if (mb == null || !mb.IsAlive) continue;
                StopCoroutines(mb);
                if (mb.m_OnEnableCalled)
                {
                    mb.m_OnEnableCalled = false;
                    Messages.Call(mb, "OnDisable");
                }
            }
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            var mb = b as MonoBehaviour;
            if (mb == null || !mb.IsAlive || mb.m_GameObject == null || !mb.m_GameObject.m_InScene) return;
            if (mb.enabled)
            {
                if (mb.m_GameObject.activeInHierarchy) AwakeAndEnable(mb);
            }
            else if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Messages.Call(mb, "OnDisable");
            }
        }

        internal static void OnParentChanged(GameObject go)
        {
            foreach (var g in Subtree(go))
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && Ready(mb)) Messages.Call(mb, "OnTransformParentChanged");
        }

        static void RunStarts()
        {
            // Start runs once, before the first Update of an active, enabled behaviour.
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (var mb in _behaviours.ToArray())
                {
                    if (mb.m_Started || !mb.m_Awoken || !Ready(mb)) continue;
                    mb.m_Started = true;
                    any = true;
                    Messages.Call(mb, "Start");
                }
                if (!any) break;
            }
        }

        // ---------- destroy ----------
        internal static void ScheduleDestroy(Object obj, float t)
        {
            _destroyQueue.Add((obj, Time.time + Math.Max(0f, t)));
        }

        static void ProcessDestroys()
        {
            var due = _destroyQueue.Where(e => e.due <= Time.time + 1e-6f).ToList();
            _destroyQueue.RemoveAll(e => e.due <= Time.time + 1e-6f);
            foreach (var e in due) if (e.obj.IsAlive) DestroyNow(e.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Component c) DestroyComponent(c);
            else obj.OnEngineDestroy();
        }

        static void DestroyGameObject(GameObject go)
        {
            var all = Subtree(go);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.IsAlive)
                    {
                        StopCoroutines(mb);
                        mb.m_Invokes.Clear();
                        if (mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; Messages.Call(mb, "OnDisable"); }
                    }
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.IsAlive && mb.m_Awoken) Messages.Call(mb, "OnDestroy");
            var p = go.transform.m_Parent;
            if (p != null) { p.m_Children.Remove(go.transform); go.transform.m_Parent = null; }
            foreach (var g in all)
            {
                foreach (var c in g.m_Components)
                    if (c is MonoBehaviour mb) _behaviours.Remove(mb);
                g.OnEngineDestroy();
                _objects.Remove(g);
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                mb.m_Invokes.Clear();
                if (mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; Messages.Call(mb, "OnDisable"); }
                if (mb.m_Awoken) Messages.Call(mb, "OnDestroy");
                _behaviours.Remove(mb);
            }
            c.m_GameObject?.m_Components.Remove(c);
            c.OnEngineDestroy();
        }

        // ---------- coroutines ----------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            owner.m_Coroutines.Add(co);
            _coroutines.Add(co);
            Step(co);
            return co;
        }

        static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (var c in mb.m_Coroutines.ToArray()) c.Stop();
        }

        internal static void Finished(Coroutine co)
        {
            co.m_Owner.m_Coroutines.Remove(co);
            _coroutines.Remove(co);
            // a coroutine that yielded this one resumes at once, as in Unity
            foreach (var w in co.m_Waiters.ToArray())
                if (!w.m_Done && w.m_Owner.IsAlive && w.m_Owner.m_GameObject.activeInHierarchy) Step(w);
            co.m_Waiters.Clear();
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in _coroutines.ToArray())
            {
                if (co.m_Done) continue;
                if (!co.m_Owner.IsAlive || !co.m_Owner.m_GameObject.m_InScene || !co.m_Owner.m_GameObject.activeInHierarchy) continue;
                if (endOfFrame != co.m_WaitEndOfFrame) continue;
                if (!co.Ready()) continue;
                Step(co);
            }
        }

        static void Step(Coroutine co)
        {
            co.m_WaitEndOfFrame = false;
            co.m_Wait = null;
            while (!co.m_Done)
            {
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co.Stop();
                    return;
                }
                if (co.m_Done) return; // the step stopped its own coroutine (its owner was destroyed)
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { co.Stop(); return; }
                    continue;
                }
                var y = top.Current;
                co.m_ResumeFrame = Time.frameCount + 1;
                co.m_ResumeTime = 0f;
                if (y == null) return;
                if (y is WaitForSeconds w) { co.m_ResumeTime = Time.time + w.m_Seconds; return; }
                if (y is WaitForEndOfFrame) { co.m_WaitEndOfFrame = true; co.m_ResumeFrame = 0; return; }
                if (y is Coroutine other) { co.m_Wait = () => other.m_Done; co.m_ResumeFrame = 0; if (other.m_Done) continue; other.m_Waiters.Add(co); return; }
                if (y is AsyncOperation op) { co.m_Wait = () => op.isDone; co.m_ResumeFrame = 0; if (op.isDone) continue; return; }
                if (y is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                return; // any other value: wait one frame
            }
        }

        // ---------- Invoke ----------
        internal sealed class InvokeEntry
        {
            public string method;
            public float due;
            public float repeat;
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat)
        {
            mb.m_Invokes.Add(new InvokeEntry { method = method, due = Time.time + time, repeat = repeat });
        }

        static void RunInvokes()
        {
            foreach (var mb in _behaviours.ToArray())
            {
                if (mb.m_Invokes.Count == 0 || !mb.IsAlive || !mb.m_GameObject.m_InScene || !mb.m_GameObject.activeInHierarchy) continue;
                foreach (var inv in mb.m_Invokes.ToArray())
                {
                    if (inv.due > Time.time + 1e-6f || !mb.m_Invokes.Contains(inv)) continue;
                    if (inv.repeat > 0f) inv.due += inv.repeat;
                    else mb.m_Invokes.Remove(inv);
                    if (!Messages.Call(mb, inv.method))
                        Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + inv.method + " couldn't be called.");
                }
            }
        }
    }
}
