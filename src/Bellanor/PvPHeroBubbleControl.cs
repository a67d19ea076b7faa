/*
 * Shows one hero's PvP power number and skill icon in a bubble and drives its show and hide
 * animation. The hero setter moves the equipment and PvpPower change subscriptions from the old
 * hero to the new one and then refreshes the UI. The mode setter only flags a change, and the next
 * Update turns that flag into a single animator trigger. Callers poll isAnimationComplete, which
 * stays false until the animator has entered the state that matches the current mode and has
 * played it through once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
    public class PvPHeroBubbleControl : Control
    {
        #region Enums
        public enum Mode
        {
            Hidden,
            Shown
        }
        #endregion

        #region Private Fields
        private Customer _hero;
        private Mode _mode;

        /// <summary>
        /// Set by the mode setter and cleared by Update, so each mode change fires exactly one
        /// trigger.
        /// </summary>
        private bool _updateAnimator;
        /// <summary>
        /// Cleared on every mode change so that isAnimationComplete ignores the normalizedTime of
        /// the state that was playing before.
        /// </summary>
        private bool _isAnimInit;
        #endregion

        #region Public Fields
        public GameObject content;
        public TMPro.TextMeshProUGUI heroPowerText;

        public ImageLoader skillIcon;

        public Animator animator;
        #endregion

        #region Properties
        public PvPHero.HeroType heroType { get; set; }
        /// <summary>
        /// The old hero is unhooked first so its events stop calling UpdateUI. Setting null, as
        /// OnDestroy does, only unhooks it.
        /// </summary>
        public Customer hero { get { return _hero; } set {
                if (_hero != null)
                {
                    _hero.onEquipmentChanges -= UpdateUI;
                    _hero.PvpPower.onChange -= OnPvpPowerChange;
                }

                _hero = value;

                if (_hero != null)
                {
                    _hero.onEquipmentChanges += UpdateUI;
                    _hero.PvpPower.onChange += OnPvpPowerChange;
                }

                UpdateUI();
            } }
        /// <summary>
        /// Assigning the current mode again changes nothing and does not re-fire the trigger.
        /// </summary>
        public Mode mode { get { return _mode; } set { if (_mode != value) { _mode = value; _updateAnimator = true; _isAnimInit = false; } } }

        public bool isAnimationComplete
        {
            get
            {
                var info = animator.GetCurrentAnimatorStateInfo(0);

                if (!_isAnimInit)
                {
                    // The state names checked here are "Hide" and "Show", while Update fires the
                    // triggers "Hidden" and "Shown".
                    if ((_mode == Mode.Hidden && info.IsName("Hide")) || (_mode == Mode.Shown && info.IsName("Show")))
                    {
                        _isAnimInit = true;
                    }
                }

                if (!_isAnimInit)
                {
                    return false;
                }

                // normalizedTime reaches 1 when the state has played through once.
                return info.normalizedTime >= 1;
            }
        }
        #endregion

        #region Unity Methods
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Goes through the setter so the hero's event subscriptions are removed.
            hero = null;
        }
        #endregion

        #region Callbacks
        void OnPvpPowerChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }
        #endregion

        #region Private Methods
        void UpdateUI()
        {
            // With no hero, the text and icon keep whatever they last showed.
            if (_hero == null)
            {
                return;
            }

            var summary = hero.GetHeroPowerInfo(null, true);
            heroPowerText.text = Utils.FormatNumber(summary.pvpPower, ',');

            List<Customer.PvpPowerInfo> pInfo = hero.pvpPowersInfo;
            // PvpPower.value is treated as one-based. For example, a value of 3 gives index 2 and
            // picks pInfo[2] when the list has at least 3 entries, and null otherwise.
            int powerIndex = System.Convert.ToInt32(hero.PvpPower.value) - 1;
            Customer.PvpPowerInfo thisPowerInfo = pInfo.Count > powerIndex ? pInfo[powerIndex] : null;

            if (thisPowerInfo != null)
            {
                // The icon is shown only once hero.Story reaches storyReq. An attacker sees the
                // real asset, while a defender gets the "mystery" image.
                if (hero.Story >= thisPowerInfo.storyReq)
                {
                    skillIcon.gameObject.SetActive(true);

                    if (heroType == PvPHero.HeroType.Attacker)
                    {
                        skillIcon.LoadAsync(thisPowerInfo.pvpPowerData.assetName);
                    }
                    else
                    {
                        skillIcon.LoadAsync("mystery");
                    }
                }
                else
                {
                    skillIcon.gameObject.SetActive(false);
                }
            }
            else
            {
                skillIcon.gameObject.SetActive(false);
            }
        }
        #endregion

        #region Unity Methods

        void Update()
        {
            if (_updateAnimator)
            {
                _updateAnimator = false;

                switch (_mode)
                {
                    case Mode.Shown:
                        animator.SetTrigger("Shown");
                        break;
                    case Mode.Hidden:
                        animator.SetTrigger("Hidden");
                        break;
                }
            }
        }

        #endregion
    }
}
