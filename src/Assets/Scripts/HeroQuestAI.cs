/*
 * Shows a hero waiting in the tavern under a quest icon bubble; clicking the bubble opens the
 * quest view for the hero's current story. OnStart subscribes to the hero's QuestAt changes and
 * wires the bubble click, and OnDestroy removes both handlers. Clicks are allowed only after
 * arrival, and only while the hero is neither in a quest nor back from one. Once QuestAt changes
 * while the hero is in a quest, the AI calls GoOutAndDestroy and stops accepting clicks.
 */
using UnityEngine;

namespace Bellanor
{
    //Hero AI that represents an active hero quest
    public class HeroQuestAI : BaseAI
    {
        public Customer hero { get; set; }
        public eFloorId targetId = eFloorId.eTavern;
        public bool backFromQuest = false;

        /// <summary>
        /// Gates both the click handler and CanClick. It starts false, so the bubble ignores input
        /// until OnArrivedAtTarget enables it.
        /// </summary>
        bool _canClick = false;

        public HeroQuestAI()
        {
        }

        protected override void OnStart ()
        {
            hero.QuestAt.onChange += OnQuestAtChangeHero;

            _bubble.UpdateInnerImage("icon_quest", false);
            _bubble.UpdateInnerImageScale (new Vector3 (2,2,1));
            _bubble.OnClick += OnInputMouseUpAsButton;
            // When _destroyWhenOnTarget is false, OnStart runs the arrival logic right away, which
            // can enable clicks and show the bubble.
            if(!_destroyWhenOnTarget) OnArrivedAtTarget();
            PlayAnimation(IDLE_ANIM, true);
        }

        void Awake()
        {
            _pooled = true;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (_bubble != null)
                _bubble.OnClick -= OnInputMouseUpAsButton;
            if (hero != null)
                hero.QuestAt.onChange -= OnQuestAtChangeHero;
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

            ViewQuest viewQuest = Game.instance.views.ViewCreate<ViewQuest> ();
            // Story is cast to an int and used as the index into allQuestsData, so its value must
            // fall within that list's range.
            viewQuest.questData = hero.allQuestsData[(int)hero.Story];
            viewQuest.ViewShow();
            Game.instance.soundManager.PlaySound (eSoundId.eSFX_CardListOpen);
        }

        void OnQuestAtChangeHero (object sender, CallbackArg e)
        {
            // A QuestAt change alone does not dismiss the hero; only a change that leaves InQuest
            // true does.
            if (hero.InQuest)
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
            else if (!hero.InQuest && !backFromQuest)
            {
                _canClick = true;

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
