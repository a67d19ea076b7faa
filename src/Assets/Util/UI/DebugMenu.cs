/*
 * Debug menu component that tracks whether the menu is showing and opens it from the minus key or
 * a held multi-touch gesture. While the menu is showing, the current EventSystem is disabled so
 * the game UI beneath ignores input. The static Instance and Active properties expose it to the
 * section and GUI helpers.
 */
using System.Collections.Generic;
using UnityEngine;
using UConsole = Opencoding.Console;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Bellanor
{
    public class DebugMenu : MonoBehaviour

    {
        public List<DebugMenuSection> DebugMenuSections = new List<DebugMenuSection>();
        public GUIStyle GUIStyle;
        EventSystem _eventSystem;
        private bool m_showing = false;
        Vector2 _navigationScroll = new Vector2();
        DebugMenuSection _currentSection = null;
        public static DebugMenu Instance { get; private set; }
        public static bool Active
        {
            get
            {
                // False when no instance exists, so callers need no null check.
                return Instance != null && Instance.Showing;
            }
        }

        public bool Showing
        {
            get
            {
                return m_showing;
            }
            set
            {
                // Only a real change touches the EventSystem.
                if (m_showing != value)
                {
                    m_showing = value;
                    if (_eventSystem != null)
                    {
                        _eventSystem.enabled = !m_showing;
                    }
                }
            }
        }

        void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        // Use this for initialization
        void Start()
        {
            _eventSystem = EventSystem.current;
        }

        private void OnDestroy()
        {
            // Each static reference is cleared only when it still points at this object or its
            // style, so destroying a duplicate leaves the live one in place.
            if (Instance == this)
            {
                Instance = null;
            }

            if (DebugMenuGUI.GUIStyle == GUIStyle)
            {
                DebugMenuGUI.GUIStyle = null;
            }
        }

        public void AddDebugMenuSection(DebugMenuSection section)
        {
        }

        int _touchCount;
        float _gestureTime;

        // Update is called once per frame
        void Update()
        {
            if (Input.GetKeyUp(KeyCode.Minus))
            {
                Showing = !Showing;
            }

            // The gesture only opens the menu; closing it uses the minus key.
            if (!Showing)
            {
                int touchCount = Input.touches.Length;
                if (touchCount >= 4)
                {
                    _gestureTime += Time.deltaTime;
                }
                else
                {
                    _gestureTime = 0.0f;
                }

                // Four or more touches must be held for 2 continuous seconds, and any frame with
                // fewer resets the timer; at 60 fps that is about 120 frames.
                if (_gestureTime >= 2.0f)
                {
                    Showing = true;
                }
            }
        }
    }
}
