/*
 * Extends ButtonController so that a tap fires onTick once, and holding fires onTick repeatedly at
 * unitPerSeconds per second. When the LongPress component starts a hold, the tap listener is
 * removed so the release does not add an extra tick. When the hold ends, the timers reset and the
 * listener is restored.
 */
using System;
using UnityEngine;

namespace Bellanor
{
    [RequireComponent(typeof(LongPress))]
    [ExecuteInEditMode]
    public class ButtonLongPressController : ButtonController
    {
        float _timer;
        float _lastTimer;
        LongPress _longPress;
        public float unitPerSeconds = 1;
        
        public Action onTick;

        protected override void Awake()
        {
            base.Awake();
            _longPress = GetComponent<LongPress>();
        }

        protected override void Start()
        {
            base.Start();
            onClick.AddListener(OnLongPressClick);
            _longPress.onLongPressStart += OnStartLongPress;
            _longPress.onLongPressEnd += OnEndLongPress;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            onClick.RemoveListener(OnLongPressClick);
            _longPress.onLongPressStart -= OnStartLongPress;
            _longPress.onLongPressEnd -= OnEndLongPress;
        }

        void OnLongPressClick()
        {
            Utils.Fire(onTick);
        }

        void OnStartLongPress()
        {
            onClick.RemoveListener(OnLongPressClick);
        }

        void OnEndLongPress()
        {
            _timer = 0;
            _lastTimer = 0;
            onClick.AddListener(OnLongPressClick);
        }

        /// <summary>
        /// Ticks are derived from total elapsed time, not counted per frame, so a slow frame can
        /// fire several. With unitPerSeconds 4, unit is 0.25 s; 0.6 s since _lastTimer gives
        /// Convert.ToInt64(2.4) = 2 ticks, and _lastTimer advances 0.5 s, carrying the remaining
        /// 0.1 s. Convert.ToInt64 rounds to nearest instead of truncating, so 2.6 units yields 3
        /// ticks.
        /// </summary>
        void Update()
        {
            if (_longPress.isLongPressing)
            {
                _timer += Time.deltaTime;

                float unit = 1 / unitPerSeconds;

                long i = Convert.ToInt64((_timer - _lastTimer) / unit);

                for (int a = 0; a < i; a++)
                {
                    Utils.Fire(onTick);
                }

                if (i > 0)
                {
                    _lastTimer += (i * unit);
                }
            }
        }
    }
}
