// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (lifecycle messages, coroutines, Invoke).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        /// <summary>
        /// Unity reports an error for a tag that is not in the project's tag list, both when this
        /// setter is used and in CompareTag; this stub stores and compares any string.
        /// </summary>
        public string tag { get { return m_GameObject.tag; } set { m_GameObject.tag = value; } }
        public bool CompareTag(string t) => m_GameObject.tag == t;
        public override string name
        {
            get { return m_GameObject != null ? m_GameObject.name : base.name; }
            set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_GameObject.GetComponentInChildren(t);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t) => m_GameObject.GetComponentsInChildren(t);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public Component GetComponentInParent(Type t) => m_GameObject.GetComponentInParent(t);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Engine.OnEnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => _enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // engine state
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_OnEnableCalled;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        internal readonly List<Engine.InvokeEntry> m_Invokes = new List<Engine.InvokeEntry>();

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.m_InScene || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Messages.Find(GetType(), methodName, value == null ? 0 : 1);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            var r = m.Invoke(this, value == null ? new object[0] : new[] { value }) as IEnumerator;
            if (r == null) return null;
            var co = StartCoroutine(r);
            if (co != null) co.m_MethodName = methodName;
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in m_Coroutines.ToArray()) if (c.m_Root == routine) c.Stop();
        }
        public void StopCoroutine(string methodName)
        {
            foreach (var c in m_Coroutines.ToArray()) if (c.m_MethodName == methodName) c.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (var c in m_Coroutines.ToArray()) c.Stop();
        }

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => m_Invokes.Clear();
        public void CancelInvoke(string methodName) => m_Invokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking() => m_Invokes.Count > 0;
        public bool IsInvoking(string methodName) => m_Invokes.Exists(i => i.method == methodName);

        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>Finds and calls the message methods Unity calls by name (any visibility, declared anywhere below MonoBehaviour).</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> _cache = new Dictionary<(Type, string, int), MethodInfo>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static MethodInfo Find(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out var cached)) return cached;
                MethodInfo found = null;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    foreach (var m in t.GetMethods(Flags))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition) continue;
                        if (m.GetParameters().Length != argCount) continue;
                        found = m; break;
                    }
                    if (found != null) break;
                }
                _cache[key] = found;
                return found;
            }
        }

        public static bool Has(MonoBehaviour mb, string name) => Find(mb.GetType(), name, 0) != null;

        /// <summary>Calls a message; exceptions are logged as Unity does and do not stop the frame.</summary>
        public static bool Call(MonoBehaviour mb, string name)
        {
            var m = Find(mb.GetType(), name, 0);
            if (m == null) return false;
            Run(mb, m, null);
            return true;
        }

        public static bool Send(MonoBehaviour mb, string name, object value)
        {
            var m = Find(mb.GetType(), name, 1);
            if (m != null) { Run(mb, m, new[] { value }); return true; }
            m = Find(mb.GetType(), name, 0);
            if (m != null) { Run(mb, m, null); return true; }
            return false;
        }

        public static void Run(MonoBehaviour mb, MethodInfo m, object[] args)
        {
            try
            {
                var r = m.Invoke(mb, args);
                if (r is IEnumerator e && m.ReturnType == typeof(IEnumerator) && mb.m_GameObject != null && mb.m_GameObject.activeInHierarchy)
                    Engine.StartCoroutine(mb, e); // Start() declared as IEnumerator runs as a coroutine
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }
    }
}
