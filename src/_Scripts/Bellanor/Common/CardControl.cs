/*
 * Base for cards that fire onLongPress once after being held for more than LONGPRESS_TIME seconds.
 * Pointer down marks this card as the shared _currentLongPress and as pressed, and Update adds
 * hold time only while this card is still current. After SHOW_ROUNDTIMER_THREASHOLD seconds, the
 * shared round timer from WindowManager is shown if it was picked up on press. Any frame that is
 * not counting resets the time and the sent flag.
 */
using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bellanor
{
    public abstract class CardControl : SelectableObjectControl, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Shared by every card, so only the most recently pressed card counts a hold; pressing
        /// another card stops the first one from accumulating.
        /// </summary>
        private static CardControl _currentLongPress;
        private bool               _useLongPress;
        private bool               _isPressed;
        private float              _currentTime;
        private bool               _eventSent;

        public ButtonController selectionButton;
        public Action onLongPress;
        public string roundTimerImageName;

        private RoundTimer _roundTimer;
        const float LONGPRESS_TIME = 1.0f;
        const float SHOW_ROUNDTIMER_THREASHOLD = 0.3f;

        private bool isCurrentLongPressSelected
        {
            get
            {
                return _currentLongPress == this;
            }
        }

        public bool useLongPress
        {
            get { return _useLongPress; }
            set
            {
                _useLongPress = value;
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            _currentLongPress = this;
            _isPressed = true;

            // The round timer is picked up only when an image name, a handler and long press are
            // all present. Otherwise _roundTimer is null and no timer is shown or hidden by this
            // card.
            if(roundTimerImageName != null && onLongPress != null && _useLongPress) {
                _roundTimer = WindowManager.instance.roundTimer;
            } else {
                _roundTimer = null;
            }
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            _isPressed = false;

            if(_roundTimer != null) {
                _roundTimer.gameObject.SetActive(false);
            }
        }

        protected virtual void Update()
        {
            if (_useLongPress && _isPressed && isCurrentLongPressSelected)
            {
                _currentTime += UnityEngine.Time.deltaTime;

                // The check is strictly greater, so the event fires on the first frame past one
                // second. Clearing _isPressed afterwards sends the next Update into the reset
                // branch, so holding longer does not fire again before a new press.
                if (!_eventSent && _currentTime > LONGPRESS_TIME)
                {
                    _eventSent = true;

                    // If the selection button is disabled, the hold is used up without firing
                    // onLongPress.
                    if(selectionButton.enabled) {
                        Utils.Fire(onLongPress);
                        WindowManager.instance.roundTimer.gameObject.SetActive(false);
                    }

                    _isPressed = false;
                }

                if(_roundTimer != null) {
                    if(_isPressed && !_roundTimer.gameObject.activeInHierarchy && _currentTime > SHOW_ROUNDTIMER_THREASHOLD) {
                        // The timer runs for the remaining 0.7 s (1.0 − 0.3), so it completes when
                        // the event fires. Because it is started only while its object is inactive
                        // in the hierarchy, it is not restarted on every frame once shown.
                        _roundTimer.StartTimer(roundTimerImageName, LONGPRESS_TIME - SHOW_ROUNDTIMER_THREASHOLD);
                    }
                }
            }
            else
            {
                _eventSent = false;
                _currentTime = 0;
            }
        }
    }
}
