// Stand-in for UnityEngine.Events (UnityAction delegates, UnityEvent with listeners added from code).
// Invoke calls the listeners in the order they were added; a listener added or removed while the
// event runs takes effect from the next Invoke, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        readonly List<Delegate> _listeners = new List<Delegate>();

        protected void AddDelegate(Delegate d)
        {
            if (d == null)
            {
                throw new ArgumentNullException("call");
            }
            _listeners.Add(d);
        }

        protected void RemoveDelegate(Delegate d)
        {
            if (d == null)
            {
                return;
            }
            // Unity removes every registration of the same target and method.
            _listeners.RemoveAll(x => x.Method == d.Method && Equals(x.Target, d.Target));
        }

        protected Delegate[] Snapshot()
        {
            return _listeners.ToArray();
        }

        public void RemoveAllListeners()
        {
            _listeners.Clear();
        }

        /// <summary>Listeners added from code (Unity: runtime listeners; there are no persistent ones here).</summary>
        public int GetPersistentEventCount()
        {
            return 0;
        }

        /// <summary>Stand-in only: how many listeners are registered.</summary>
        public int listenerCount
        {
            get { return _listeners.Count; }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddDelegate(call); }
        public void RemoveListener(UnityAction call) { RemoveDelegate(call); }

        public void Invoke()
        {
            foreach (Delegate d in Snapshot())
            {
                ((UnityAction)d)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0> call) { RemoveDelegate(call); }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Snapshot())
            {
                ((UnityAction<T0>)d)(arg0);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { RemoveDelegate(call); }

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate d in Snapshot())
            {
                ((UnityAction<T0, T1>)d)(arg0, arg1);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0, T1, T2> call) { RemoveDelegate(call); }

        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (Delegate d in Snapshot())
            {
                ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2);
            }
        }
    }
}
