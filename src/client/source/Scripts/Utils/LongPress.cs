/*
 * Tells a long press from a click by timing how long the pointer stays down. OnPointerDown starts
 * the count. Update adds frame time and fires onLongPressStart once the count reaches
 * longPressThreshold. OnPointerUp fires onLongPressEnd after a long press, or onClickEvent
 * otherwise, then resets. A round timer taken in Start is shown during the press and hidden on
 * release.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

namespace Bellanor
{
    /// <summary>
    /// Add LongPress behaviour to control such as Button
    /// </summary>
    public class LongPress : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
    {
        public string roundTimerImageName;
        public delegate bool CanShowTimer();
        public CanShowTimer canShowTimer;

        public float longPressThreshold = 0.5f;
        public float showRoundThreshold = 0.1f;
        private float _deltaTime;

        private bool _isPressing = false;
        private bool _isLongPressing = false;
        public bool isLongPressing { get { return _isLongPressing; } }

        private RoundTimer _roundTimer;


        public Action onLongPressStart;
        public Action onLongPressEnd;
        public Action onClickEvent;
        public Action<PointerEventData> onDragEvent;
        // Use this for initialization
        protected override void Start()
        {
            if (!string.IsNullOrEmpty(roundTimerImageName))
            {
                // The timer is taken once, at Start, and only when an image name is set and
                // canShowTimer is absent or returns true.
                if (canShowTimer == null || canShowTimer())
                    _roundTimer = WindowManager.instance.roundTimer;
            }
        }

        protected override void OnDisable()
        {
            // Disabling mid-press runs the release path, so the end or click callbacks still fire,
            // with a null event.
            if (_isPressing)
                OnPointerUp(null);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Drags are forwarded only after the press has become a long press.
            if (onDragEvent != null && _isLongPressing)
                onDragEvent.Fire(eventData);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _isPressing = true;
            _deltaTime = 0;
        }

        private void StartRoundTimer(float timeToFill)
        {
            _roundTimer.StartTimer(roundTimerImageName, timeToFill);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (_roundTimer != null)
                _roundTimer.gameObject.SetActive(false);

            if (_isLongPressing)
            {
                if (onLongPressEnd != null)
                    onLongPressEnd.Fire();
            }
            else
            {
                if (onClickEvent != null)
                {
                    onClickEvent.Fire();
                }
            }
            _isPressing = false;
            _isLongPressing = false;
            _deltaTime = 0;
        }

        private void Update()
        {
            if(_isPressing)
            {
                if (_deltaTime >= longPressThreshold)
                {
                    if (!_isLongPressing)
                    {
                        _isLongPressing = true;
                        Utils.Fire(onLongPressStart);
                    }
                }

                if(_roundTimer != null && !_roundTimer.gameObject.activeInHierarchy)
                {
                    if (_deltaTime > showRoundThreshold)
                    {
                        // With the defaults of 0.1 and 0.5, the timer starts once more than 0.1 s
                        // has passed and fills over the remaining 0.4 s.
                        StartRoundTimer(longPressThreshold - showRoundThreshold);
                    }
                }

                // Time is added after the checks, so each frame tests only the time of earlier
                // frames.
                _deltaTime += Time.deltaTime;
            }
        }
    }
}
