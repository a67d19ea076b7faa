/*
 * Shopkeeper actor that alternates between idling behind the shop counter and wandering to free
 * spots on the shop floor. It shows a speech bubble that advertises either free roulette spins or
 * an unclaimed achievement. OnStart subscribes to achievement, level and roulette change events,
 * all of which lead to UpdateBubble, and OnDestroy removes the same subscriptions. Movement runs
 * on a timer: OnArrivedAtTarget sets an idle time, and OnUpdate picks the next destination once
 * that time runs out and no path is active. A click either opens the roulette state or shows the
 * shopkeeper detail view, depending on the bubble mode.
 */
using UnityEngine;

namespace Bellanor
{
    //Shopkeeper, a special instance\type of BaseAI
    public class ShopKeeperAI : BaseAI
    {
        /// <summary>
        /// Decides which icon the bubble shows; None hides it.
        /// </summary>
        private enum BubbleMode { None, Roulette, Achievement }

        /// <summary>
        /// Idle countdown in seconds, reduced each frame in OnUpdate and reset on each arrival.
        /// </summary>
        private float _nextMoveTime = 0;
        private const float MIN_TIME_IDLE_IN_SHOP = 2;
        private const float MAX_TIME_IDLE_IN_SHOP = 5;
        private const float MIN_TIME_IDLE_BEHIND_COUNTER = 10;
        private const float MAX_TIME_IDLE_BEHIND_COUNTER = 20;
        /// <summary>
        /// With the value 2, _nextMoveIndex cycles 1, 2, 0, so the shopkeeper makes two shop-floor
        /// moves and then one trip back to the counter.
        /// </summary>
        private const int NUM_MOVE_BEFORE_GOING_BACK_TO_COUNTER = 2;

        /// <summary>
        /// Recomputed on every read, in priority order: visiting another player gives None, then
        /// roulette with spins left, then the first achievement that is neither hidden nor claimed.
        /// </summary>
        private BubbleMode mode{
            get{
                if(Game.instance.visiting) return BubbleMode.None;

				if(Game.instance.user.CanRoulette() && Game.instance.user.Roulette.TotalSpins > 0)				
                    return BubbleMode.Roulette;


                foreach(var achievement in Game.instance.user.Achievements){
                    if(!achievement.data.hidden && !achievement.claimed){
                        return BubbleMode.Achievement;
                    }
                }
                return BubbleMode.None;
            }
        }
        /// <summary>
        /// Lets the Pop*Bubble methods choose PopIn before OnStart has finished and ScaleIn
        /// afterwards.
        /// </summary>
        private bool _isStarted = false;
        /// <summary>
        /// Index 0 means the counter; see GoToCounter.
        /// </summary>
        private int _nextMoveIndex = 0;

        private ShopkeeperPartsContainer _frontPartsContainer;
        private ShopkeeperPartsContainer _backPartsContainer;

        void Awake()
        {
            _hasXpControl = false;
            _resetAnim = false;
        }

        public void OnEnable()
        {
            // Refreshes the bubble on every enable, because the mode may have changed while the
            // object was disabled.
            UpdateBubble();
        }

        protected override float GetZDepth()
        {
            return -.25f;
        }

        protected override void OnStart ()
        {
            PlayAnimation(IDLE_ANIM, true);
            // Running the arrival logic at start sets the first idle timer: _nextMoveIndex is
            // still 0, so when a counter exists the shopkeeper waits 10 to 20 seconds and faces
            // the same way as the counter.
            OnArrivedAtTarget();
            Game.instance.serverEventDispatcher.AddListener<AchievementUnlockedEvent>(OnAchievementsChanges);
            Game.instance.user.Level.onChange += OnLevelChange;
            Game.instance.user.Roulette.callbackContext.onChanges += OnRouletteChange;
            _bubble.OnClick += OnInputMouseUpAsButton;
            _isStarted = true;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            Game.instance.serverEventDispatcher.RemoveListener<AchievementUnlockedEvent>(OnAchievementsChanges);
            Game.instance.user.Level.onChange -= OnLevelChange;
            Game.instance.user.Roulette.callbackContext.onChanges -= OnRouletteChange;
            // The bubble may already be gone at destroy time, so it is unhooked only when still
            // present.
            if (_bubble != null)
                _bubble.OnClick -= OnInputMouseUpAsButton;
        }

        protected override eFloorId GetDefaultFloor()
        {
            return eFloorId.eShop;
        }

        void OnRouletteChange(object sender, CallbackArgs e)
        {
            UpdateBubble();
        }

        void OnLevelChange(object sender, CallbackArg e)
        {
            UpdateBubble();
        }

        void OnAchievementsChanges(object sender, NetworkEventDispatcher.EventArgs args)
        {
            UpdateBubble();
        }

        private bool GoToCounter()
        {
            // In OnUpdate this is read after the increment, so it refers to the move about to
            // start; in OnArrivedAtTarget it refers to the move just finished.
            return _nextMoveIndex == 0;
        }

