/*
 * Drives one roulette reward slot. The reward setter stores the reward and flags when an existing
 * one is replaced. The mode setter fires Animator triggers for a win or loss and reverses them.
 * When mode returns to None after a replacement, a small state machine, ticked by the game
 * scheduler, plays a particle effect and waits before redrawing; otherwise the slot redraws at
 * once. Start must run before mode is set to None, since that path uses the machine Start creates.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Bellanor
{
	public class RouletteItemControl : Control
	{
		public ImageLoader rewardItemImage;
		public ImageLoader rewardOtherImage;
		public TextMeshPro rewardQuantity;
		public Image rewardRecipe;
		public Transform fxLocation;
		public ParticleSystem effect;
		public UIGlow glowEffect;
		public ItemControl itemPrefab;
		public Animator animator;
		/// <summary>
		/// Created in Start; UpdateFsm ticks it only while it is started.
		/// </summary>
		Machine _animMachine;

		private Mode _mode;
		/// <summary>
		/// These strings are passed to SetTrigger, so they must match trigger names in the Animator
		/// controller.
		/// </summary>
		private readonly string WON = "Won";
		private readonly string LOST = "Lost";
		private readonly string WON_REVERSE = "Won Reverse";
		private readonly string LOST_REVERSE = "Lost Reverse";
		private RouletteItemData _reward;

		public bool isPlaying
		{
			get
			{
				return _animMachine != null && _animMachine.started;
			}
		}

		public enum Mode
		{
			None,
			Skip,
			Won,
			Lost,
		}

		public Mode mode
		{
			get{ return _mode;}
			set
			{
				// Reverse triggers depend on the previous mode, because _mode is assigned only
				// after the switch: going from Won to None fires "Won Reverse".
				switch( value )
				{
				case Mode.Won:
					animator.SetTrigger( WON );
					break;
				case Mode.Lost:
					animator.SetTrigger( LOST );
					break;
				case Mode.None:
					if( _mode == Mode.Lost )
					{
						animator.SetTrigger( LOST_REVERSE );
					}
					else if( _mode == Mode.Won )
					{
						animator.SetTrigger( WON_REVERSE );
					}

					if( rewardChanged )
					{
						// Cleared before the transition so a later None does not replay the change
						// effect.
						rewardChanged = false;
						_animMachine.TransitionTo( new RewardChanged( this ) );
					}
					else // don't change reward, update ui to fit new assignation
					{
						UpdateUI();
					}
					break;
				case Mode.Skip:
					// Skip reverses the animation and redraws at once without the effect, leaving
					// rewardChanged as it is.
					if( _mode == Mode.Lost )
					{
						animator.SetTrigger( LOST_REVERSE );
					}
					else if( _mode == Mode.Won )
					{
						animator.SetTrigger( WON_REVERSE );
					}
					UpdateUI();
					break;
				}
				_mode = value;
			}
		}

		public bool rewardChanged { get; set; }

		public RouletteItemData reward
		{
			get
			{
				return _reward;
			}
			set
			{
				if( _reward != value )
				{
					// Only replacing one reward with another sets the flag; a first assignment or
					// clearing to null does not.
					if( _reward != null && value != null )
					{ // we are about to override the reward: wait before updating to emphazise the change.
						rewardChanged = true;
					}

					_reward = value;
				}
			}
		}

		protected override void Start()
		{
			base.Start();
			_animMachine = new Machine( "rewardAnim" );
			// Paired with the unregister call in OnDestroy so the scheduler never ticks a
			// destroyed slot.
			Game.instance.gameScheduler.RegisterUpdate( UpdateFsm, Scheduler.Priority.Ui );
			UpdateUI();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			Game.instance.gameScheduler.UnregisterUpdate( UpdateFsm );
		}

		void UpdateFsm()
		{
			if( _animMachine.started )
			{
				_animMachine.Update();
			}
		}

		void UpdateUI()
		{
			// With no reward, the slot keeps whatever it last showed.
			if( reward != null )
			{
				if (isPlaying ) // reward ui is being updated before skip button could handle it: fix it!
					_animMachine.Stop();

				glowEffect.enabled = false;

				rewardRecipe.gameObject.SetActive( false );
				rewardOtherImage.gameObject.SetActive(false);
				rewardItemImage.gameObject.SetActive(false);

				rewardOtherImage.SetColor(Color.white);
				rewardItemImage.SetColor(Color.white);

				glowEffect.alpha = 1;
				glowEffect.enabled = true;
				// The quality is converted to an int index into the prefab's quality colour table.
				glowEffect.color = itemPrefab.qualitiesColor[Convert.ToInt32( reward.quality )];

				switch( reward.type )
				{
				case RouletteLevelData.Item.Type.Spin:
					rewardOtherImage.gameObject.SetActive(true);
					rewardOtherImage.LoadAsync( "icon_free_spin" );
					break;
				case RouletteLevelData.Item.Type.Gold:
					rewardOtherImage.gameObject.SetActive(true);
					rewardOtherImage.LoadAsync( "icon_coin" );
					break;
				case RouletteLevelData.Item.Type.Gems:
					rewardOtherImage.gameObject.SetActive(true);
					rewardOtherImage.LoadAsync( "icon_gem" );
					break;
				case RouletteLevelData.Item.Type.Item:
				case RouletteLevelData.Item.Type.Si:
				case RouletteLevelData.Item.Type.Key:
					rewardItemImage.gameObject.SetActive(true);
					rewardItemImage.LoadAsync( reward.uid );
					break;
				case RouletteLevelData.Item.Type.Bpf:
					rewardOtherImage.gameObject.SetActive(true);
					rewardOtherImage.LoadAsync( "fragment.$ns" );
					break;
				}

				// A quantity of 1 or less shows no text; 2500 shows "x" followed by the
				// abbreviated number.
				rewardQuantity.text = reward.quantity > 1 ? string.Format( "x{0}", Utils.abreviateNumber( reward.quantity ) ) : string.Empty;
			}
		}

		/// <summary>
		/// On entry it spawns the effect under fxLocation, then adds up frame time and redraws once
		/// the total exceeds half a second; at 60 fps that is on the 32nd update, after which it
		/// stops.
		/// </summary>
		class RewardChanged : State
		{
			RouletteItemControl _ri;
			float _waitedFor;
			float _waitFor = 0.5f;
			public RewardChanged( RouletteItemControl ri )
			{
				_ri = ri;
			}

			protected override void TransitionIn( State previous )
			{
				base.TransitionIn( previous );
				// show fx
				ParticleSystem fx = UnityEngine.Object.Instantiate( _ri.effect );
				// Passing false keeps the effect's local transform, so it sits relative to
				// fxLocation.
				fx.transform.SetParent( _ri.fxLocation, false );
			}

			protected override State.Result Update()
			{
				if( _waitedFor > _waitFor )
				{
					_ri.UpdateUI();
					return Result.Stop;
				}

				_waitedFor += Time.deltaTime;
				return Result.Continue;
			}
		}
	}
}
