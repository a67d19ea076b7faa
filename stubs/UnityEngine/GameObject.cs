// Stand-in for UnityEngine.GameObject: a node of the scene holding components, active state, tag and layer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool _activeSelf = true;
        /// <summary>False for prefab assets (loaded, not in the scene): they get no messages and are not found.</summary>
        internal bool m_InScene = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool inScene)
        {
            base.name = name;
            m_InScene = inScene;
            var tr = new Transform();
            tr.m_GameObject = this;
            m_Components.Add(tr);
            Engine.Register(this);
        }

        public Transform transform => (Transform)m_Components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is stored and compared here; Unity throws a UnityException when a tag that is
        /// not defined in the tag manager is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for other
        /// values.
        /// </summary>
        public int layer { get; set; }
        public bool CompareTag(string t) => tag == t;

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (!_activeSelf || m_Destroyed) return false;
                var p = transform.parent;
                return p == null ? true : p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || _activeSelf == value) return;
            var affected = Engine.Subtree(this);
            var before = affected.Select(g => g.activeInHierarchy).ToArray();
            _activeSelf = value;
            for (int i = 0; i < affected.Count; i++)
            {
                bool now = affected[i].activeInHierarchy;
                if (before[i] == now) continue;
                if (now) Engine.OnBecameActive(affected[i]);
                else Engine.OnBecameInactive(affected[i]);
            }
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform) return transform;
                return Transform.ReplaceWithRect(this);
            }
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
                throw new ArgumentException("Cannot add component of type " + componentType);
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            Engine.OnComponentAdded(c);
            return c;
        }

        static bool Fits(Component c, Type t) => !c.m_Destroyed && t.IsInstanceOfType(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (Fits(c, type)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && c.GetType().Name == type) return c;
            return null;
        }
        public T[] GetComponents<T>() => m_Components.Where(c => Fits(c, typeof(T))).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => m_Components.Where(c => Fits(c, type)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (var g in Engine.Subtree(this))
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                var c = g.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            foreach (var g in Engine.Subtree(this))
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                list.AddRange(g.GetComponents(type));
            }
            return list.ToArray();
        }
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
        public Component GetComponentInParent(Type type)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool found = false;
            foreach (var c in m_Components.ToArray())
            {
                var mb = c as MonoBehaviour;
                if (mb == null || c.m_Destroyed) continue;
                if (Messages.Send(mb, methodName, value)) found = true;
            }
            if (!found && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- finding ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                bool rooted = name.StartsWith("/");
                var path = name.TrimStart('/');
                var parts = path.Split(new[] { '/' }, 2);
                foreach (var root in Engine.SceneRoots())
                {
                    if (root.name != parts[0]) continue;
                    var t = parts.Length > 1 ? root.transform.Find(parts[1]) : root.transform;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                if (rooted) return null;
                foreach (var g in Engine.SceneObjects())
                {
                    if (!g.activeInHierarchy || g.name != parts[0] || g.transform.parent == null) continue;
                    var t = parts.Length > 1 ? g.transform.Find(parts[1]) : g.transform;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var g in Engine.SceneObjects())
                if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// A tag that is not defined gives an empty array here, and FindWithTag then gives null;
        /// Unity throws a UnityException for a tag that is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Engine.SceneObjects().Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        internal override void OnEngineDestroy()
        {
            base.OnEngineDestroy();
            foreach (var c in m_Components) c.m_Destroyed = true;
        }
    }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }
}
