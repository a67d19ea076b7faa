/*
 * Tells a tap on a hero from a long press. Pressing down starts a hold only when canShowTimer
 * allows it. Update adds up the time held while no UI layer is open, shows the round timer once
 * timerShowAfter has passed and fires the hero's onLongPress at timerDuration. On release, onClick
 * fires if the hold was shorter than timerDuration and no long press fired, and then the timer is
 * stopped and reset.
 */
namespace Bellanor
{
    using System;
    using UnityEngine;

    public class PvPHeroCollider : InputBehaviour
    {
        #region Private Field

        private RoundTimer _roundTimer;
        private bool _isTimerStarted;
        /// <summary>
        /// Seconds held so far. Only StopRoundTimer resets it, and StopRoundTimer does nothing
        /// while _roundTimer is null.
        /// </summary>
        private float _deltaTime;
        /// <summary>
        /// Keeps the release that follows a long press from also counting as a click.
        /// </summary>
        private bool _isLongPressFired;

        #endregion

        #region Public Field

        public string roundTimerImageName;
        public float timerDuration;
        public float timerShowAfter;

        public Action onClick;

        #endregion
        

        #region Properites

        public PvPHero hero { get; set; }

        /// <summary>
        /// Every condition must hold: a hero with a Customer, an attacker, no hold already running,
        /// a round timer, and at least one onLongPress handler.
        /// </summary>
        public bool canShowTimer { get { return hero != null && hero.hero != null && hero.heroType == PvPHero.HeroType.Attacker && !_isTimerStarted && _roundTimer != null && (hero.onLongPress != null);}}

        #endregion

        #region Unity Method

        protected override void Start()
        {
            base.Start();
            if (!string.IsNullOrEmpty(roundTimerImageName))
            {
                // Without an image name there is no timer, so canShowTimer is false and a long
                // press can never start.
                _roundTimer = WindowManager.instance.roundTimer;
            }
        }

        #endregion

        #region Overridable

        protected override void OnInputMouseUpAsButton()
        {
            base.OnInputMouseUpAsButton();
            // For example, with timerDuration 1, a release after 0.4 s fires onClick. After a long
            // press the flag blocks the click.
            if (_deltaTime < timerDuration && !_isLongPressFired)
            {
                Utils.Fire(onClick);
            }
            _isLongPressFired = false;
            StopRoundTimer();
        }

        protected override void OnInputMouseDown()
        {
            base.OnInputMouseDown();
            _isLongPressFired = false;
            if (canShowTimer)
            {
                _isTimerStarted = true;
            }
        }

        #endregion

        #region Private Method

        private void StartRoundTimer(float timeToFill)
        {
            _roundTimer.StartTimer(roundTimerImageName, timeToFill);
        }

        private void StopRoundTimer()
        {
            if (_roundTimer != null)
            {
                _isTimerStarted = false;
                _roundTimer.gameObject.SetActive(false);
                _deltaTime = 0;
            }
        }

        private void Update()
        {
            // Opening any UI layer cancels the hold. The else branch does not reset _deltaTime.
            if (_isTimerStarted && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
            {
                if (_deltaTime >= timerDuration)
                {
                    _isTimerStarted = false;
                    _isLongPressFired = true;
                    Utils.Fire(hero.onLongPress);
                    StopRoundTimer();
                    return;
                }
                else if (_roundTimer != null && !_roundTimer.gameObject.activeInHierarchy && _deltaTime > timerShowAfter)
                {
                    // The ring fills over the time that is left. For example, with a duration of
                    // 1.0 and timerShowAfter of 0.3, it appears after 0.3 s and fills over 0.7 s.
                    StartRoundTimer(timerDuration - timerShowAfter);
                }

                // The time is added after the checks, so the long press fires on the first frame
                // after _deltaTime reaches timerDuration.
                _deltaTime += Time.deltaTime;
            }
            else
            {
                _isTimerStarted = false;
            }
        }

        #endregion
    }

}
