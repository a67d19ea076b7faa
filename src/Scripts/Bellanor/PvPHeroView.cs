/*
 * Shows one PvP hero on screen. It loads a front-facing and a back-facing skeleton for the
 * assigned hero, slides the content transform between location anchors indexed by NavTarget, and
 * plays fight stances with ground, shadow, text and particle effects. Callers assign hero,
 * navTarget, fightStance and fightData, whose setters only raise dirty flags. A state machine
 * ticked by the game scheduler reads those flags: Idle reloads assets, or moves on to MoveToTarget
 * for a new target or PlayFightAnim for a new stance, and both of those return to Idle firing
 * onActionFinished. Init must follow construction to supply transforms and effects, and Shutdown
 * unhooks the scheduler and speed events.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Bellanor
{
	public class PvPHeroView
	{
		/// <summary>
		/// Each value is cast to int to index the locations array given to Init, so Spawn reads
		/// element 0 and Fight element 3; the array needs at least four entries.
		/// </summary>
		public enum NavTarget
		{
			Spawn,
			Idle,
			Lane,
			Fight,
		};

		/// <summary>
		/// Play passes these names through ToString to the effect animator's Play and IsName calls,
		/// so each name used there must match an animator state name.
		/// </summary>
		public enum FightStance
		{
			Idle,
			PreAttack,
			Attack,
			Defend,
			Buff,
			BuffOutro,
			Debuff,
			DebuffOutro,
			Skill,
			BreakStart,
			Break,
			BreakEnd,
			Die,
			Win,
			End,
			Success,
			Miss,
			BuffIntro,
			DebuffIntro,
		};

		public enum EditMode
		{
			None,
			Edit
		};

		public enum FightMode
		{
			None,
			Fight
		};

		/// <summary>
		/// Fired through Utils.Fire when MoveToTarget or PlayFightAnim exits, so one notification
		/// follows each finished move or stance.
		/// </summary>
		public Action onActionFinished { get; set; }
		/// <summary>
		/// The setter raises the change flag even when the same hero is assigned again, so a
		/// reassignment still triggers a full asset reload on the next Idle or MoveToTarget update.
		/// </summary>
		public Customer hero
		{
			get
			{
				return _hero;
			}
			set
			{
				_hero = value;
				_hasHeroChanged = true;
			}
		}

		/// <summary>
		/// The flag is raised even for an unchanged stance, so setting the same stance twice plays
		/// it twice; Idle only consumes it when no navigation change is pending.
		/// </summary>
		public FightStance fightStance
		{
			get
			{
				return _fightStance;
			}
			set
			{
				_fightStance = value;
				_hasFightStanceChanged = true;
			}
		}

		/// <summary>
		/// Play reads this as a Dictionary&lt;string, object&gt; with long values under attPower,
		/// defPower, oldPower and newPower and strings under skill and item; the casts there fail
		/// if a key a stance needs is absent.
		/// </summary>
		public object fightData { get; set; }

		/// <summary>
		/// The previous target is saved on every assignment, even an unchanged one, and direction,
		/// speed, fade and bubble rules all compare old against new.
		/// </summary>
		public NavTarget navTarget
		{
			get
			{
				return _navTarget;
			}
			set
			{
				_oldNavTarget = _navTarget;
				_navTarget = value;
				_hasNavTargetChanged = true;
			}
		}

		private Direction direction
		{
			get { return _direction; }
			set { _direction = value; }
		}

		public EditMode editMode
		{
			get
			{
				return _editMode;
			}
			set
			{
				// Only real changes act, and the HUD part is skipped while _hud is still null
				// before Init.
				if (_editMode != value)
				{
					_editMode = value;
					if (_hud != null)
					{
						switch (_editMode)
						{
							case EditMode.None:
								_hud.animator.SetTrigger("Selected");
								break;
							case EditMode.Edit:
								// Edit mode turns the grid square on, tints it with the select
								// colour and fires the Edit trigger; leaving it fires Selected.
								if (!_hud.gridSquareContent.gameObject.activeInHierarchy)
								{
									_hud.gridSquareContent.gameObject.SetActive(true);
								}
								_hud.gridSquareImage.color = _hud.colorSelectHero;
								_hud.animator.SetTrigger("Edit");
								break;
						}
					}
				}
			}
		}

		public FightMode fightMode
		{
			get
			{
				return _fightMode;
			}
			set
			{
				// Needs _fx from Init. Entering Fight activates the ground object only for
				// attackers and resets it to Idle colour; leaving only sets Exit mode and does not
				// deactivate it.
				if (_fightMode != value)
				{
					_fightMode = value;
					switch (_fightMode)
					{
						case FightMode.None:
							_fx.ground.mode = PvPHeroFxGround.Mode.Exit;
							break;
						case FightMode.Fight:
							_fx.ground.gameObject.SetActive(_heroType == PvPHero.HeroType.Attacker);
							_fx.ground.mode = PvPHeroFxGround.Mode.Enter;
							_fx.ground.sColor = PvPHeroFxGround.SColor.Idle;
							break;
					}
				}
			}
		}

		/// <summary>
		/// The three _has...Changed fields are dirty flags raised by the public setters and cleared
		/// by the states that consume them.
		/// </summary>
		private bool _hasHeroChanged;
		private Customer _hero;
		private bool _hasFightStanceChanged;
		private FightStance _fightStance;
		private bool _hasNavTargetChanged;
		private NavTarget _oldNavTarget;
		private NavTarget _navTarget;
		private Direction _direction;
		private EditMode _editMode;
		private FightMode _fightMode;

		private PvPHeroFx _fx = null;
		private PvPHeroHud _hud = null;

		private PvPHero.HeroType _heroType;
		private RectTransform _content;
		private RectTransform _spineContent;
		private RectTransform[] _locations;

		/// <summary>
		/// One reused property block overrides _Color per renderer without editing the shared
		/// material.
		/// </summary>
		private MaterialPropertyBlock _setColorMpb = new MaterialPropertyBlock();

		/// <summary>
		/// Both must be true before the skeletons are instantiated; see areAssetsLoaded.
		/// </summary>
		private bool _isFrontLoaded = false;
		private bool _isBackLoaded = false;

		private ViewMachine _machine;

		/// <summary>
		/// The update is registered at once, but UpdateFsm checks started, so ticks before Init
		/// starts the machine do nothing.
		/// </summary>
		public PvPHeroView()
		{
			_machine = new ViewMachine("PvPHeroView", this);
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
		}

		/// <summary>
		/// Fields are assigned before TransitionTo because Idle's TransitionIn calls LoadAssets,
		/// which uses _spineContent, _content and _locations.
		/// </summary>
		public void Init(PvPHero.HeroType heroType, RectTransform content, RectTransform spineContent, RectTransform[] locations, PvPHeroFx fx, PvPHeroHud hud)
		{
			_heroType = heroType;
			_content = content;
			_spineContent = spineContent;
			_locations = locations;
			_fx = fx;
			_hud = hud;
			_machine.TransitionTo(new Idle());
			PvPManager.onSpeedChange += UpdateSpeed;
		}

		/// <summary>
		/// The machine is stopped only if running, and unregistering is skipped when Game.instance
		/// is null.
		/// </summary>
		public void Shutdown()
		{
			if (_machine.started)
			{
				_machine.Stop();
			}

			if (Game.instance != null)
			{
				Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
			}

			PvPManager.onSpeedChange -= UpdateSpeed;
		}

		private void UpdateFsm()
		{
			if (_machine.started)
			{
				_machine.Update();
			}
		}

		/// <summary>
		/// Runs only while the hero flag is up. It clears both loaded flags, destroys existing
		/// skeletons and detaches handlers from the previous loads, so a late result from an old
		/// load does not instantiate into the new hero's content.
		/// </summary>
		private void LoadAssets()
		{
			if (_hasHeroChanged)
			{
				_hasHeroChanged = false;
				_isFrontLoaded = false;
				_isBackLoaded = false;

				Utils.DestroyChildren(_spineContent, true);

				if (_frontLoadRef != null)
				{
					_frontLoadRef.OnAsyncResult -= OnFrontLoaded;
				}

				if (_backLoadRef != null)
				{
					_backLoadRef.OnAsyncResult -= OnBackLoaded;
				}

				// With a null hero nothing loads, areAssetsLoaded stays false, and a queued fight
				// stance waits in WaitForAssets.
				if (hero != null)
				{
					_frontLoadRef = new LoadingReference();
					_frontLoadRef.OnAsyncResult += OnFrontLoaded;
					// Both assets share the hero's miniAsset name, distinguished only by the
					// _front and _back suffixes.
					_frontLoadRef.LoadAsync(hero.data.miniAsset + "_front", typeof(GameObject));

					_backLoadRef = new LoadingReference();
					_backLoadRef.OnAsyncResult += OnBackLoaded;
					_backLoadRef.LoadAsync(hero.data.miniAsset + "_back", typeof(GameObject));
				}

				// The hero restarts at the spawn anchor, and raising the navigation flag makes the
				// next Idle update walk it to the current navTarget.
				_content.localPosition = _locations[(int)NavTarget.Spawn].localPosition;
				_hasNavTargetChanged = true;
			}
		}

		/// <summary>
		/// The load result is not inspected; the flag records arrival, and whichever of the two
		/// callbacks arrives second triggers instantiation.
		/// </summary>
		private void OnFrontLoaded(LoadResult result)
		{
			_isFrontLoaded = true;
			OnAssetsLoaded();
		}

		private void OnBackLoaded(LoadResult result)
		{
			_isBackLoaded = true;
			OnAssetsLoaded();
		}

		/// <summary>
		/// Does nothing until both loads have reported, then builds both skeletons under
		/// _spineContent and caches their animation, renderer and particle components.
		/// </summary>
		private void OnAssetsLoaded()
		{
			if (areAssetsLoaded)
			{
				_frontSpine = _frontLoadRef.Instanciate<GameObject>();
				_frontSpine.transform.SetParent(_spineContent, false);
				_frontSpine.transform.localScale = new Vector3(1, 1, 1);
				_frontAnim = _frontSpine.GetComponent<Spine.Unity.SkeletonAnimation>();
				_frontMeshRenderer = _frontSpine.GetComponent<MeshRenderer>();
				_frontFxs = _frontSpine.GetComponentsInChildren<ParticleSystem>();
				MeshRenderer meshRenderer = _frontSpine.GetComponentInChildren<MeshRenderer>();
				if (meshRenderer != null)
				{
					// The material changer goes on the first MeshRenderer found in the skeleton's
					// hierarchy; without one, SetDesaturation has nothing to act on for that side.
					_frontMat = meshRenderer.gameObject.AddComponent<PvPSpineMaterialChanger>();

				}

				_backSpine = _backLoadRef.Instanciate<GameObject>();
				_backSpine.transform.localScale = new Vector3(1, 1, 1);
				_backSpine.transform.SetParent(_spineContent, false);
				_backAnim = _backSpine.GetComponent<Spine.Unity.SkeletonAnimation>();
				_backMeshRenderer = _backSpine.GetComponent<MeshRenderer>();
				_backFxs = _backSpine.GetComponentsInChildren<ParticleSystem>();
				meshRenderer = _backSpine.GetComponentInChildren<MeshRenderer>();
				if (meshRenderer != null)
				{
					_backMat = meshRenderer.gameObject.AddComponent<PvPSpineMaterialChanger>();

				}

				// The starting pose follows the current machine state: idle in Idle, walking in
				// MoveToTarget, and both skeletons hidden otherwise until a later PlayAnimation
				// shows the facing one.
				if (_machine.InIn<Idle>())
				{
					PlayAnimation("idle");
				}
				else if (_machine.InIn<MoveToTarget>())
				{
					PlayAnimation("walking");
				}
				else
				{
					_frontAnim.gameObject.SetActive(false);
					_backAnim.gameObject.SetActive(false);
				}

			}
		}

		/// <summary>
		/// Recomputes direction first, plays the named animation on the facing skeleton only and
		/// hides the other one. The optional callback is tied to the track's Complete event or
		/// invoked immediately.
		/// </summary>
		private void PlayAnimation(string animName, Spine.AnimationState.CompleteDelegate callback = null)
		{
			UpdateDirection();

			Spine.Unity.SkeletonAnimation anim = direction == Direction.Front ? _frontAnim : _backAnim;
			if (anim != null)
			{
				anim.gameObject.SetActive(true);
				// A defender seen from the front uses idle3 in place of idle.
				if (animName == "idle" && direction == Direction.Front && _heroType == PvPHero.HeroType.Defender)
				{
					animName = "idle3";
				}
				bool isChanging = anim.AnimationName != animName;
				anim.AnimationName = animName;
				// Only walking, idle, idle3 and injured loop; everything else plays once.
				anim.loop = animName == "walking" || animName == "idle" || animName == "idle3" || animName == "injured";

				bool isCompletecalled = false;
				//At accelerated speeds looping animations keep their normal pace and complete at once
				if (anim.loop && PvPManager.speedMult > PvPManager.SpeedMultiplier.x1 && PvPManager.speedMult < PvPManager.SpeedMultiplier.x10)
				{					
					// For looping animations at a speed strictly between x1 and x10, the time
					// scale stays 1 and the callback runs now with zero track and loop arguments,
					// so callers waiting on completion are not held up by a loop.
					anim.timeScale = 1f;

					if (callback != null)
						callback.Invoke(anim.state, 0, 0);
					
					isCompletecalled = true;
				}
				else
					anim.timeScale = PvPManager.speed;
				
				// Idle variants start at a random time between 0 and 1, so several heroes do not
				// idle in step; other animations start at 0.
				if(animName == "idle" || animName == "idle3")
					anim.state.SetAnimation(0, anim.AnimationName, true).time = UnityEngine.Random.Range(0f, 1f);
				else
					anim.state.SetAnimation(0, anim.AnimationName, anim.loop).time = 0f;
				
				//Remember the last played track and skeleton
				_lastTrack = anim.state.GetCurrent(0);
				_lastSAnim = anim;

				// The skeleton is re-initialised only when the animation name actually changed.
				if (isChanging)
				{
					anim.Initialize(true);
				}

				// The callback is subscribed only if not already invoked; OnAnimationComplete
				// removes itself from Complete when it fires.
				if (callback != null && !isCompletecalled)
				{
					anim.state.Complete += callback;
				}
			}

			// The skeleton facing the other way is always hidden, so at most one side is visible.
			anim = direction == Direction.Front ? _backAnim : _frontAnim;
			if (anim != null)
			{
				anim.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Chooses the facing from the gap between the content and the current target anchor.
		/// Example: content at x 10, target at x -5 gives deltaX 15, which shows Front for an
		/// attacker and Back for a defender.
		/// </summary>
		private void UpdateDirection()
		{
			Vector3 contentPosition = _content.localPosition;
			Vector3 targetPosition = _locations[(int)navTarget].localPosition;
			float deltaX = contentPosition.x - targetPosition.x;

			if (_heroType == PvPHero.HeroType.Attacker)
			{
				// already at the target
				if (Utils.InaccurateEquals(contentPosition.x, targetPosition.x, 0.5f))
				{
					// Within 0.5 of the target, an attacker faces front only at the Idle anchor
					// and shows its back elsewhere.
					direction = navTarget == NavTarget.Idle ? Direction.Front : Direction.Back;
				}
				// coming back from the fight location; show "back"
				else if (_oldNavTarget == NavTarget.Fight)
				{
					direction = Direction.Back;
				}
				// show the matching walking direction
				else
				{
					direction = deltaX > 0 ? Direction.Front : Direction.Back;
				}
			}
			else
			{
				// A defender at its target always faces front.
				if (Utils.InaccurateEquals(contentPosition.x, targetPosition.x, 0.5f))
				{
					direction = Direction.Front;
				}
				else
				{
					direction = deltaX > 0 ? Direction.Back : Direction.Front;
				}
			}
		}
		#region view methods
		/// <summary>
		/// Applies to the facing side only. The shadow's alpha is scaled into 0 to 0.3, so alpha
		/// 0.5 gives 0.15, and particles are switched off at alpha 0.5 or below.
		/// </summary>
		private void SetAlpha(float alpha)
		{
			MeshRenderer matRend = direction == Direction.Front ? _frontMeshRenderer : _backMeshRenderer;
			ParticleSystem[] fxs = direction == Direction.Front ? _frontFxs : _backFxs;

			Color color = new Color(1f, 1f, 1f, alpha);

			if (matRend != null)
			{
				_setColorMpb.SetColor("_Color", color);
				matRend.SetPropertyBlock(_setColorMpb);
			}

			if (_fx.shadow != null)
			{
				float shadowAlpha = Mathf.Lerp(0f, 0.3f, alpha);
				color = new Color(1f, 1f, 1f, shadowAlpha);
				_fx.shadow.color = color;
			}

			if (fxs != null && fxs.Length > 0)
			{
				bool show = alpha > 0.5f;
				foreach (ParticleSystem fx in fxs)
				{
					if (fx != null)
					{
						fx.gameObject.SetActive(show);
					}
				}
			}				
		}
		#endregion

		/// <summary>
		/// Called on speed changes for the facing skeleton. At x10 every animation follows
		/// PvPManager.speed; otherwise loops above x1 stay at 1, as in PlayAnimation.
		/// </summary>
		private void UpdateSpeed()
		{
			Spine.Unity.SkeletonAnimation anim = direction == Direction.Front ? _frontAnim : _backAnim;
			if (anim != null)
			{
				if(PvPManager.speedMult == PvPManager.SpeedMultiplier.x10)
					anim.timeScale = PvPManager.speed;
				else if(anim.loop && PvPManager.speedMult > PvPManager.SpeedMultiplier.x1)
					anim.timeScale = 1f;
				else
					anim.timeScale = PvPManager.speed;
			}
		}

		#region view methods
		/// <summary>
		/// Passes contrast 0.5 when desaturating and 0 to restore, to the facing side's material
		/// changer only.
		/// </summary>
		private void SetDesaturation(bool isDesaturate)
		{
			PvPSpineMaterialChanger matChanger = direction == Direction.Front ? _frontMat : _backMat;
			if (matChanger != null)
			{
				matChanger.UpdateContrast(isDesaturate ? 0.5f : 0f);
			}
		}

		/// <summary>
		/// Swaps the shadow between the injured and normal sprite and colour held on the effects
		/// object; a later SetAlpha call overwrites the colour's alpha.
		/// </summary>
		private void SetShadow(bool isDead)
		{
			if (isDead)
			{
				_fx.shadow.sprite = _fx.sInjured;
				_fx.shadow.color = _fx.cInjured;
			}
			else
			{
				_fx.shadow.sprite = _fx.sShadow;
				_fx.shadow.color = _fx.cShadow;
			}
		}
		#endregion

		private LoadingReference _frontLoadRef;
		private GameObject _frontSpine;
		private Spine.Unity.SkeletonAnimation _frontAnim;
		private MeshRenderer _frontMeshRenderer;
		private PvPSpineMaterialChanger _frontMat;

		private LoadingReference _backLoadRef;
		private GameObject _backSpine;
		private Spine.Unity.SkeletonAnimation _backAnim;
		private MeshRenderer _backMeshRenderer;
		private PvPSpineMaterialChanger _backMat;

		private ParticleSystem[] _frontFxs;
		private ParticleSystem[] _backFxs;

		//Last played skeletal animation
		Spine.Unity.SkeletonAnimation _lastSAnim;
		/// <summary>
		/// Track entry started by the latest PlayAnimation; Play divides its time by its end time
		/// to finish Die, Idle and Win early in battle.
		/// </summary>
		Spine.TrackEntry _lastTrack;

		/// <summary>
		/// True only once both the front and back loads have reported since the last LoadAssets.
		/// </summary>
		private bool areAssetsLoaded
		{
			get
			{
				return _isFrontLoaded && _isBackLoaded;
			}
		}

		#region state machine
		/// <summary>
		/// Holds the owning view so every state can reach it through ViewState.view.
		/// </summary>
		private class ViewMachine : Machine
		{
			public ViewMachine(string name, PvPHeroView view) : base(name)
			{
				this.view = view;
			}

			public PvPHeroView view { get; private set; }
		}

		private class ViewState : State
		{
			public ViewState() : base()
			{
			}

			public PvPHeroView view
			{
				get
				{
					// The cast assumes the state is running inside a ViewMachine.
					return (Machine as ViewMachine).view;
				}
			}
		}

		private class Idle : ViewState
		{
			public Idle() : base()
			{
			}

			/// <summary>
			/// LoadAssets is called on every entry but only acts while the hero flag is raised.
			/// </summary>
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				view.LoadAssets();
			}

			protected override Result Update()
			{
				// A hero change is handled first and keeps the machine in Idle for that tick; a
				// navigation change wins over a stance change, so a stance set together with a new
				// target plays after the move.
				if (view._hasHeroChanged)
				{
					view.LoadAssets();
				}
				else
				{
					if (view._hasNavTargetChanged)
					{
						return Result.TransitionTo(new MoveToTarget());
					}
					if (view._hasFightStanceChanged)
					{
						return Result.TransitionTo(new PlayFightAnim());
					}
				}
				return Result.Continue;
			}
		}

		private class MoveToTarget : ViewState
		{
			private bool _alphaIn = false;
			private bool _alphaOut = false;

			/// <summary>
			/// Base movement in local units per second, multiplied by PvPManager.speed.
			/// </summary>
			private float _speed = 25f;

			public MoveToTarget() : base()
			{

			}

			protected override void TransitionIn(State previous)
			{
				// Leaving a fight pose, the hero is resaturated and given its normal shadow before
				// walking.
				base.TransitionIn(previous);
				view.SetDesaturation(false);
				view.SetShadow(false);

				// Walking starts here only outside edit mode and when neither the new nor the
				// previous target is Fight; clearing the flag keeps Update from replaying it,
				// while in edit mode Update handles the flag later.
				if ((view.editMode == EditMode.None) && view.navTarget != NavTarget.Fight && view._oldNavTarget != NavTarget.Fight)
				{
					view.PlayAnimation("walking");
					view._hasNavTargetChanged = false;
				}
				// The bubble stays hidden during replays. It is hidden for an attacker returning
				// to spawn, during battle, and for a defender moving to or from the lane.
				view._hud.bubble.gameObject.SetActive(!PvPManager.isInReplay);
				view._hud.bubble.heroType = view._heroType;

				if (view._heroType == PvPHero.HeroType.Attacker && view.navTarget == NavTarget.Spawn)
				{
					view._hud.bubble.mode = PvPHeroBubbleControl.Mode.Hidden;
				}
				else if
				(
					PvPManager.isInBattle
					||
					(view._heroType == PvPHero.HeroType.Defender && (view.navTarget == NavTarget.Lane || view._oldNavTarget == NavTarget.Lane))
				)
				{
					view._hud.bubble.mode = PvPHeroBubbleControl.Mode.Hidden;
				}

				CheckIfAlphaTransitionRequired();
				// Without a fade, a defender heading to spawn is invisible and every other hero
				// fully visible.
				if (!_alphaIn && !_alphaOut)
				{
					if (view._heroType == PvPHero.HeroType.Defender && view.navTarget == NavTarget.Spawn)
					{
						view.SetAlpha(0);
					}
					else
					{
						view.SetAlpha(1);
					}
				}
			}

			protected override Result Update()
			{
				if (view._hasHeroChanged)
				{
					view.LoadAssets();
				}

				// While in edit mode, the move waits until the bubble animation reports
				// completion.
				if (view._hud.bubble.isAnimationComplete || view.editMode != EditMode.Edit)
				{
					if (view._hasNavTargetChanged)
					{
						view._hasNavTargetChanged = false;
						if (view.navTarget != NavTarget.Fight && view._oldNavTarget != NavTarget.Fight)
						{
							view.PlayAnimation("walking");
						}

						CheckIfAlphaTransitionRequired();
					}

					Vector3 contentPosition = view._content.localPosition;
					Vector3 targetPosition = view._locations[(int)view.navTarget].localPosition;
					// MoveTowards caps each step and never overshoots. Example: speed 1 and
					// deltaTime 0.02 give 0.5 units per frame, or 2.5 when moving to or from
					// Fight, which uses five times the speed.
					view._content.localPosition = new Vector3(Mathf.MoveTowards(contentPosition.x, targetPosition.x, Time.deltaTime * (_speed * PvPManager.speed) * (view.navTarget != NavTarget.Fight && view._oldNavTarget != NavTarget.Fight ? 1 : 5)), contentPosition.y, contentPosition.z);

					// Fades run on the distance covered from the old anchor.
					if (_alphaIn || _alphaOut)
					{
						Vector3 oldTargetPosition = view._locations[(int)view._oldNavTarget].localPosition;

						contentPosition = view._content.localPosition;
						targetPosition = view._locations[(int)view.navTarget].localPosition;
						float totalX = Mathf.Abs(oldTargetPosition.x - targetPosition.x);
						float diffX = Mathf.Abs(oldTargetPosition.x - contentPosition.x);
						if (_alphaIn)
						{
							// Fade in: with 30 units in total, ratioX is 20, so the hero stays
							// invisible for the first 20 units and reaches alpha 0.5 at 25.
							float ratioX = totalX / 1.5f;
							if (diffX > ratioX)
							{
								view.SetAlpha(Mathf.Lerp(0f, 1f, (diffX - ratioX) / (totalX - ratioX)));
							}
							else
							{
								view.SetAlpha(0f);
							}
						}
						else
						{
							// Fade out: with 30 units, ratioX is 10, so alpha drops from 1 to 0
							// over the first 10 units, reaching 0.5 at 5.
							float ratioX = totalX / 3f;
							if (diffX < ratioX)
							{
								view.SetAlpha(Mathf.Lerp(1f, 0, diffX / ratioX));
							}
							else
							{
								view.SetAlpha(0f);
							}
						}
					}

					// Arrival within 0.05 of the target ends the move; TransitionOut settles the
					// pose.
					if (Utils.InaccurateEquals(contentPosition.x, targetPosition.x, 0.05f))
					{
						return Result.TransitionTo(new Idle());
					}
				}

				return Result.Continue;
			}

			/// <summary>
			/// Settles into idle, notifies the owner and fixes the final alpha. Outside battle it
			/// shows the bubble for an attacker reaching Idle, or the Lane outside fight mode, and
			/// for a defender arriving at the Lane from elsewhere.
			/// </summary>
			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);
				view.PlayAnimation("idle");
				Utils.Fire(view.onActionFinished);
				if (view._heroType == PvPHero.HeroType.Defender && view.navTarget == NavTarget.Spawn)
				{
					view.SetAlpha(0);
				}
				else
				{
					view.SetAlpha(1);
				}
				if (!PvPManager.isInBattle)
				{
					view._hud.bubble.gameObject.SetActive(!PvPManager.isInReplay);
					if (view._heroType == PvPHero.HeroType.Attacker)
					{
						if ((view.navTarget == NavTarget.Idle) || (view.navTarget == NavTarget.Lane && view.fightMode == FightMode.None))
						{
							view._hud.bubble.mode = PvPHeroBubbleControl.Mode.Shown;
							view._hud.bubble.hero = view.hero;
						}
					}
					else if (view._heroType == PvPHero.HeroType.Defender)
					{
						if (view.navTarget == NavTarget.Lane && view._oldNavTarget != NavTarget.Lane)
						{
							view._hud.bubble.mode = PvPHeroBubbleControl.Mode.Shown;
							view._hud.bubble.hero = view.hero;
						}
					}
				}
			}

			/// <summary>
			/// Only defenders fade: out when heading to spawn, in when leaving it. A flag, once
			/// set, stays for the life of this state, and if both are set the fade-in branch wins.
			/// </summary>
			private void CheckIfAlphaTransitionRequired()
			{
				if (view._heroType == PvPHero.HeroType.Defender)
				{
					if (view.navTarget == NavTarget.Spawn)
					{
						_alphaOut = true;
					}
					else if (view._oldNavTarget == NavTarget.Spawn)
					{
						_alphaIn = true;
					}
				}
			}
		}

		private enum Direction
		{
			Back,
			Front
		};

		/// <summary>
		/// Runs a nested Anim machine, WaitForAssets then Play, and returns to Idle once it stops.
		/// Hero and navigation changes made meanwhile wait until Idle.
		/// </summary>
		private class PlayFightAnim : ViewState
		{
			private Anim _subMachine;

			public PlayFightAnim() : base()
			{
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				// Clearing the flag on entry means a stance set during playback is picked up by
				// Idle afterwards.
				view._hasFightStanceChanged = false;

				_subMachine = new Anim("PlayFightAnim_Anim", this);
				_subMachine.TransitionTo(new WaitForAssets());
			}

			protected override Result Update()
			{
				if (_subMachine.started)
				{
					_subMachine.Update();
				}
				else
				{
					return Result.TransitionTo(new Idle());
				}
				return Result.Continue;
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);
				Utils.Fire(view.onActionFinished);
			}

			/// <summary>
			/// Nested machine carrying the outer state so its states reach the view through
			/// context.
			/// </summary>
			private class Anim : Machine
			{
				public PlayFightAnim context;

				public Anim(string name, PlayFightAnim context) : base(name)
				{
					this.context = context;
				}
			}

			private class AnimState : State
			{
				public AnimState() : base()
				{
				}

				public PlayFightAnim context
				{
					get
					{
						return (Machine as PlayFightAnim.Anim).context;
					}
				}

				public PvPHeroView view
				{
					get
					{
						return context.view;
					}
				}

			}

			/// <summary>
			/// Polls every tick until both skeletons have loaded, so Play can rely on them.
			/// </summary>
			private class WaitForAssets : AnimState
			{
				public WaitForAssets() : base()
				{
				}


				protected override Result Update()
				{
					if (context.view.areAssetsLoaded)
					{
						return Result.TransitionTo(new Play());
					}
					return Result.Continue;
				}
			}

			private class Play : AnimState
			{
				private bool _isAnimCompleted = false;
				/// <summary>
				/// Fraction of the track's length after which Die, Idle and Win finish during
				/// battle.
				/// </summary>
				private float _stanceDieAndIdleTime = 0.35f;
				private FightStance _stance;

				private Dictionary<string, object> _data;
				private PvPHeroFx _fx;
				/// <summary>
				/// Effect object cloned for Attack, Buff or Debuff; its Animation must stop before
				/// the stance can complete.
				/// </summary>
				private GameObject _extraGO;
				private Animation _extraAnim;

				private TextTweener _textTweener;

				/// <summary>
				/// Writes are ignored unless the view is in fight mode, so stances played outside a
				/// fight leave the ground effect alone; reads always pass through.
				/// </summary>
				PvPHeroFxGround.Mode gMode
				{
					get
					{
						return _fx.ground.mode;
					}
					set
					{
						if (view.fightMode == FightMode.Fight)
						{
							_fx.ground.mode = value;
						}
					}
				}

				private PvPHeroFxGround.SColor gSColor
				{
					get
					{
						return _fx.ground.sColor;
					}
					set
					{
						if (view.fightMode == FightMode.Fight)
						{
							_fx.ground.sColor = value;
						}
					}
				}

				public Play() : base()
				{
				}

				protected override void TransitionIn(State previous)
				{
					base.TransitionIn(previous);

					// Stance and data are copied on entry, so setters called during playback do
					// not affect this run.
					_stance = view._fightStance;
					_data = view.fightData as Dictionary<string, object>;
					_fx = view._fx;
					UpdateFx(true);

					// Stances that play a skeleton animation wait for its completion; the others
					// are marked complete at once and end on the effect animator alone. BuffIntro
					// and DebuffIntro match no case, so they never end through either completion
					// path in Update.
					switch (_stance)
					{
						case FightStance.Win:
							view.PlayAnimation("idle", OnAnimationComplete);
							break;
						case FightStance.Idle:
							view.PlayAnimation("idle", OnAnimationComplete);
							break;
						case FightStance.Attack:
							view.PlayAnimation("attack", OnAnimationComplete);
							break;
						case FightStance.Defend:
							view.PlayAnimation("defend", OnAnimationComplete);
							break;
						case FightStance.Buff:
						case FightStance.BuffOutro:
						case FightStance.Debuff:
						case FightStance.DebuffOutro:
						case FightStance.Skill:
						case FightStance.BreakStart:
						case FightStance.Break:
						case FightStance.BreakEnd:
							_isAnimCompleted = true;
							break;
						case FightStance.Die:
							// A dying attacker plays idle while a defender plays the looping
							// injured animation.
							view.PlayAnimation(view._heroType == PvPHero.HeroType.Attacker ? "idle" : "injured", OnAnimationComplete);
							break;
						case FightStance.PreAttack:
						case FightStance.Success:
						case FightStance.Miss:
						case FightStance.End:
							_isAnimCompleted = true;
							break;
					}

					PvPManager.onSpeedChange += UpdateSpeed;
				}

				protected override Result Update()
				{
                    // Outside battle, a paused effect animator is restored to speed 1 and the
                    // stance ends at once.
                    if (!PvPManager.isInBattle && _fx.animator.speed == 0)
                    {
                        _fx.animator.speed = 1;
                        return Result.Stop;
                    }
                    else if (_fx.animator.speed < 1)
                    {
                        if(_textTweener != null && !_textTweener.IsTweening)
                            _fx.animator.speed = PvPManager.speed;
                            
                        return Result.Continue;
                    }

					if (_isAnimCompleted)
					{
						// Completion also needs any extra animation stopped and the effect
						// animator in the state named after the stance with normalizedTime above
						// 1, that is, past one full play.
						if ((_extraAnim == null || !_extraAnim.isPlaying) && context.view._fx.animator.GetCurrentAnimatorStateInfo(0).IsName(_stance.ToString()) && context.view._fx.animator.GetCurrentAnimatorStateInfo(0).normalizedTime > 1f)
						{
							return Result.Stop;
						}
					}

					//In battle, finish once enough of the current spine track has played
                    if(PvPManager.isInBattle && (_stance == FightStance.Die || _stance == FightStance.Idle || _stance == FightStance.Win))
					{
						Spine.Unity.SkeletonAnimation skeletal = context.view._lastSAnim;
						Spine.TrackEntry track = context.view._lastTrack;

						if(track != null && skeletal != null)
						{
							float diff = track.time / track.endTime;

							if(diff > _stanceDieAndIdleTime)
							{
								OnAnimationComplete(skeletal.state, 0, 0);
								return Result.Stop;
							}
						}
					}
						
					return Result.Continue;
				}

				/// <summary>
				/// With no UI layer open, the stance is torn down normally. Otherwise the effect
				/// animator is jumped to its end, and Break, Buff and Debuff also run their closing
				/// stance in and out so its cleanup happens; for Buff that builds the BuffOutro
				/// tweener, then hides the images and destroys the clone.
				/// </summary>
				protected override void TransitionOut(State next)
				{
					if(WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
						UpdateFx(false);
					else
					{
						bool cleanupRequired = false;
						FightStance newStance = FightStance.Idle;
						switch (_stance)
						{						
							case FightStance.BreakStart:
							case FightStance.Break:
								newStance = FightStance.BreakEnd;
								cleanupRequired = true;
								break;
							case FightStance.Buff:
								newStance = FightStance.BuffOutro;
								cleanupRequired = true;
								break;
							case FightStance.Debuff:
								newStance = FightStance.DebuffOutro;
								cleanupRequired = true;
								break;
						}

						UpdateFx(false, true);
						if (cleanupRequired)
						{
							_stance = newStance;
							UpdateFx(true, true);
							UpdateFx(false, true);
						}
					}

						// Matches the subscription made in TransitionIn.
						PvPManager.onSpeedChange -= UpdateSpeed;
						base.TransitionOut(next);

				}

				/// <summary>
				/// Reached from the track's Complete event, immediately from PlayAnimation for fast
				/// loops, or from Update in battle. It returns to idle except for a dying defender,
				/// which keeps the injured loop.
				/// </summary>
				private void OnAnimationComplete(Spine.AnimationState state, int trackIndex, int loopCount)
				{
					state.Complete -= OnAnimationComplete;

					_isAnimCompleted = true;

					if (view._heroType == PvPHero.HeroType.Attacker || _stance != FightStance.Die)
					{
						view.PlayAnimation("idle");
					}
				}

				/// <summary>
				/// Sets up a stance's effects when isTransitionIn is true and tears them down when
				/// false, then drives the effect animator: the stance from the start on entry,
				/// Nothing on exit, or with isSkip the stance at its end followed by Nothing at its
				/// end.
				/// </summary>
				private void UpdateFx(bool isTransitionIn, bool isSkip = false)
				{
					long amount = 0;
					switch (_stance)
					{
						case FightStance.Idle:
							if (isTransitionIn)
							{
								view.SetShadow(false);
							}
							gMode = PvPHeroFxGround.Mode.Idle;
							gSColor = PvPHeroFxGround.SColor.Idle;
							break;
						case FightStance.PreAttack:
							_fx.powerImg.gameObject.SetActive(true);
							_fx.textPower.gameObject.SetActive(true);
							// Attackers show attPower and defenders defPower, with comma grouping.
							_fx.textPower.text = Utils.FormatNumber((view._heroType == PvPHero.HeroType.Attacker) ? (long)_data["attPower"] : (long)_data["defPower"], ',');

							gMode = PvPHeroFxGround.Mode.Active;
							gSColor = view._heroType == PvPHero.HeroType.Attacker ? PvPHeroFxGround.SColor.Attack : PvPHeroFxGround.SColor.Defend;
							break;
						case FightStance.Attack:
							if (isTransitionIn)
							{
								// The attack effect prefab is named from the hero's Uid, and the
								// hit sound is picked by Uid with a slash sound as default.
								var prefabName = "Pvp_fx_" + (string)view.hero.Uid;
								_extraGO = Game.instance.assets.CloneGameObject(prefabName);
								_extraGO.transform.SetParent(view._content, false);
								_extraAnim = _extraGO.GetComponent<Animation>();
								gMode = PvPHeroFxGround.Mode.Active;
								gSColor = PvPHeroFxGround.SColor.Attack;

								switch ((string)view.hero.Uid)
								{
									case "azula":
									case "mojian":
									case "nya":
										Game.instance.soundManager.PlaySound(eSoundId.eSFX_Lightning);
										break;
									case "albert":
									case "oneira":
										Game.instance.soundManager.PlaySound(eSoundId.eSFX_MusicalHit);
										break;
									case "francesca":
									case "louca":
										Game.instance.soundManager.PlaySound(eSoundId.eSFX_Explosion);
										break;
									case "gauvin":
										Game.instance.soundManager.PlaySound(eSoundId.eSFX_Kick);
										break;
									case "palash":
										Game.instance.soundManager.PlaySound(eSoundId.eSFX_Arrow);
										break;
									case "kurul":
										Game.instance.soundManager.PlaySound(eSoundId.eSFX_Smash);
										break;
									case "melina":
										Game.instance.soundManager.PlaySound(eSoundId.eSFX_MagicBlast);
										break;
									case "mila":
										Game.instance.soundManager.PlaySound(eSoundId.eSFX_KnifeThrow);
										break;
									case "minh":
										Game.instance.soundManager.PlaySound(eSoundId.eSFX_MultipleHit);
										break;
									case "garreth":
										Game.instance.soundManager.PlaySound(eSoundId.eSFX_SmokeBombSlash);
										break;
									default:
										Game.instance.soundManager.PlaySound(eSoundId.eSFX_Slash);
										break;
								}
							}
							else
							{
								// Leaving Attack destroys the clone, while _extraAnim keeps its
								// reference.
								Game.instance.DestroyObject(_extraGO);
							}
							break;
						case FightStance.Defend:
							if (isTransitionIn)
							{
								gMode = PvPHeroFxGround.Mode.Active;
								gSColor = PvPHeroFxGround.SColor.Defend;
							}
							break;
						case FightStance.Buff:
							if (isTransitionIn)
							{
								_fx.buffImg.gameObject.SetActive(true);
								_fx.powerImg.gameObject.SetActive(true);
								_fx.textBuff.gameObject.SetActive(true);
								_fx.textPower.gameObject.SetActive(true);
								_fx.textPower.text = Utils.FormatNumber((long)_data["oldPower"], ',');
								// Example: oldPower 1000 and newPower 1200 show 1000 as the power
								// and 200 as the buff amount; a debuff gives a negative amount.
								amount = (long)_data["newPower"] - (long)_data["oldPower"];
								_fx.textBuff.text = Utils.FormatNumber(amount, ',');

								Game.instance.soundManager.PlaySound(eSoundId.eSFX_PvPBuffSkill);

								_extraGO = Game.instance.assets.CloneGameObject("Pvp_Buff_fx");
								_extraGO.transform.SetParent(view._content, false);
								if (view._heroType == PvPHero.HeroType.Defender)
								{
									// Defenders get the clone with a negative z scale.
									_extraGO.transform.localScale = new Vector3(1, 1, -1);
								}
								_extraAnim = _extraGO.GetComponent<Animation>();
							}
							break;
						case FightStance.Debuff:
							if (isTransitionIn)
							{
								_fx.debuffImg.gameObject.SetActive(true);
								_fx.powerImg.gameObject.SetActive(true);
								_fx.textDebuff.gameObject.SetActive(true);
								_fx.textPower.gameObject.SetActive(true);
								_fx.textPower.text = Utils.FormatNumber((long)_data["oldPower"], ',');
								amount = (long)_data["newPower"] - (long)_data["oldPower"];
								_fx.textDebuff.text = Utils.FormatNumber(amount, ',');

								Game.instance.soundManager.PlaySound(eSoundId.eSFX_PvPDebuffSkill);

								_extraGO = Game.instance.assets.CloneGameObject("Pvp_Debuff_fx");
								_extraGO.transform.SetParent(view._content, false);
								if (view._heroType == PvPHero.HeroType.Defender)
								{
									_extraGO.transform.localScale = new Vector3(1, 1, -1);
								}

								_extraAnim = _extraGO.GetComponent<Animation>();
							}
							break;
						case FightStance.BuffOutro:
						case FightStance.DebuffOutro:
							if (isTransitionIn)
							{
								// The animator is paused at speed 0 and Update resumes it after
								// the tween. The tween lasts 0.5 seconds divided by speed, so 0.25
								// at speed 2, and each value shown is floored and comma-formatted.
								_fx.animator.speed = 0.0f;
								_textTweener = new TextTweener(_fx.textPower, (Int64)_data["oldPower"]);
								_textTweener.TweenTo((Int64)_data["newPower"], 0.5f / PvPManager.speed, TweenerEasing.Linear, null, 0);
								_textTweener.formater = delegate (double value)
								{
									return Utils.FormatNumber(Math.Floor(value), ',');
								};
							}
							else
							{
								// Exit hides the buff and debuff images and texts and destroys the
								// cloned effect; the power image and text stay active.
								_fx.buffImg.gameObject.SetActive(false);
								_fx.debuffImg.gameObject.SetActive(false);
								_fx.textDebuff.gameObject.SetActive(false);
								_fx.textBuff.gameObject.SetActive(false);

								Game.instance.DestroyObject(_extraGO);

							}
							break;
						case FightStance.Skill:
							_fx.skillImg.gameObject.SetActive(isTransitionIn);
							if (isTransitionIn)
							{
								// The skill id from fightData is looked up and its image is loaded
								// asynchronously into the skill slot.
								PvpPowerData skillData = Game.instance.data.FindPvPPower(_data["skill"] as string);
								_fx.skillImg.LoadAsync(skillData.assetName);
							}
							break;
						case FightStance.BreakStart:
							if (isTransitionIn)
							{
								_fx.brokenContent.gameObject.SetActive(true);
								// The broken-item control is created once and kept on the effects
								// object for later breaks, so the break sound plays only on that
								// first creation.
								if (_fx.brokenItemControl == null)
								{
									_fx.brokenItemControl = Control.Clone<ItemControl>(_fx.itemPrefab);
									_fx.brokenItemControl.SetParent(_fx.brokenItemContent);
									_fx.brokenItemControl.size = ItemControl.Size.Normal;
									_fx.brokenItemControl.hasEffects = false;

									Game.instance.soundManager.PlaySound(eSoundId.eSFX_PvPItemBreak);

								}
								UpdateBrokenItem();
							}
							break;
						case FightStance.Break:
							if (isTransitionIn)
							{
								UpdateBrokenItem();
							}
							break;
						case FightStance.BreakEnd:
							// The broken item panel stays visible from BreakStart through Break
							// and is hidden only when BreakEnd exits.
							if (!isTransitionIn)
							{
								_fx.brokenContent.gameObject.SetActive(false);
							}
							break;
						case FightStance.Die:
							// Ground reset happens on both entry and exit; desaturation and the
							// injured shadow are set on entry only.
							gMode = PvPHeroFxGround.Mode.Idle;
							gSColor = PvPHeroFxGround.SColor.Idle;
							if (isTransitionIn)
							{
								view.SetDesaturation(true);
								view.SetShadow(true);
							}
							break;
						case FightStance.Win:
							if (isTransitionIn)
							{
								view.SetShadow(false);
							}
							gMode = PvPHeroFxGround.Mode.Idle;
							gSColor = PvPHeroFxGround.SColor.Idle;
							break;
						case FightStance.End:
							if (isTransitionIn)
							{
								view.SetShadow(false);
							}
							gMode = PvPHeroFxGround.Mode.Idle;
							gSColor = PvPHeroFxGround.SColor.Idle;
							break;
					}
					if (isSkip)
					{
						_fx.animator.Play(_stance.ToString(), 0, 1f);
						_fx.animator.Play("Nothing", 0, 1f);
					}
					else if (isTransitionIn)
					{
						_fx.animator.Play(_stance.ToString(), 0, 0f);
						UpdateSpeed(true);
					}
					else
					{
						_fx.animator.Play("Nothing", 0, 0f);
					}
				}

				/// <summary>
				/// Handler for PvPManager.onSpeedChange. Passing false leaves the animator's speed
				/// as it is, so live speed changes only rescale the extra animation and particles.
				/// </summary>
				void UpdateSpeed()
				{
					UpdateSpeed(false);
				}

				private void UpdateSpeed(bool isTransitionIn)
				{
					if (_fx != null)
					{
						// On entry a running animator takes PvPManager.speed, while one paused at
						// 0 stays paused; otherwise its speed is kept.
						_fx.animator.speed = isTransitionIn && _fx.animator.speed != 0.0f ? PvPManager.speed : _fx.animator.speed;
					}

					if (_extraAnim != null && _extraAnim.clip != null)
					{
						// The extra Animation's default clip and every particle system on the
						// clone follow the current speed.
						_extraAnim[_extraAnim.clip.name].speed = PvPManager.speed;
					}

					if (_extraGO != null)
					{
						ParticleSystem particleSys = _extraGO.GetComponent<ParticleSystem>();
						if (particleSys != null)
						{
							particleSys.playbackSpeed = PvPManager.speed;
						}

						foreach (ParticleSystem fx in _extraGO.GetComponentsInChildren<ParticleSystem>())
						{
							fx.playbackSpeed = PvPManager.speed;
						}
					}
				}

				/// <summary>
				/// Finds the broken item's quality among the hero's PvP equipment, resolving
				/// entries flagged as copies through GetEquipment; if no uid matches, quality stays
				/// 0.
				/// </summary>
				private void UpdateBrokenItem()
				{
					long quality = 0;
					string breakItemUid = _data["item"] as string;
					foreach (KeyValuePair<Customer.EquipmentType, CustomerEquipment> pair in view.hero.pvpEquipments)
					{
						CustomerEquipment tempCustomerEquipment = pair.Value;

						if ((bool)tempCustomerEquipment.copy)
						{
							tempCustomerEquipment = view.hero.GetEquipment(pair.Key);
						}
						if (tempCustomerEquipment != null && (string)tempCustomerEquipment.uid == breakItemUid)
						{
							quality = (long)tempCustomerEquipment.quality;
							break;
						}
					}

					_fx.brokenItemControl.quality = (int)quality;
					_fx.brokenItemControl.data = Game.instance.data.FindItem(breakItemUid);
				}
			}
		}

		#endregion
	}
}
