// Stand-in for UnityEngine.Object: the engine's base object (name, lifetime, Destroy/Instantiate/Find).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId = 1;
        int _instanceId;
        string _name;
        internal bool m_Destroyed;

        public Object() { _instanceId = _nextId++; }

        public virtual string name
        {
            get { return _name ?? ""; }
            set { _name = value; }
        }

        public int GetInstanceID() => _instanceId;

        /// <summary>Destroyed objects compare equal to null, as in Unity.</summary>
        internal bool IsAlive => !m_Destroyed;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            var o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return this == o;
        }
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- lifetime ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so any live object is destroyed. Unity refuses to
        /// destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }
        /// <summary>
        /// This stub does nothing here and keeps no object across scene loads, whereas Unity keeps
        /// the target alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Called by the engine when the object is destroyed for good.</summary>
        internal virtual void OnEngineDestroy() { m_Destroyed = true; }

        // ---- copies ----
        public static Object Instantiate(Object original)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return Cloner.Instantiate(original);
        }
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        /// <summary>Copy of a plain asset object (materials, meshes...): all fields copied.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.NewIdentity();
            copy.name = name + "(Clone)";
            return copy;
        }
        internal void NewIdentity() { _instanceId = _nextId++; m_Destroyed = false; }

        // ---- finding ----
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type) => Engine.FindObjects(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindObjects(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Engine.FindObjects(type).ToArray();
    }
}
