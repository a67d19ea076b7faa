// Stand-in for UnityEngine's yield instructions: Coroutine, WaitForSeconds, WaitForEndOfFrame, CustomYieldInstruction, AsyncOperation and its requests.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal string m_MethodName;
        internal bool m_Done;
        internal bool m_WaitEndOfFrame;
        internal int m_ResumeFrame;
        internal float m_ResumeTime;
        internal Func<bool> m_Wait;
        internal readonly List<Coroutine> m_Waiters = new List<Coroutine>();

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            m_Owner = owner;
            m_Root = root;
            m_Stack.Push(root);
        }

        internal bool Ready()
        {
            if (m_WaitEndOfFrame) return true;
            if (m_Wait != null) return m_Wait();
            return Time.frameCount >= m_ResumeFrame && Time.time + 1e-6f >= m_ResumeTime;
        }

        internal void Stop()
        {
            if (m_Done) return;
            m_Done = true;
            m_Stack.Clear();
            Engine.Finished(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>A load that completes when the engine says so (loads here finish on the next frame).</summary>
    public class AsyncOperation : YieldInstruction
    {
        internal int m_DoneFrame;

        internal AsyncOperation() { m_DoneFrame = Time.frameCount + 1; }

        public bool isDone => Time.frameCount >= m_DoneFrame;
        public float progress => isDone ? 1f : 0f;
        /// <summary>
        /// In Unity, a scene load with this set to false stops at progress 0.9 with isDone false;
        /// in this stub the flag is stored and never read, so the operation still finishes on the
        /// next frame.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }

    public class AssetBundleRequest : AsyncOperation
    {
        internal Object m_Asset;
        internal Object[] m_All;
        public Object asset => m_Asset;
        public Object[] allAssets => m_All ?? (m_Asset != null ? new[] { m_Asset } : new Object[0]);
    }
}
