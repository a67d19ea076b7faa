/*
 * Shows a recruitable hero in the tavern under a coin icon bubble; clicking the bubble opens the
 * hero description view. OnStart subscribes to the hero's Locked changes and wires the bubble
 * click, and OnDestroy removes both handlers. Arrival enables clicks unless _goOutAfterArrived is
 * set, with no check on the hero's state. When Locked changes and the hero is no longer
 * recruitable, the AI calls GoOutAndDestroy and disables clicks.
 */
using UnityEngine;

namespace Bellanor
{
    //Hero AI who can be recruited to party/dungeonite
    public class HeroRecruitAI : BaseAI
    {
        public Customer hero { get; set; }
        public eFloorId targetId = eFloorId.eTavern;
        /// <summary>
        /// Stays false until OnArrivedAtTarget runs, so clicks before arrival are ignored.
        /// </summary>
        bool _canClick = false;

        public HeroRecruitAI()
        {
        }

        protected override void OnStart ()
        {
            hero.Locked.onChange += OnRecruitedHero;

            _bubble.UpdateInnerImage("icon_coin", false);
            _bubble.UpdateInnerImageScale (new Vector3 (1.4f, 1.4f, 1));
            _bubble.OnClick += OnInputMouseUpAsButton;
            if(!_destroyWhenOnTarget) OnArrivedAtTarget();
            PlayAnimation(IDLE_ANIM, true);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (_bubble != null)
                _bubble.OnClick -= OnInputMouseUpAsButton;
            if (hero != null)
                hero.Locked.onChange -= OnRecruitedHero;
        }

        protected override eFloorId GetDefaultFloor()
        {
            return eFloorId.eTavern;
        }

        bool _goOutAfterArrived = false;
        protected override void OnInputMouseUpAsButton()
        {
            if (!_canClick)
                return;

            ViewHeroDescription viewHeroDescription = Game.instance.views.ViewCreate<ViewHeroDescription> ();
            viewHeroDescription.hero = hero;
            viewHeroDescription.ViewShow();
            Game.instance.soundManager.PlaySound (eSoundId.eSFX_CardListOpen);
        }

        void OnRecruitedHero (object sender, CallbackArg e)
        {
            // A Locked change alone does not dismiss the hero; only a change that leaves
            // isRecruitable false does.
            if (!hero.isRecruitable)
            {
                GoOutAndDestroy();
                _canClick = false;
            }
        }

        protected override void OnArrivedAtTarget ()
        {
            base.OnArrivedAtTarget ();
            if (_goOutAfterArrived)
            {
                GoOutAndDestroy();
            }
            else
            {
                _canClick = true;
                // _loaded picks the bubble animation: ScaleIn when it is false, PopIn when it is
                // true.
                if (!_loaded)
                {
                    _bubble.ScaleIn();
                }
                else
                {
                    _bubble.PopIn();
                }
            }
        }

        public override bool CanClick()
        {
            return _canClick;
        }
    }
}
