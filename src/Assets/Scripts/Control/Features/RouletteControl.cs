/*
 * Drives a roulette wheel screen: it shows spin price, free spins, a countdown and a streak
 * progress bar, and runs one spin through a chain of nested states on a private Machine that
 * UpdateFsm ticks from the game scheduler. A roll goes StartSpin (server request, idle spinning),
 * then Spin (eased stop on the won slot), ShowReward, WaitForClick, then on skips RewardFx and
 * RefreshItems. The states share the outer control's fields, above all the 1-based _rewardIndex,
 * which StartSpin sets from the server reply and the later states read. When the machine stops,
 * OnRouletteStop refreshes the button and tweens the streak slider.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace Bellanor
{
	public class RouletteControl : Control
	{
		public Camera worldCamera { get; set; }

		public Canvas canvas { get; set; }

		/// <summary>
		/// Button state and sprites are rebuilt by UpdateButton on Start and after each finished
		/// spin; StartSpin disables it until the sequence ends.
		/// </summary>
		public ButtonController rollButton;
		public RectTransform rollButtonFreeContent; // item associted to free spin
		public RectTransform rollButtonGemsContent; // item associted to gems used to spin
		public TextMeshProUGUI rollButtonGems;
		public Material purpleButtonTextMat;
		public RouletteBannerControl rouletteBanner;
		public TextMeshProUGUI nextStreakBonus;
		public TextMeshProUGUI streakText;
		public RouletteStreakItemControl nextStreakItem; // shows off the next prize reward
		public Slider nextStreakSlider;
		public TextMeshProUGUI freeSpinsText;
		public TextMeshProUGUI rewardWon;
		public Image rewardArrow; // shows when the wheel is stopped
		public ButtonController exitButton;
		public Button skipButton;
		public RouletteObjControl rouletteObjControl { get; set; }
		public ConfirmGemsPurchaseControl confirmControl;
		public ButtonController streakInfoButton;
		public DetailRouletteStreakInfosControl detailRouletteStreakInfosPrefab;
		public ButtonController lootDropInfoButton;
		public DetailLootDropRateControl detailLootDropRateControlPrefab;
		public Image buttonBackground;
		public Sprite blueUp;
		public Sprite blueDown;
		public Sprite greenUp;
		public Sprite greenDown;
		public Sprite disabledUp;
		private SpriteState _blueSS;
		private SpriteState _greenSS;

		/// <summary>
		/// 1-based slot number: value n means rouletteObjControl.items[n - 1]. A value of 0 means
		/// the reward was not found, and RefreshItems' constructor turns that into 1.
		/// </summary>
		private int _rewardIndex; // indicates the position of the reward we have won.
		/// <summary>
		/// The spin state machine, separate from the roulette property, which is the user's
		/// roulette data.
		/// </summary>
		private Machine _roulette;
		/// <summary>
		/// Streak value the slider is tweened toward; streakText shows this value rather than the
		/// live streak, so the label jumps only once a spin has ended.
		/// </summary>
		private long _tweenToStreak;
		public SliderTweener sliderTweener {get;set;}

		private Roulette roulette
		{
			get
			{
				return Game.instance.user.Roulette;
			}
		}

		/// <summary>
		/// Order matters here: _tweenToStreak is set before UpdateProgressBar so the label starts
		/// at the current streak, and the slider value is set before SliderTweener is built so the
		/// tween starts from there.
		/// </summary>
		protected override void Start()
		{
			base.Start();
			rollButton.onClick.AddListener(OnRoll);
			exitButton.onClick.AddListener( GoBack );
			skipButton.onClick.AddListener( OnSkip );
			streakInfoButton.onClick.AddListener(OnStreakInfo);
			lootDropInfoButton.onClick.AddListener( OnLootDropInfoButtonClicked );
			roulette.onChange += OnRouletteChange;

			_tweenToStreak = (long)roulette.Streak;
			// SpriteState is a struct, so these assignments fill the private copies that
			// UpdateButton later hands to the roll button.
			_blueSS.pressedSprite = blueDown;
			_blueSS.disabledSprite = disabledUp;
			_greenSS.pressedSprite = greenDown;
			_greenSS.disabledSprite = disabledUp;

			UpdateProgressBar();
			UpdateButton();
			nextStreakSlider.value = (float)(long)roulette.Streak;
			sliderTweener = new SliderTweener( nextStreakSlider, nextStreakSlider.value );
			rouletteBanner.titleText.text = Game.instance.text.GetText("roulette_room");
			rouletteBanner.freeSpinText.text = Game.instance.text.GetText("roulette_next_spin_title");
			rollButton.text = Game.instance.text.GetText("free");
			nextStreakBonus.text = Game.instance.text.GetText("next_bonus");

			// The machine is created after the data onChange subscription, but OnRouletteChange
			// uses it, so a change raised before this line would find it null.
			_roulette = new Machine( "roulette" );
			_roulette.onStop += OnRouletteStop;

			nextStreakSlider.interactable = false; // we do not want the player to change the slider value manually
			Game.instance.gameScheduler.RegisterUpdate( UpdateFsm, Scheduler.Priority.Fsm );

			// Header stuff
			++Game.instance.playerHud.shortMenu; // We want to show a more compact HUD: look at data to check the property's value
			++Game.instance.playerHud.showGoldMode; // We always want to see how much gold we have
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			rollButton.onClick.RemoveListener(OnRoll);
			exitButton.onClick.RemoveListener( GoBack );
			skipButton.onClick.RemoveListener( OnSkip );
			roulette.onChange -= OnRouletteChange;
			_roulette.onStop -= OnRouletteStop;
			Game.instance.gameScheduler.UnregisterUpdate( UpdateFsm );
			// Also reset here because a screen destroyed during a spin would otherwise leave the
			// HUD locked by StartSpin.
			Game.instance.playerHud.isGemsLocked = false;
			Game.instance.playerHud.isGoldLocked = false;
			Game.instance.playerHud.inventoryHudControl.isLocked = false;

			// Header stuff
			--Game.instance.playerHud.shortMenu; // switch back to the normal HUD
			--Game.instance.playerHud.showGoldMode;
		}

		/// <summary>
		/// Raised when the machine stops, which happens when RefreshItems returns Stop. The slider
		/// tweens for one second to the new streak, and only then are the bar's bounds and next
		/// reward recomputed, so the bar first fills within the old range.
		/// </summary>
		void OnRouletteStop( object sender, Machine.EventArgs e )
		{
			UpdateButton();
			_tweenToStreak = (long)roulette.Streak;
			sliderTweener.TweenTo (_tweenToStreak, 1.0, TweenerEasing.Linear, () =>
				{
					// Unity's overloaded == reports a destroyed component as null, so the callback
					// does nothing if the screen was closed during the tween.
					if (this != null)
					{
						UpdateProgressBar ();
					}
				});
		}

		void UpdateFsm()
		{
			if (_roulette.started)
			{
				_roulette.Update();
			}
		}

		/// <summary>
		/// Data changes during a running spin are ignored. Otherwise the item refresh animation
		/// runs on its own, starting the machine outside a spin.
		/// </summary>
		void OnRouletteChange()
		{
			if ( _roulette.started )
				return;

			_roulette.TransitionTo( new RefreshItems( this ) );
		}

		/// <summary>
		/// streaksAt indexes Game.instance.data.rouletteStreaks. Past the last entry, the final
		/// reward is shown with a fixed 0..1 range. Otherwise the slider spans from the previous
		/// threshold to the next one, e.g. thresholds 10 and 25 give a 10..25 bar. The else branch
		/// reads streaksAt - 1, so it needs streaksAt of at least 1.
		/// </summary>
		void UpdateProgressBar()
		{
			streakText.text = Utils.FormatNumber (_tweenToStreak, ',');

			// The next streak item is the streak.StreakAt.
			if( roulette.streaksAt == Game.instance.data.rouletteStreaks.Count )
			{ // we reached the last streak value, there is no next streak!
				nextStreakItem.streak = Game.instance.data.rouletteStreaks[roulette.streaksAt - 1];
				nextStreakSlider.minValue = 0;
				nextStreakSlider.maxValue = 1;
			}
			else // the normal behaviour
			{
				nextStreakItem.streak = Game.instance.data.rouletteStreaks[roulette.streaksAt];
				nextStreakSlider.minValue = Game.instance.data.rouletteStreaks[roulette.streaksAt - 1].streak;
				nextStreakSlider.maxValue = Game.instance.data.rouletteStreaks[roulette.streaksAt].streak;
			}
		}

		/// <summary>
		/// With no free spins, the gem price is priceSpin + ConsecutiveSpins *
		/// rouletteConsecutivePriceIncrease. For example, 10 + 2 * 5 = 20 gems. OnRoll and
		/// StartSpin repeat the same formula, so the three must stay in step.
		/// </summary>
		void UpdateButton()
		{
			exitButton.interactable = true;
			rollButton.interactable = true;

			if(roulette.TotalSpins == 0)
			{
				rollButtonGems.text = Utils.FormatNumber((roulette.LevelData.priceSpin + roulette.ConsecutiveSpins * Game.instance.data.Constants.rouletteConsecutivePriceIncrease), ',');
				rollButtonGemsContent.gameObject.SetActive(true);
				rollButtonFreeContent.gameObject.SetActive(false);
				rollButton.spriteState = _blueSS;
				buttonBackground.sprite = blueUp;
			}
			else
			{
				rollButtonGemsContent.gameObject.SetActive(false);
				rollButtonFreeContent.gameObject.SetActive(true);
				rollButton.spriteState = _greenSS;
				buttonBackground.sprite = greenUp;
				freeSpinsText.text = string.Format("{0} x{1}", Game.instance.text.GetText("spin"), Utils.FormatNumber(roulette.TotalSpins,','));
			}
		}

		/// <summary>
		/// Unity's per-frame update, which is separate from UpdateFsm. It only refreshes the banner
		/// while no spin is running.
		/// </summary>
		void Update()
		{
			if ( _roulette.started )
				return;

			if( roulette.TotalSpins == 0 )
			{
				TimeSpan timeLeft = (DateTime)roulette.LocalNextAt - DateTime.Now;
				// A next-spin time already in the past is clamped to about zero, so the timer
				// never shows a negative span.
				if( timeLeft.TotalMilliseconds < 0 )
					timeLeft = DateTime.Now - DateTime.Now;

				rouletteBanner.hourglassImage.gameObject.SetActive( true );
				rouletteBanner.timerText.text = Utils.FormatTimeSpan( timeLeft, true );
			}
			else
			{
				rouletteBanner.hourglassImage.gameObject.SetActive(false);
				rouletteBanner.timerText.text = Game.instance.text.GetText("roulette_next_spin_available");
			}
		}
			
		/// <summary>
		/// Free spins start the spin at once. A gem spin first needs the balance check, then the
		/// confirm dialog. The gems themselves are removed in StartSpin.TransitionIn, not here.
		/// </summary>
		void OnRoll()
		{
			if(roulette.TotalSpins > 0)
			{ // player has enough spin left, he can spin
				_roulette.TransitionTo( new StartSpin( this, false ) );
			}
			else
			{ // the player has no spin left, he must buy one with gems before spinning
				if((long)Game.instance.user.Gems >= (roulette.LevelData.priceSpin + roulette.ConsecutiveSpins*Game.instance.data.Constants.rouletteConsecutivePriceIncrease) )
				{ // player has enough gem to purchase a roulette spin, do it!
					confirmControl.gameObject.SetActive(true);
					confirmControl.Init(result =>
						{ // call backs. If yes, then start spinning
							if( result ==  ConfirmGemsPurchaseControl.DialogResult.Confirm )
							{
								// The gem text is greyed while spinning;
								// RefreshItems.TransitionOut restores purpleButtonTextMat.
								rollButtonGems.fontSharedMaterial = rollButton.textDisabled;
								_roulette.TransitionTo( new StartSpin( this, true ) );
							}
						} );
				}
				else
				{ // player doesn't have enough gems, show popup
					PopupUtils.MissingGemsShow(false);
				}
			}
		}

		/// <summary>
		/// The skip button moves one step forward per press: WaitForClick to RewardFx, RewardFx to
		/// RefreshItems. During RefreshItems it sets the skip flag, which makes that state stop on
		/// its next update.
		/// </summary>
		void OnSkip()
		{
			if (_roulette.started)
			{
				if( _roulette.InIn<WaitForClick>() )
				{
					_roulette.TransitionTo( new RewardFx( this ) );
				}
				else if( _roulette.InIn<RewardFx>() )
				{
					_roulette.TransitionTo( new RefreshItems( this ) );
				}
				else if ( _roulette.InIn<RefreshItems>() )
				{
					var refreshItemsState = _roulette.GetState<RefreshItems>();
					if (refreshItemsState != null)
						refreshItemsState.skip = true;
				}
			}
		}

		/// <summary>
		/// Returns to the state matching the view that was open before the roulette. Any other
		/// previous view leads to the workshop.
		/// </summary>
		public void GoBack()
		{
			// Header stuff
			Game.instance.playerHud.isGemsLocked = false;
			Game.instance.playerHud.isGoldLocked = false;
			Game.instance.playerHud.inventoryHudControl.isLocked = false;
			
			ViewLayout prevView = Game.instance.views.previousLayout;
			if (prevView is LayoutWorkshop)
			{
				Game.instance.gameMachine.TransitionTo<StateWorkshop>();
			}
			else if (prevView is LayoutCity)
			{
				Game.instance.gameMachine.TransitionTo<StateCity>();
			}
			else if (prevView is LayoutTavern)
			{
				Game.instance.gameMachine.TransitionTo<StateTavern>();
			}
			else
			{
				// fall back
				Game.instance.gameMachine.TransitionTo<StateWorkshop>();
			}
		}

		private void OnStreakInfo()
		{
			DetailRouletteStreakInfosControl control = Clone<DetailRouletteStreakInfosControl>(detailRouletteStreakInfosPrefab);
			WindowManager.instance.SetFullScreenWindow(control);
		}

		private void OnLootDropInfoButtonClicked()
		{
			Logger.Log( LogCategory.Game, "OnLootDropInfoButtonClicked" );
			DetailLootDropRateControl control = Clone<DetailLootDropRateControl>( detailLootDropRateControlPrefab );
			control.SetRoulette();
			WindowManager.instance.SetFullScreenWindow( control );
		}

		/// <summary>
		/// Slots are 30 degrees wide. The tick plays once when the wheel angle comes within 2
		/// degrees of a slot border, e.g. at 119 or 151. The ref flag is cleared once the angle is
		/// back inside the slot, e.g. at 140, so the next border can tick again.
		/// </summary>
		private static void PlayRouletteSound( WheelTweener tweener, ref bool hasTickSoundPlayed )
		{
			double angleInSlot = tweener.Current % 30;
			if( angleInSlot > 28 || angleInSlot < 2 )
			{ // the wheel is passing a slot border: tick only once per border
				if( !hasTickSoundPlayed )
				{
					hasTickSoundPlayed = true;
					Game.instance.soundManager.PlaySound( eSoundId.eSFX_RouletteTick );
				}
			}
			else
			{
				hasTickSoundPlayed = false;
			}
		}


		/// <summary>
		/// First spin state. It sends the spin request and keeps the wheel turning at constant
		/// speed until the server reply gives the winning slot.
		/// </summary>
		class StartSpin : State
		{
			bool _canExit;
			bool _useGems;
			RouletteControl _roulette;
			WheelTweener _tweener;

			bool _hasTickSoundPlayed = false; 

			public StartSpin( RouletteControl roulette, bool useGems )
			{
				_roulette = roulette;
				_useGems = useGems;
			}

			protected override void TransitionIn( State previous )
			{
				base.TransitionIn( previous );
				_roulette.rollButton.interactable = false;
				_roulette.exitButton.interactable = false;
				// The gem price is taken off the local balance before the server confirms, using
				// the same formula as UpdateButton.
				if( _useGems ) // bought with gem, so remove them from user's gems
					Game.instance.user.Gems.Set((long)Game.instance.user.Gems - (_roulette.roulette.LevelData.priceSpin + _roulette.roulette.ConsecutiveSpins*Game.instance.data.Constants.rouletteConsecutivePriceIncrease) );

				// Header stuff
				Game.instance.playerHud.isGemsLocked = true;
				Game.instance.playerHud.isGoldLocked = true;
				Game.instance.playerHud.inventoryHudControl.isLocked = true;

				Game.instance.ServerSend( "command", "SpinRoulette", "useGems", _useGems );
				// The listener is removed inside the handler itself, so each StartSpin handles a
				// single reply.
				Game.instance.serverEventDispatcher.AddListener<SpinRouletteEvent>( OnSpinRouletteEvent, NetworkEventDispatcher.Priority.Normal );

				float initialAngle = _roulette.rouletteObjControl.rouletteTopPart.transform.localEulerAngles.y;
				_tweener = new WheelTweener( _roulette.rouletteObjControl.rouletteTopPart.transform, initialAngle );
			}

			/// <summary>
			/// OnSpinRouletteEvent only sets _canExit, and the move to Spin happens here on the
			/// next tick, so the slot switch and the tween handover take place inside the machine's
			/// update.
			/// </summary>
			protected override State.Result Update()
			{
				if( _canExit )
				{ // we're allowed to exit, stop ongoing tweener
					_tweener.Stop( );
					return Result.TransitionTo( new Spin( _roulette ) );
				}

				// otherwise continue spinning
				if (!_tweener.IsTweening )
				{ // the spinning tweener has finished its job during time, we launch it again
					// Each time a turn ends, another full 360-degree turn of 0.7 seconds is
					// queued, keeping a steady speed for as long as the reply takes.
					_tweener.TweenTo( _tweener.Current+360, 0.7f, TweenerEasing.Linear );
				}

				PlayRouletteSound (_tweener, ref _hasTickSoundPlayed);
				return Result.Continue;
			}

			void OnSpinRouletteEvent( object sender, NetworkEventDispatcher.EventArgs e )
			{
				Game.instance.serverEventDispatcher.RemoveListener<SpinRouletteEvent>( OnSpinRouletteEvent );
				// _roulette is a Unity object, so this is also true once the screen has been
				// destroyed.
				if( _roulette == null ) // the screen has been destroyed while waiting for the reply
					return;
				// A slot matches on uid, lower-cased type name, quantity and quality. FindIndex
				// returns -1 when no slot matches, so _rewardIndex ends up 0.
				SpinRouletteEvent evt = e.evt as SpinRouletteEvent;

				//find the index of the item we won
				int itemWonIndex = _roulette.rouletteObjControl.items.FindIndex( x=> x.reward.uid == evt.uid && x.reward.type.ToString().ToLower() == evt.type && x.reward.quantity == evt.quantity && x.reward.quality == evt.quality );

				// offset the index so it takes into account the reward index zero correponds to the item at index 1
				_roulette._rewardIndex = itemWonIndex + 1;

				// When nothing matches, the server's reward is written into items[0] and
				// _rewardIndex becomes 1, so the wheel still stops on a slot showing what was won.
				if( _roulette._rewardIndex == 0 ) // this item doesn't exist in the roulette, somehow it has been chosen by the server!
				{
					RouletteItemData data = new RouletteItemData();
					data.uid = evt.uid;
					// The type string goes through Utils.FormatTitle before Enum.Parse. A name
					// that parses to no enum member makes Enum.Parse throw.
					data.type = (RouletteLevelData.Item.Type)Enum.Parse(typeof(RouletteLevelData.Item.Type), Utils.FormatTitle(evt.type));
					data.quantity = evt.quantity;
					data.quality = evt.quality;

					RouletteItemControl ric = _roulette.rouletteObjControl.items[0]; // deplace the item at index 0 to the location of the item won

					ric.reward = data;
					ric.rewardChanged = false;
					ric.mode = RouletteItemControl.Mode.None;
					_roulette._rewardIndex = 1;
				}

				_canExit = true;
			}
		}

		/// <summary>
		/// Second spin state. One eased tween carries the wheel from its current angle to a final
		/// angle chosen from _rewardIndex.
		/// </summary>
		class Spin : State
		{
			RouletteControl _roulette;
			WheelTweener _tweener;

			private bool _hasTickSoundPlayed = false; 

			public Spin( RouletteControl roulette )
			{
				_roulette = roulette;
				// Converting 30 degrees to radians and back again gives 30, the width of one slot.
				float itemPerimeter = 30 * 0.0174532925f;
				float m_refinedAngle = itemPerimeter * Mathf.Rad2Deg;

				float currentAngle = _roulette.rouletteObjControl.rouletteTopPart.transform.localEulerAngles.y;
				_tweener = new WheelTweener( _roulette.rouletteObjControl.rouletteTopPart.transform, currentAngle);
				// These int arguments use Random.Range's int overload, which excludes the upper
				// bound.
				float amount = UnityEngine.Random.Range(3, 4);
				float finish = currentAngle + amount * 360;
				// currentAngle cancels out, so the target is an absolute angle: amount * 360 +
				// _rewardIndex * 30 + 180 minus a random 65 to 84. For example, amount 3, index 4
				// and offset 70 give 1080 + 120 + 180 - 70 = 1310 degrees, reached over 8 seconds
				// with cubic ease-out.
				finish += (_roulette._rewardIndex * m_refinedAngle) - currentAngle + 180 - UnityEngine.Random.Range(65, 85);
				_tweener.TweenTo( finish, 8, TweenerEasing.CubicEaseOut );
			}

			protected override State.Result Update()
			{
				if( _tweener.IsTweening )
				{
					PlayRouletteSound (_tweener, ref _hasTickSoundPlayed);
					return Result.Continue;
				}

				return Result.TransitionTo( new ShowReward( _roulette ) );
			}

			protected override void TransitionOut( State next )
			{
				base.TransitionOut( next );
			}
		}

		/// <summary>
		/// Third spin state. It marks the slots as won or lost, writes the reward text, and waits
		/// for the winning item's animation to finish.
		/// </summary>
		class ShowReward : State
		{
			RouletteControl _roulette;
			RouletteItemControl _itemWon;
			private bool _hasStateChanged;

			private int _noneStateId = Animator.StringToHash("Base Layer.None");

			public ShowReward( RouletteControl roulette )
			{
				_roulette = roulette;
			}

			protected override void TransitionIn( State previous )
			{
				base.TransitionIn( previous );

				var items = _roulette.rouletteObjControl.items;

				// Slot that is at same location as the roulette's arrow gets won
				for( int i = 0; i < items.Count; i++ )
				{
					// Only the slot at index _rewardIndex - 1 becomes Won; every other slot
					// becomes Lost.
					items[i].mode = ((i + 1) == _roulette._rewardIndex ? RouletteItemControl.Mode.Won : RouletteItemControl.Mode.Lost);
				}


				_itemWon = items[_roulette._rewardIndex-1]; // since ids start at zero and rewardIndexes at 1
				RouletteItemData data = _itemWon.reward;

				_roulette.rewardArrow.gameObject.SetActive(false);
				// Item, Si and Key use the item's name from Game.instance.data.Items; the other
				// types use fixed text keys. A type outside these cases leaves rewardWon
				// unchanged.
				switch( data.type )
				{
				case RouletteLevelData.Item.Type.Item:
				case RouletteLevelData.Item.Type.Si:
				case RouletteLevelData.Item.Type.Key:
					ItemData itemData = Game.instance.data.Items[ data.uid ];
					_roulette.rewardWon.text = string.Format(Game.instance.text.GetText( "roulette_won_reward" ), Utils.abreviateNumber(data.quantity), Utils.FormatTitle( itemData.name ));
					break;
				case RouletteLevelData.Item.Type.Bpf:
					_roulette.rewardWon.text = string.Format(Game.instance.text.GetText( "roulette_won_reward" ), Utils.abreviateNumber(data.quantity), Game.instance.text.GetText( "roulette_bpf" ));
					break;
				case RouletteLevelData.Item.Type.Spin:
					_roulette.rewardWon.text = string.Format(Game.instance.text.GetText( "roulette_won_reward" ), Utils.abreviateNumber(data.quantity), Game.instance.text.GetText( "roulette_spins" ));
					break;
				case RouletteLevelData.Item.Type.Gems:
					_roulette.rewardWon.text = string.Format(Game.instance.text.GetText( "roulette_won_reward" ), Utils.abreviateNumber(data.quantity), Game.instance.text.GetText( "roulette_gems" ));
					break;
				case RouletteLevelData.Item.Type.Gold:
					_roulette.rewardWon.text = string.Format(Game.instance.text.GetText( "roulette_won_reward" ), Utils.abreviateNumber(data.quantity), Game.instance.text.GetText( "roulette_gold" ));
					break;
				}


				Game.instance.soundManager.PlaySound( eSoundId.eSFX_Celebration2 );
			}

			protected override State.Result Update()
			{
				// Only the winning item's animator is checked; the lost items' animations are not
				// waited on.
				if( _itemWon.animator.GetCurrentAnimatorStateInfo(0).fullPathHash != _noneStateId )
				{ // item is in won or lost state, wait for the animation to be over_
					return Result.Continue;
				}

				if (!_hasStateChanged)
				{
					_hasStateChanged = true;

					// once the animator is back in the None state, wait one more update before moving on
					return Result.Continue;
				}

				return Result.TransitionTo( new WaitForClick( _roulette ) );
			}

		}

		/// <summary>
		/// Idle state that re-enables exit and shows the skip button. Only OnSkip moves the machine
		/// on from here.
		/// </summary>
		class WaitForClick : State
		{
			RouletteControl _roulette;
			public WaitForClick( RouletteControl roulette )
			{
				_roulette = roulette;
			}

			protected override void TransitionIn( State previous )
			{
				base.TransitionIn( previous );
				_roulette.exitButton.interactable = true;
				_roulette.skipButton.gameObject.SetActive(true);
			}

			protected override State.Result Update()
			{
				return Result.Continue;
			}
		}

		/// <summary>
		/// Fourth spin state. It unlocks the HUD and plays the effect that carries the reward from
		/// the won slot to its HUD target.
		/// </summary>
		class RewardFx : State
		{
			RouletteControl _roulette;
			public RewardFx( RouletteControl roulette )
			{
				_roulette = roulette;
			}

			protected override void TransitionIn( State previous )
			{
				base.TransitionIn( previous );

				// Header stuff
				Game.instance.playerHud.isGemsLocked = false;
				Game.instance.playerHud.isGoldLocked = false;
				Game.instance.playerHud.inventoryHudControl.isLocked = false;

				RouletteItemControl ri = _roulette.rouletteObjControl.items[_roulette._rewardIndex-1]; // since ids start at zero and rewardIndexes at 1
				RouletteItemData data = ri.reward;
				// The slot's own icons and count are cleared, so the reward seems to leave the
				// slot with the effect.
				ri.rewardQuantity.text = string.Empty;
				ri.rewardItemImage.gameObject.SetActive(false);
				ri.rewardOtherImage.gameObject.SetActive(false);
				switch( data.type )
				{
				case RouletteLevelData.Item.Type.Item:
				case RouletteLevelData.Item.Type.Si:
				case RouletteLevelData.Item.Type.Key:
					// Convert.ToInt32 throws if a quantity does not fit in an int.
					Game.instance.fxManager.ItemsFxToStorageTarget( Convert.ToInt32( data.quantity ), ri.rewardItemImage.GetComponent<Image>().sprite, ri.transform.position, _roulette.worldCamera );
					break;

				case RouletteLevelData.Item.Type.Bpf:
					Game.instance.fxManager.ItemsFxToStorageTarget( Convert.ToInt32( data.quantity ), ri.rewardOtherImage.GetComponent<Image>().sprite, ri.transform.position, _roulette.worldCamera );
					break;
				
				case RouletteLevelData.Item.Type.Spin:
					Game.instance.fxManager.RouletteFxToRouletteUI( Convert.ToInt32( data.quantity ), ri.rewardOtherImage.GetComponent<Image>().sprite, ri.transform.position, _roulette.worldCamera, _roulette.canvas );
					break;

				case RouletteLevelData.Item.Type.Gems:
					Game.instance.fxManager.GemsFxToGemsTarget( Convert.ToInt32( data.quantity ), ri.transform.position, _roulette.worldCamera );
					break;

				case RouletteLevelData.Item.Type.Gold:
					// Gold is the only reward whose effect takes no quantity.
					Game.instance.fxManager.CoinsFxToCoinsTarget( ri.transform.position, _roulette.worldCamera );
					break;
				}
			}

			/// <summary>
			/// RewardFx lasts a single tick: it launches the effects and hands over to RefreshItems
			/// on the next update.
			/// </summary>
			protected override State.Result Update()
			{
				return Result.TransitionTo(new RefreshItems(_roulette));
			}

			/// <summary>
			/// The arrow hidden in ShowReward comes back and the reward text is cleared, both on
			/// leaving and on being skipped.
			/// </summary>
			protected override void TransitionOut( State next )
			{
				base.TransitionOut( next );
				_roulette.rewardArrow.gameObject.SetActive( true );
				_roulette.rewardWon.text = string.Empty;
			}
		}

		/// <summary>
		/// Last spin state. Every _delayBetween seconds it resets slots to None, walking clockwise
		/// from the slot after the won one and wrapping at 12. It stops once the won slot itself
		/// has been reset.
		/// </summary>
		class RefreshItems : State
		{
			float _time;
			RouletteControl _roulette;
			int _cpt;
			bool _skiped;
			/// <summary>
			/// Read by Update. OnSkip can set it while the state runs, and the constructor can set
			/// it up front.
			/// </summary>
			public bool skip;
			float _delayBetween = 0.1f;
			// This will allow items to fill their emptied spots

			public RefreshItems( RouletteControl roulette, bool skip = false )
			{
				_roulette = roulette;
				if( _roulette._rewardIndex == 0 )
				{
					_roulette._rewardIndex = 1;
				}

				// _cpt is a 0-based slot index, so starting at _rewardIndex means starting one
				// slot past the won slot at _rewardIndex - 1.
				_cpt = _roulette._rewardIndex;
				this.skip = skip;
			}

			protected override void TransitionIn( State previous )
			{
				base.TransitionIn( previous );
				_roulette.rouletteObjControl.RefreshItems();
				// A skip given at construction applies the Skip mode before the first update.
				// SkipAll's guard keeps TransitionOut from applying it twice.
				if( skip )
				{
					SkipAll();
				}
			}

			protected override State.Result Update()
			{
				if( skip )
				{
					return Result.Stop;
				}

				_time += Time.deltaTime;

				if( _time > _delayBetween )
				{
					if( _cpt >= 12 )
					{ // reset to 0 when we've scanned all 12 slots of the wheel
						_cpt = 0;
					}

					// Slots with rewardChanged false are reset in one go within a single tick. The
					// loop stops on a changed slot or on the won slot, and that slot is reset on
					// the line below, which paces the changed slots one per delay. For example,
					// with _rewardIndex 4, slots 4..11 and then 0..3 are visited, and the state
					// stops when _cpt comes back to 4.
					while( !_roulette.rouletteObjControl.items[_cpt].rewardChanged && _cpt != ( _roulette._rewardIndex-1 ) )
					{ // we want to refresh all the items that are not the won and lost
						_roulette.rouletteObjControl.items[ _cpt ].mode = RouletteItemControl.Mode.None;
						_cpt++;

						if( _cpt >= 12 ) // if we reached the end of list, reset it to zero
							_cpt = 0;
					}

					// we stopped either when we need to refresh, either when we reached the final won or lost item
					_roulette.rouletteObjControl.items[ _cpt ].mode = RouletteItemControl.Mode.None;

					_time = 0;
					++_cpt;
					// Comparing after the increment means the won slot, at index _rewardIndex - 1,
					// has just been reset. When _rewardIndex is 12, _cpt reaches 12 here before
					// any wrap, and the check still matches.
					if( _cpt == ( _roulette._rewardIndex ) )
					{ // reset id to 0, and if it equals the won or lost item, stop the routine
						return State.Result.Stop;
					}
				}

				return Result.Continue;
			}

			/// <summary>
			/// Runs on both a normal stop and a skip. It hides the skip button, applies Skip mode
			/// if requested, and restores the gem text material greyed in OnRoll.
			/// </summary>
			protected override void TransitionOut( State next )
			{
				base.TransitionOut( next );
				_roulette.skipButton.gameObject.SetActive(false);
				if( skip )
				{
					SkipAll();
				}

				_roulette.rollButtonGems.fontSharedMaterial = _roulette.purpleButtonTextMat;
			}

			/// <summary>
			/// The _skiped guard keeps the Skip mode from being applied more than once per
			/// RefreshItems instance.
			/// </summary>
			private void SkipAll()
			{
				if( !_skiped )
				{
					_skiped = true;
					foreach( RouletteItemControl ic in _roulette.rouletteObjControl.items )
					{
						ic.mode = RouletteItemControl.Mode.Skip;
					}
				}
			}
		}
	}
}
