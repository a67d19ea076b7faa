// Stand-in for UnityEngine.Transform and RectTransform: the scene hierarchy and positions (kept as values, no rendering).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        // ---- local values ----
        public virtual Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value; } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }
        public Vector3 localEulerAngles { get { return m_LocalRotation.eulerAngles; } set { m_LocalRotation = Quaternion.Euler(value); } }

        // ---- world values ----
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_Parent != null ? m_Parent.TransformPoint(local) : local;
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 position
        {
            get { return m_Parent != null ? m_Parent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get { return m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation; }
            set { m_LocalRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        /// <summary>
        /// This is the componentwise product of the local scales up the chain. Unity derives
        /// lossyScale from the world matrix, so the two differ when a parent with non-uniform scale
        /// has a rotated child.
        /// </summary>
        public Vector3 lossyScale => m_Parent != null ? Vector3.Scale(m_Parent.lossyScale, m_LocalScale) : m_LocalScale;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World) position += translation;
            else position += TransformDirection(translation);
        }
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
        public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) m_LocalRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        public void LookAt(Transform target) { if (target != null) LookAt(target.position); }

        // ---- hierarchy ----
        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (m_GameObject == null || m_Destroyed) return;
            if (ReferenceEquals(p, m_Parent)) return;
            if (ReferenceEquals(p, this)) return; // as Unity: a transform made its own parent stays where it is, unreported (ViewShop, ViewTavern do it)
            if (p != null && (p == this || p.IsChildOf(this)))
            {
                Debug.LogError("Cannot make a transform a child of itself or of its children.");
                return;
            }
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            var affected = Engine.Subtree(m_GameObject);
            var before = new bool[affected.Count];
            for (int i = 0; i < affected.Count; i++) before[i] = affected[i].activeInHierarchy && affected[i].m_InScene;

            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            if (p != null && !p.m_GameObject.m_InScene && m_GameObject.m_InScene) Engine.SetInScene(m_GameObject, false);
            else if (p != null && p.m_GameObject.m_InScene && !m_GameObject.m_InScene) Engine.SetInScene(m_GameObject, true);

            if (worldPositionStays)
            {
                rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                position = wp;
            }
            for (int i = 0; i < affected.Count; i++)
            {
                bool now = affected[i].activeInHierarchy && affected[i].m_InScene;
                if (before[i] == now) continue;
                if (now) Engine.OnBecameActive(affected[i]);
                else Engine.OnBecameInactive(affected[i]);
            }
            if (m_GameObject.m_InScene) Engine.OnParentChanged(m_GameObject);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            var parts = n.Split('/');
            Transform cur = this;
            foreach (var part in parts)
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in cur.m_Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
        public Transform FindChild(string n) => Find(n);

        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : Engine.RootIndex(m_GameObject);
        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) { Engine.SetRootIndex(m_GameObject, index); return; }
            var list = m_Parent.m_Children;
            list.Remove(this);
            if (index < 0) index = 0;
            if (index > list.Count) index = list.Count;
            list.Insert(index, this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in m_Children.ToArray()) c.SetParent(null, true); }

        public IEnumerator GetEnumerator() => new Enumerator(this);

        sealed class Enumerator : IEnumerator
        {
            readonly Transform _outer;
            int _index = -1;
            public Enumerator(Transform outer) { _outer = outer; }
            public object Current => _outer.GetChild(_index);
            public bool MoveNext() { int count = _outer.childCount; return ++_index < count; }
            public void Reset() { _index = -1; }
        }

        /// <summary>Swaps the plain Transform of a GameObject for a RectTransform (what Unity does when a UI component is added).</summary>
        internal static RectTransform ReplaceWithRect(GameObject go)
        {
            var old = go.transform;
            var rt = new RectTransform();
            rt.m_GameObject = go;
            rt.m_LocalPosition = old.m_LocalPosition;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            foreach (var c in old.m_Children) { c.m_Parent = rt; rt.m_Children.Add(c); }
            old.m_Children.Clear();
            old.m_Parent = null;
            old.m_Destroyed = true;
            go.m_Components[0] = rt;
            return rt;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _anchoredPosition = Vector2.zero;
        Vector2 _sizeDelta = new Vector2(100f, 100f);
        Vector2 _pivot = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        internal void CopyRectFrom(RectTransform o)
        {
            _anchorMin = o._anchorMin; _anchorMax = o._anchorMax; _anchoredPosition = o._anchoredPosition;
            _sizeDelta = o._sizeDelta; _pivot = o._pivot;
        }

        public Vector2 anchorMin { get { return _anchorMin; } set { _anchorMin = value; } }
        public Vector2 anchorMax { get { return _anchorMax; } set { _anchorMax = value; } }
        public Vector2 sizeDelta { get { return _sizeDelta; } set { _sizeDelta = value; } }
        public Vector2 pivot { get { return _pivot; } set { _pivot = value; } }
        public Vector2 anchoredPosition { get { return _anchoredPosition; } set { _anchoredPosition = value; } }
        public Vector3 anchoredPosition3D
        {
            get { return new Vector3(_anchoredPosition.x, _anchoredPosition.y, m_LocalPosition.z); }
            set { _anchoredPosition = new Vector2(value.x, value.y); m_LocalPosition.z = value.z; }
        }

        Rect ParentRect
        {
            get
            {
                var p = m_Parent as RectTransform;
                if (p != null) return p.rect;
                return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
            }
        }
        Vector2 AnchorReference
        {
            get
            {
                if (!(m_Parent is RectTransform)) return Vector2.zero;
                var pr = ParentRect;
                var a = new Vector2(Mathf.LerpUnclamped(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.LerpUnclamped(_anchorMin.y, _anchorMax.y, _pivot.y));
                return pr.position + Vector2.Scale(a, pr.size);
            }
        }

        /// <summary>localPosition follows anchoredPosition as in Unity (localPosition.xy = anchor reference point + anchoredPosition).</summary>
        public override Vector3 localPosition
        {
            get { var r = AnchorReference + _anchoredPosition; return new Vector3(r.x, r.y, m_LocalPosition.z); }
            set { _anchoredPosition = new Vector2(value.x, value.y) - AnchorReference; m_LocalPosition = value; }
        }

        public Rect rect
        {
            get
            {
                var size = m_Parent is RectTransform ? Vector2.Scale(ParentRect.size, _anchorMax - _anchorMin) + _sizeDelta : _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get { return _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot); }
            set
            {
                var offset = value - (_anchoredPosition - Vector2.Scale(_sizeDelta, _pivot));
                _sizeDelta -= offset;
                _anchoredPosition += Vector2.Scale(offset, Vector2.one - _pivot);
            }
        }
        public Vector2 offsetMax
        {
            get { return _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot); }
            set
            {
                var offset = value - (_anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot));
                _sizeDelta += offset;
                _anchoredPosition += Vector2.Scale(offset, _pivot);
            }
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var sd = _sizeDelta;
            var parentSize = ParentRect.size;
            sd[i] = size - parentSize[i] * (_anchorMax[i] - _anchorMin[i]);
            _sizeDelta = sd;
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
