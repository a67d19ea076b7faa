/*
 * Speech bubble over a visitor, showing a line of dialog chosen by the visitor uid and the outcome
 * of a trade. _visible holds the intended state apart from whether the GameObject is active: Start
 * deactivates a bubble that is not shown, and OnEnable puts a shown one straight into the idle
 * state. FadeIn animates the bubble in and starts a five-second countdown that Update runs down
 * before calling FadeOut, while PopIn shows it with no countdown.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class VisitorReactionBubbleControl : Control
    {
        public TextMeshProUGUI contextText;
        public Image            bubbleImage;

        private bool            _visible = false;
        private Animator        _animation;

        bool _startFadeOutCountdown = false;
        /// <summary>
        /// Seconds left before the automatic fade-out; reset to 5 after each one fires.
        /// </summary>
        float _fadeoutTimer = 5.0f;
        Animator anim
        {
			get
			{
                if (_animation == null)
                {
                    _animation = GetComponent<Animator>();
                }
                return _animation;
            }
        }

        public string visitorUid
        {
            get;
            set;
        }

        protected override void Start()
        {
            base.Start();

            if (!_visible)
            {
                gameObject.SetActive(false);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Entering the idle state restores a bubble whose object was deactivated while it was
            // visible.
            if (_visible)
            {
                PopInInternal();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        public void FadeIn(bool isSellOrBuy)
        {
            // Does nothing if the user may not speak to visitors or the bubble is already shown.
            if (!Game.instance.user.CanSpeakToVisitor() || _visible)
            {
                return;
            }
            
            if (isSellOrBuy)
            {
                // Random.Range with integer bounds excludes 2, so the sell and buy lines are
                // picked about equally.
                if (Random.Range(0, 2) == 0)
                {
                    contextText.text = Game.instance.data.GetDialog(string.Format("{0}_on_sell1", visitorUid));
                }
                else
                {
                    contextText.text = Game.instance.data.GetDialog(string.Format("{0}_on_buy1", visitorUid));
                }
            }
            else
            {
                contextText.text = Game.instance.data.GetDialog(string.Format("{0}_on_refuse1", visitorUid));
            }

            // Activating before setting _visible means OnEnable still sees it false and does not
            // fire the idle trigger over scaleIn.
            gameObject.SetActive(true);
            _visible = true;
            anim.SetTrigger("scaleIn");

            if (Game.instance.views.IsIdle()) //don't play sound when just start the game
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_Bubble);
            }

            _startFadeOutCountdown = true;
        }


        private void PopInInternal()
        {
            gameObject.SetActive(true);
            _visible = true;
            anim.SetTrigger("idle");
        }

        public void PopIn()
        {
            if (!Game.instance.user.CanSpeakToVisitor() || _visible)
            {
                return;
            }


            PopInInternal();
        }

        public void FadeOut()
        {
            if (!_visible)
            {
                return;
            }

            // The object stays active here; only the scaleOut trigger is set.
            _visible = false;
            if (anim != null)
            {
                anim.SetTrigger("scaleOut");
            }
        }

        public void SetColor(Color c)
        {
            // The text shows only when alpha is above 0.9, so a faded bubble hides its text.
            contextText.gameObject.SetActive(c.a > 0.9f);
            bubbleImage.color = c;
        }

        public void Update()
        {
            if (_startFadeOutCountdown)
            {
                _fadeoutTimer -= Time.deltaTime;
                if (_fadeoutTimer <= 0.0f)
                {
                    FadeOut();
                    _startFadeOutCountdown = false;
                    _fadeoutTimer = 5.0f;
                }
            }
        }
    }
}