        protected override void OnUpdate ()
        {
            base.OnUpdate ();
            _nextMoveTime -= Time.deltaTime;
            // A new destination is chosen only when the shopkeeper is standing still and the idle
            // timer has gone below zero.
            if(currentPath == null && _nextMoveTime < 0)
            {
                ++_nextMoveIndex;
                // Worked example: the index goes from 2 to 3, which exceeds 2, so it resets to 0
                // and this trip targets the counter.
                if(_nextMoveIndex > NUM_MOVE_BEFORE_GOING_BACK_TO_COUNTER) _nextMoveIndex = 0;

                NavMeshNode node;
                if(GoToCounter())
                {
                    node = floor.GetFreeNavNode(eFloorId.eShopCounter, this);
                }
                else
                {
                    node = floor.GetFreeNavNode(eFloorId.eShop, this);
                }

                var initialPos = new Vector2i(_isoX, _isoY);
                // Pathing uses the free nav node's iso position, starting from the current iso
                // tile.
                currentPath = floor.FindPath(initialPos, node.isoPosition, this);
            }
        }

        protected override void OnArrivedAtTarget ()
        {
            base.OnArrivedAtTarget ();

            if(GoToCounter() && floor.GetCounter() != null)
            {
                // Waits a float time drawn between 10 and 20 seconds behind the counter, and 2 to
                // 5 seconds elsewhere.
                _nextMoveTime = Random.Range(MIN_TIME_IDLE_BEHIND_COUNTER, MAX_TIME_IDLE_BEHIND_COUNTER);
                // Mirrors the sprite to match the counter's orientation.
                UpdateFlip(floor.GetCounter().flipped);
            }
            else
            {
                _nextMoveTime = Random.Range(MIN_TIME_IDLE_IN_SHOP, MAX_TIME_IDLE_IN_SHOP);
            }
            // Needed on arrival because the Pop*Bubble methods update the image while walking but
            // only show the bubble once currentPath is null.
            UpdateBubble();
        }

        protected override void OnInputMouseUpAsButton ()
        {
            if (!CanClick())
                return;


            // Roulette opens only when it is not already the current game state; otherwise the
            // click falls through to the detail view.
            if (mode == BubbleMode.Roulette && !Game.instance.gameMachine.InIn<StateRoulette>())
            {
                Game.instance.gameMachine.TransitionTo<StateRoulette>();
            } 
            else
            {
                ViewDetail shopDetail = Game.instance.views.ViewCreate<ViewDetail> ();
                shopDetail.shopkeeper = Game.instance.user.Shopkeeper;
                shopDetail.ViewShow();
                // Refreshes the bubble when the detail view is disposed, so it reflects whatever
                // changed while the view was open.
                shopDetail.onDispose += delegate (object obj, System.EventArgs eventArgs) {
                    UpdateBubble();
                };
            }
        }
        
		private void PopAchievementBubble()
        {
            _bubble.UpdateInnerImage("achievements_star_full", false);
            _bubble.UpdateInnerImageScale (new Vector3 (1.5f, 1.5f, 1));
            // The icon is set even while walking, but showing the bubble waits until arrival, when
            // UpdateBubble runs again.
            if(currentPath != null) return;

			if(!_isStarted){
				_bubble.PopIn();
			} else {
				_bubble.ScaleIn();
			}
        }

        private void PopRouletteBubble()
        {
            _bubble.UpdateInnerImage("icon_free_spin", false);
            // The roulette icon is drawn larger than the achievement icon (2 against 1.5).
            _bubble.UpdateInnerImageScale (new Vector3 (2f, 2f, 1));
            if(currentPath != null) return;

			if(!_isStarted){
				_bubble.PopIn();
			} else {
				_bubble.ScaleIn();
			}
        }

        /// <summary>
        /// Forwards the tint to whichever parts containers were found; either one may be missing.
        /// </summary>
        protected override void OnColorChange(Color c)
        {
            if (this._frontPartsContainer != null)
            {
                this._frontPartsContainer.SetColor(c);
            }
            if (this._backPartsContainer != null)
            {
                this._backPartsContainer.SetColor(c);
            }
        }

        protected override void PostAiAssetsLoaded()
        {
            // Looked up only after the animation assets load, which is why OnColorChange checks
            // them for null.
            this._frontPartsContainer = this._frontAnimation.GetComponent<ShopkeeperPartsContainer>();
            this._backPartsContainer = this._backAnimation.GetComponent<ShopkeeperPartsContainer>();

        }

        private void UpdateBubble()
        {
            if (_bubble != null)
            {
                switch (mode)
                {
                    case BubbleMode.Roulette:
                    PopRouletteBubble();
                    break;
                    case BubbleMode.Achievement:
                    PopAchievementBubble();
                    break;
                    default:
                    // Scales out only when the bubble is active in the hierarchy.
                    if (_bubble != null && _bubble.gameObject.activeInHierarchy)
                        _bubble.ScaleOut();
                    break;
                }
            }
        }
    }
}
