// Stand-in for UnityEngine.UI.ScrollRect: no dragging; keeps its settings and velocity, and maps the
// normalized scroll positions to the content's anchored position the way Unity does (content bounds
// against the viewport).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] float m_Elasticity = 0.1f;
        [SerializeField] bool m_Inertia = true;
        [SerializeField] float m_DecelerationRate = 0.135f;
        [SerializeField] float m_ScrollSensitivity = 1.0f;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] Scrollbar m_HorizontalScrollbar;
        [SerializeField] Scrollbar m_VerticalScrollbar;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        /// <summary>
        /// Stored and zeroed only. Unity's LateUpdate moves the content by it and slows it by
        /// decelerationRate when inertia is on, which nothing here does.
        /// </summary>
        Vector2 m_Velocity;
        bool m_Dragging;

        /// <summary>The scrolled content; a ScrollRect made without a prefab gets an empty child "Content", as a UI prefab would hold.</summary>
        public RectTransform content
        {
            get
            {
                if (m_Content == null)
                {
                    var go = new GameObject("Content", typeof(RectTransform));
                    go.transform.SetParent(transform, false);
                    m_Content = (RectTransform)go.transform;
                }
                return m_Content;
            }
            set { m_Content = value; }
        }
        public bool horizontal { get { return m_Horizontal; } set { m_Horizontal = value; } }
        public bool vertical { get { return m_Vertical; } set { m_Vertical = value; } }
        public MovementType movementType { get { return m_MovementType; } set { m_MovementType = value; } }
        public float elasticity { get { return m_Elasticity; } set { m_Elasticity = value; } }
        public bool inertia { get { return m_Inertia; } set { m_Inertia = value; } }
        public float decelerationRate { get { return m_DecelerationRate; } set { m_DecelerationRate = value; } }
        public float scrollSensitivity { get { return m_ScrollSensitivity; } set { m_ScrollSensitivity = value; } }
        public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
        public Scrollbar horizontalScrollbar { get { return m_HorizontalScrollbar; } set { m_HorizontalScrollbar = value; } }
        public Scrollbar verticalScrollbar { get { return m_VerticalScrollbar; } set { m_VerticalScrollbar = value; } }
        public ScrollRectEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
        public Vector2 velocity { get { return m_Velocity; } set { m_Velocity = value; } }

        protected RectTransform viewRect
        {
            get { return m_Viewport != null ? m_Viewport : (RectTransform)transform; }
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set
            {
                SetNormalizedPosition(value.x, 0);
                SetNormalizedPosition(value.y, 1);
            }
        }

        public float horizontalNormalizedPosition
        {
            get { return GetNormalizedPosition(0); }
            set { SetNormalizedPosition(value, 0); }
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalizedPosition(1); }
            set { SetNormalizedPosition(value, 1); }
        }

        // Content bounds in the viewport's frame (origin at the viewport's lower-left corner).
        void ContentBounds(int axis, out float contentMin, out float contentSize, out float viewSize)
        {
            // Here only the content's rect, anchorMin, pivot and anchoredPosition count, with the
            // viewport's lower edge at zero. Unity builds the bounds from the content's world
            // corners in viewport space, so its result also follows the content's scale and
            // rotation.
            Rect view = viewRect.rect;
            viewSize = axis == 0 ? view.width : view.height;
            Rect c = m_Content.rect;
            contentSize = axis == 0 ? c.width : c.height;
            float anchor = axis == 0 ? m_Content.anchorMin.x : m_Content.anchorMin.y;
            float pivot = axis == 0 ? m_Content.pivot.x : m_Content.pivot.y;
            float anchored = axis == 0 ? m_Content.anchoredPosition.x : m_Content.anchoredPosition.y;
            contentMin = anchor * viewSize + anchored - pivot * contentSize;
        }

        float GetNormalizedPosition(int axis)
        {
            if (content == null)
            {
                return 0f;
            }
            ContentBounds(axis, out float contentMin, out float contentSize, out float viewSize);
            if (contentSize <= viewSize)
            {
                return 0f > contentMin ? 1f : 0f;
            }
            return (0f - contentMin) / (contentSize - viewSize);
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (content == null)
            {
                return;
            }
            ContentBounds(axis, out float contentMin, out float contentSize, out float viewSize);
            float hiddenLength = contentSize - viewSize;
            float newContentMin = 0f - value * hiddenLength;
            Vector2 anchored = m_Content.anchoredPosition;
            float newAnchored = (axis == 0 ? anchored.x : anchored.y) + newContentMin - contentMin;
            float current = axis == 0 ? anchored.x : anchored.y;
            if (Mathf.Abs(current - newAnchored) > 0.01f)
            {
                if (axis == 0)
                {
                    anchored.x = newAnchored;
                    m_Velocity.x = 0f;
                }
                else
                {
                    anchored.y = newAnchored;
                    m_Velocity.y = 0f;
                }
                m_Content.anchoredPosition = anchored;
                // Fires at once inside the setter. Unity raises onValueChanged from LateUpdate
                // once it sees the content position or bounds change.
                m_OnValueChanged.Invoke(normalizedPosition);
            }
        }

        public virtual void StopMovement()
        {
            m_Velocity = Vector2.zero;
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (!IsActive())
            {
                return;
            }
            m_Dragging = true;
        }

        /// <summary>
        /// Does nothing here. In Unity, OnDrag moves the content by the pointer's movement within
        /// the movementType limits.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            m_Dragging = false;
        }

        /// <summary>
        /// Does nothing here. In Unity, the scroll wheel moves the content by its delta times
        /// scrollSensitivity.
        /// </summary>
        public virtual void OnScroll(PointerEventData data) { }

        protected override void OnDisable()
        {
            m_Dragging = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }
    }
}
