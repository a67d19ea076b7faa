/*
 * Drives the PvP screen as a state machine whose nested states hand off to each other: Init waits
 * for the layout views, Idle waits on HUD and ground input, and Edit, FindOpponent,
 * DisplayOpponent, Match, Fight and FightOver carry the player from team setup through search,
 * acceptance and battle playback back to Idle or a new search. Initialize must run first, because
 * it creates the machine and registers the per-frame tick; Shutdown stops the machine and
 * unregisters the tick. Each state subscribes to HUD and ground events in TransitionIn and sets
 * flags from them. Update reads those flags to pick the next state, and TransitionOut
 * unsubscribes. The static mode, speed and battle flags are shared with outside code.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	public class PvPManager
	{
		/// <summary>
		/// Fired through Utils.Fire only when speedMult actually changes value.
		/// </summary>
		public static Action onSpeedChange;
		/// <summary>
		/// Fired when Idle leaves for a search or a display of the stored target.
		/// </summary>
		public static Action onDisplayStart;
		/// <summary>
		/// Fired on every entry into Idle.
		/// </summary>
		public static Action onDisplayEnd;
		
		/// <summary>
		/// Selects which stored target and which server flag a search or attack uses; the Idle HUD
		/// callbacks set Ranked or Casual.
		/// </summary>
		public enum Mode
		{
			Ranked,
			Casual,
			None
		}

		/// <summary>
		/// The numeric values are the multipliers that speed returns, so x4 yields 4.0f.
		/// </summary>
		public enum SpeedMultiplier
		{
			x1=1,
            x2=2,
			x4=4,
            x10=10
		}
		
		
		public static Mode mode { get; set; } 
		/// <summary>
		/// Resolved on every read from the user's ranked or casual slot, so it follows mode; None
		/// and Casual both give the casual target.
		/// </summary>
		public static PvPTarget target { get { return mode == Mode.Ranked ? Game.instance.user.PvPTarget : Game.instance.user.PvPTargetCasual; } }
		/// <summary>
		/// Remembered so that releasing the x10 hold can restore the speed chosen before it.
		/// </summary>
		private static SpeedMultiplier _prevSpeedMult = SpeedMultiplier.x1;
		private static SpeedMultiplier _speedMult = SpeedMultiplier.x1;
		public static SpeedMultiplier speedMult 
		{ 
			get{ return _speedMult; }
			// Assigning the current value does nothing. Example: going from x2 to x10 stores x2 as
			// previous and fires onSpeedChange once.
			private set
			{
				if(_speedMult != value)
				{
					_prevSpeedMult = _speedMult;
					_speedMult = value;
					Utils.Fire(onSpeedChange);
				}
			}
		}
		
		public static float speed { get { return (float)speedMult; } }
		
		/// <summary>
		/// Set by FightOver from the winner field of the last fight event.
		/// </summary>
		public static bool wasLastBattleWon { get; private set; }
		/// <summary>
		/// True only while the Fight state is active.
		/// </summary>
		public static bool isInBattle { get; private set; }
		/// <summary>
		/// Set when replay is chosen in the result popup; cleared by a skip and on entry to
		/// FightOver.
		/// </summary>
		public static bool isInReplay { get; private set; }

		private PvPMachine _pvpMachine;
		public void Initialize()
		{
			// Init then waits for the layout views before anything touches hud or ground.
			_pvpMachine = new PvPMachine("PvP", this);
			_pvpMachine.TransitionTo(new Init());

			// Ticks the machine every frame at Fsm priority.
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
		}

		public void Shutdown()
		{
			_pvpMachine.Stop();

			// The game instance or its scheduler may already be gone during teardown, so the
			// unregister is guarded.
			if (Game.instance != null && Game.instance.gameScheduler != null)
				Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);

			isInBattle = false;
			isInReplay = false;
			// Goes through the setter, so onSpeedChange fires if the speed was not already x1.
			speedMult = SpeedMultiplier.x1;
			
			if(currentMusic != null)
			{ currentMusic.ActingVariation.Stop(false); }
		}

		/// <summary>
		/// Scheduler ticks that arrive before the machine has started are ignored.
		/// </summary>
		void UpdateFsm()
		{
			if (_pvpMachine.started)
				_pvpMachine.Update();
		}
		
		PvPHudControl hud { get{ return _viewHud.hudControl; } }
		PvPGround ground { get{ return _view.ground; } }
		/// <summary>
		/// Assigned by Init when the layout view loads; hud and ground read through these.
		/// </summary>
		ViewPvP _view;
		ViewPvPHud _viewHud;
		/// <summary>
		/// Keeps Idle from restarting the preparation music on every return; cleared when a match
		/// is accepted.
		/// </summary>
		bool _isIdleMusicPlaying{get;set;}

		public void ActivateUI(bool activate)
		{
			if (hud != null)
				hud.gameObject.SetActive(activate);
		}

		public void ActicatePvPMatchButton()
		{
			if (hud != null)
				hud.rankedFreeMatchButton.interactable = true;
		}

		/// <summary>
		/// Snapshotted by Match before the attack is sent, then handed to the result popup with the
		/// fight result.
		/// </summary>
		private long _livesBeforeFight;
		private long _streakBeforeFight;
  
		/// <summary>
		/// First state: when the layout loads, it stores both views on the manager and moves to
		/// Idle on the next update.
		/// </summary>
		class Init : PvPState
		{
			bool _hasLayoutChanged;

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				
				// Paired with the removal in TransitionOut, so the handler stays attached only
				// while this state is active.
				Game.instance.views.onViewLoaded += OnViewLoaded;
			}

			protected override Result Update()
			{
				if (_hasLayoutChanged)
					return Result.TransitionTo(new Idle());

				return Result.Continue;
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);
				
				Game.instance.views.onViewLoaded -= OnViewLoaded;
			}

			protected void OnViewLoaded()
			{
				_hasLayoutChanged = true;
				manager._view = Game.instance.views.GetLayoutView<ViewPvP>();
				manager._viewHud = Game.instance.views.GetLayoutView<ViewPvPHud>();
			}
		}

		/// <summary>
		/// Waits for a HUD or ground request. When several flags are set in one frame, exit wins
		/// over edit, edit over search, search over display, and any of these over pending honor
		/// changes.
		/// </summary>
		class Idle : PvPState
		{
			private bool _isEditing;
			private bool _isSearching;
			private bool _isExiting;
			private bool _isDisplaying;

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				Utils.Fire(onDisplayEnd);
				
				manager.hud.mode = PvPHudControl.Mode.Idle;
				manager.hud.onSearch += OnSearch;
				manager.hud.onBack += OnExit;
				manager.hud.onDisplay += OnDisplay;

				manager.ground.mode = PvPGround.Mode.Idle;
				manager.ground.onEdit += OnEdit;

                // Only the first entry into Idle after a battle starts the preparation music;
                // returns from Edit or a failed search keep the music that is already playing.
                if(!manager._isIdleMusicPlaying)
                {
                    manager.currentMusic = Game.instance.soundManager.PlayMusicWithPriority(eMusicId.eMusic_PvpBattlePreparation, eMusicPriority.high);
					manager._isIdleMusicPlaying = true;
                }
			}

			protected override Result Update()
			{
				if (_isExiting)
				{
					// Hands control to the tavern state and stops this machine.
					Game.instance.gameMachine.TransitionTo<StateTavern>();
					return Result.Stop;
				}

				if (_isEditing)
					return Result.TransitionTo(new Edit());

				if (_isSearching)
				{
					Utils.Fire(onDisplayStart);
					return Result.TransitionTo(new FindOpponent());
				}

				if (_isDisplaying)
				{
					Utils.Fire(onDisplayStart);
					// Display mode is requested only when a stored target id exists, so
					// FindOpponent shows that target without a new server request.
					return Result.TransitionTo(new FindOpponent(!string.IsNullOrEmpty(target.id)));
				}

				if (Game.instance.user.PvPUnseenChanges != null)
					return Result.TransitionTo(new UnseenHonorChanges());

				return Result.Continue;
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);

				manager.hud.onSearch -= OnSearch;
				manager.hud.onBack -= OnExit;
				manager.hud.onDisplay -= OnDisplay;
				manager.ground.onEdit -= OnEdit;
			}

			/// <summary>
			/// Mode is set before the flag, so FindOpponent reads the matching target on entry.
			/// </summary>
			void OnSearch(bool isCasual)
			{ 
				mode = isCasual ? Mode.Casual : Mode.Ranked;
				_isSearching = true;
			}
			void OnExit() { _isExiting = true; }
			void OnEdit() { _isEditing = true; }
			void OnDisplay(bool isCasual)
			{
				mode = isCasual ? Mode.Casual : Mode.Ranked;
				_isDisplaying = true;				
			}
		}

		/// <summary>
		/// Shows the pending honor changes in a popup and returns to Idle once no UI layer is open.
		/// </summary>
		class UnseenHonorChanges : PvPState
		{
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				var popup = Control.Clone(WindowManager.instance.PopupsControls.pvpHonorChangedPrefab);
				popup.data = Game.instance.user.PvPUnseenChanges;
				WindowManager.instance.SetPopupWindow(popup);
			}

			protected override Result Update()
			{
				if (WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
					return Result.TransitionTo(new Idle());

				return Result.Continue;
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);

				// The server is told which wins, losses and delta were shown before the record is
				// cleared, so Idle will not open the popup again.
				Game.instance.ServerSend("command", "PvpSeenChanges",
					"wins", Game.instance.user.PvPUnseenChanges.wins,
					"losses", Game.instance.user.PvPUnseenChanges.losses,
					"delta", Game.instance.user.PvPUnseenChanges.delta);
				Game.instance.user.PvPUnseenChanges = null;
				manager.hud.UpdateUI();
			}
		}

		/// <summary>
		/// Team editing, which ends as soon as every slot in PvPGround.EDIT_TEAM holds a uid.
		/// </summary>
		class Edit : PvPState
		{
			bool _hasCanceled;

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				
				manager.hud.mode = PvPHudControl.Mode.Edit;
				manager.hud.onBack += OnBack;
			}

			protected override Result Update()
			{
				var isTeamComplete = true;
				// A single null or empty uid makes the team incomplete.
				foreach(var uid in PvPGround.EDIT_TEAM)
				{
					if(string.IsNullOrEmpty(uid))
					{
						isTeamComplete = false;
						break;
					}
				}

				if(isTeamComplete)
				{
					// Copies the edited uids index by index into the user's team, then sends the
					// whole array.
					for(var index = 0; index < PvPGround.EDIT_TEAM.Length; index++)
					{ Game.instance.user.PvPTeam[index].uid.Set(PvPGround.EDIT_TEAM[index]); }
					Game.instance.ServerSend("command", "PvpSetTeam", "team", PvPGround.EDIT_TEAM);
					return Result.TransitionTo(new Idle());
				}

				// Checked after completion, so a team completed in the same frame is saved even if
				// back was pressed.
				if (_hasCanceled)
				{
					Game.instance.gameMachine.TransitionTo<StateTavern>();
					return Result.Stop;
				}

				return Result.Continue;
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);

				manager.ground.mode = PvPGround.Mode.Idle;
				manager.hud.onBack -= OnBack;
			}

			void OnBack() { _hasCanceled = true; }
		}

		/// <summary>
		/// Requests an opponent from the server, or just shows the stored one in display mode. It
		/// then moves to DisplayOpponent, or to Idle when no new target came back.
		/// </summary>
		class FindOpponent : PvPState
		{
			bool _isDisplaying;
            bool _delayFind;
			float _delayedFor;
			/// <summary>
			/// Seconds to wait before searching when delayFind is set, as after pressing next on a
			/// shown opponent.
			/// </summary>
			float _delayFor = 1.5f;
			bool _hasReceivedResponse;
			string _currentId;
			ServerCommand _command = new ServerCommand();
			public FindOpponent(bool isDisplaying = false, bool delayFind = false)
			{
				_isDisplaying = isDisplaying;
				_delayFind = delayFind;
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				// The id held before the request lets Update treat an unchanged id in the response
				// as no new opponent.
				_currentId = target.id;
                manager.hud.mode = PvPHudControl.Mode.Search;
                manager.ground.mode = PvPGround.Mode.Search;

				if(!_delayFind)
				{
					// Searches immediately unless a stored target is being displayed; display with
					// an empty id still searches.
					if(!_isDisplaying || string.IsNullOrEmpty(_currentId))
						FindTarget();
				}
			}
			protected override Result Update()
			{
				// Accumulates frame time. At 60 fps the 1.5 s delay sends the request after about
				// 90 frames, and the state then waits for the response.
				if(_delayFind && _delayedFor < _delayFor)
				{
					_delayedFor += Time.deltaTime;
					if(_delayedFor >= _delayFor)
					{ FindTarget(); }
					return Result.Continue;
				}
					
				if (_hasReceivedResponse)
				{
					var pvpTarget = target;
					// A search fails if the response leaves the target id empty or equal to the
					// earlier one; display mode skips this check.
					if (!_isDisplaying && (string.IsNullOrEmpty(pvpTarget.id) || pvpTarget.id == _currentId))
					{
						Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("pvp_no_opponent_found"), InfoPanel.MessageType.Error);
						// Clearing directToSearch keeps a later FightOver from going straight back
						// into search.
						PvPGround.directToSearch = false;
						return Result.TransitionTo(new Idle());
					}

					return Result.TransitionTo(new DisplayOpponent());
				}
				// Display mode counts as answered on its first update, so DisplayOpponent follows
				// on the next tick.
				if (_isDisplaying) //Display search doesn't need response.
					_hasReceivedResponse = true;
				return Result.Continue;
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);
			}

			void FindTarget()
			{
				// The handler is attached before sending and detaches itself after one response.
				_command.onServerResponseEvent += OnPvPResponse;
				_command.Send("command", "PvpFindTarget", "type", "solo", "isCasual", mode == Mode.Casual);
			}

			void OnPvPResponse()
			{
				_command.onServerResponseEvent -= OnPvPResponse;
				_hasReceivedResponse = true;
			}
		}

		/// <summary>
		/// Shows the found opponent and waits for accept, next or back; accept wins over next, and
		/// next wins over back.
		/// </summary>
		class DisplayOpponent : PvPState
		{
			bool _accept;
			bool _next;
			bool _cancel;

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				manager.hud.mode = PvPHudControl.Mode.WaitAck;
				manager.hud.onSearch += OnSearch;
				manager.hud.onAccept += OnAccept;
				manager.hud.onBack += OnCancel;

				manager.ground.mode = PvPGround.Mode.WaitAck;
			}

			protected override Result Update()
			{
				if (_accept)
					return Result.TransitionTo(new Match());
				// Next searches again after the delay; the HUD's casual flag is ignored, so the
				// current mode is kept.
				if (_next)
					return Result.TransitionTo(new FindOpponent(false, true));
				if (_cancel)
					return Result.TransitionTo(new Idle());
				return Result.Continue;
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);

				manager.hud.onSearch -= OnSearch;
				manager.hud.onAccept -= OnAccept;
				manager.hud.onBack -= OnCancel;
			}

			void OnSearch(bool c) { _next = true; }
			/// <summary>
			/// Starts the battle music and clears the idle-music flag, so the next Idle restarts
			/// the preparation music.
			/// </summary>
			void OnAccept() 
			{ 
				_accept = true; 
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_BattleReady, null, eSoundId.eInvalidSoundId, 1.0f, 1.0f);
				manager.currentMusic = Game.instance.soundManager.PlayMusicWithPriority(eMusicId.eMusic_PvpBattle, eMusicPriority.high);
				manager._isIdleMusicPlaying = false;
			}
			void OnCancel() { _cancel = true; }
		}

		/// <summary>
		/// Listens for the server's attack result and moves to Fight with it.
		/// </summary>
		abstract class FetchAttack : PvPState
		{
			protected PvpAttackResultEvent _evt;

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				Game.instance.serverEventDispatcher.AddListener<PvpAttackResultEvent>(OnPvPResult);
			}

			protected override Result Update()
			{
				if (_evt != null)
					return Result.TransitionTo(new Fight(_evt));

				return Result.Continue;
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);

				Game.instance.serverEventDispatcher.RemoveListener<PvpAttackResultEvent>(OnPvPResult);
			}

			/// <summary>
			/// An event of another type leaves _evt null, so the state keeps waiting.
			/// </summary>
			void OnPvPResult(object sender, NetworkEventDispatcher.EventArgs e)
			{ _evt = e.evt as PvpAttackResultEvent; }
		}
		
		/// <summary>
		/// Snapshots lives and streak, sends the attack, then uses the inherited wait for the
		/// result.
		/// </summary>
		class Match : FetchAttack
		{
			protected override void TransitionIn(State previous)
			{
				// The base call registers the result listener before the attack request goes out.
				base.TransitionIn(previous);

				manager._livesBeforeFight = (long)Game.instance.user.PvPLives;
				manager._streakBeforeFight = (long)Game.instance.user.PvPStreak;
				Game.instance.ServerSend("command", "PvpAttackTarget", "isCasual", mode == Mode.Casual);

				if (mode == Mode.Ranked)
					Game.instance.user.PvPSearch.Set(0);
				// Clearing the stored id makes a later display request search instead of reshowing
				// this opponent.
				target.id = string.Empty;
			}
		}

		/// <summary>
		/// Plays back the server's event list on the ground and routes HUD speed and skip input. It
		/// ends when the ground returns to Idle, or reaches Search with directToSearch set.
		/// </summary>
		class Fight : PvPState
		{
			private PvpAttackResultEvent _evt;
			
			public Fight(PvpAttackResultEvent evt)
			{
				_evt = evt;
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				// Every fight, a replay included, starts at x1.
				speedMult = SpeedMultiplier.x1;
				isInBattle = true;
				
				manager.hud.mode = PvPHudControl.Mode.Fight;
				manager.hud.onBack += OnSkip;
				// Back is handled twice: this state's OnSkip and the ground's own skip.
				manager.hud.onBack += manager.ground.OnSkip;
				manager.hud.onSpeed += OnSpeed;

				manager.hud.speedHold.onHoldChange += OnSpeedPhase;
				manager.ground.mode = PvPGround.Mode.Fight;
				manager.ground.fightData = _evt.events;
				manager.ground.onMove += OnMove;
				manager.ground.onPhase += OnPhase;

				if(isInReplay)
					manager.hud.UpdateForReplay();
			}

			protected override Result Update()
			{
				if(manager.ground.mode == PvPGround.Mode.Idle
					|| (manager.ground.mode == PvPGround.Mode.Search && PvPGround.directToSearch))
				{ return Result.TransitionTo(new FightOver(_evt)); }
				
				return Result.Continue;
			}

			protected override void TransitionOut(State next)
			{
				manager.hud.onBack -= OnSkip;
				manager.hud.onBack -= manager.ground.OnSkip;
				manager.hud.onSpeed -= OnSpeed;
				manager.hud.speedHold.onHoldChange -= OnSpeedPhase;
				manager.ground.onMove -= OnMove;
				manager.ground.onPhase -= OnPhase;

				// Runs after the handlers are removed, so a hold release can no longer change the
				// speed afterwards.
				speedMult = SpeedMultiplier.x1;
				isInBattle = false;
				
				base.TransitionOut(next);
			}

			private void OnMove(PvPHero hero, PvPHeroView.FightStance stance, object move)
			{ manager.hud.LogMove(hero, stance, move);}

			void OnSkip()
			{
				isInReplay = false;
				// The ground returning to Idle ends the fight on the next Update.
				manager.ground.mode = PvPGround.Mode.Idle;
			}

			void OnPhase(int phase)
			{ manager.hud.PlayBattle(phase); }

			/// <summary>
			/// Cycles x1 to x2 to x4 and back to x1; while the speed is x10, a tap leaves it
			/// unchanged.
			/// </summary>
			void OnSpeed()
			{
				switch(_speedMult)
				{
					case SpeedMultiplier.x1:
						speedMult = SpeedMultiplier.x2;
						break;
					case SpeedMultiplier.x2:
						speedMult = SpeedMultiplier.x4;
						break;
					case SpeedMultiplier.x4:
						speedMult = SpeedMultiplier.x1;
						break;
				}
			}

			/// <summary>
			/// Holding forces x10 and saves the tapped speed as previous; releasing restores it.
			/// Example: at x2, holding gives x10 with previous x2, and releasing sets x2 again.
			/// </summary>
			void OnSpeedPhase(bool isHolding)
			{
		        if(isHolding)
		            speedMult = SpeedMultiplier.x10;
				else if(_prevSpeedMult != SpeedMultiplier.x10)
					speedMult = _prevSpeedMult;
			}
		}

		/// <summary>
		/// Opens the result popup and, once it is closed, replays the fight, starts a new search or
		/// returns to Idle.
		/// </summary>
		class FightOver : PvPState
		{
			PvpAttackResultEvent _evt;
			PvPResultPopupControl _resultPopup;
			bool _replayBattle;

			public FightOver(PvpAttackResultEvent evt)
			{ _evt = evt; }

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				//only check for fight over event.
				var fightOverEvent = _evt.events[_evt.events.Count - 1] as System.Collections.Generic.Dictionary<string, object>;
				var data = fightOverEvent["data"] as System.Collections.Generic.Dictionary<string, object>;
				// The winner value must be a boxed long for this unboxing cast; 0 counts as a win.
				wasLastBattleWon = (long)data["winner"] == 0;
				
				_resultPopup = Control.Clone(WindowManager.instance.PopupsControls.pvpResultPopupPrefab);
				_resultPopup.UpdateHeroVictories(_evt,manager._livesBeforeFight, manager._streakBeforeFight);
				_resultPopup.SetBattleLog(manager.ground.logDataList);
				_resultPopup.onReplay += OnReplay;
				WindowManager.instance.SetPopupWindow(_resultPopup);

                // Cleared here so a replay flag never outlives the fight it applied to.
                isInReplay = false;
			}

			protected override Result Update()
			{
				// Waits until the popup and any other UI layer are closed.
				if (WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
				{
					// Replay wins over an automatic new search.
					if (_replayBattle)
						return Result.TransitionTo(new Fight(_evt));
					if (PvPGround.directToSearch)
					{
						manager.currentMusic = Game.instance.soundManager.PlayMusicWithPriority(eMusicId.eMusic_PvpBattlePreparation, eMusicPriority.high);
						manager._isIdleMusicPlaying = true;
						return Result.TransitionTo(new FindOpponent(!string.IsNullOrEmpty(target.id)));
					}

					return Result.TransitionTo(new Idle());
				}

				return Result.Continue;
			}

			/// <summary>
			/// Detaching on the first press makes later presses do nothing.
			/// </summary>
			void OnReplay()
			{
				if(_resultPopup != null)
					_resultPopup.onReplay -= OnReplay;
				_replayBattle = true;
				isInReplay = true;
			}
		}
		
		/// <summary>
		/// Handle to the most recently started music, stopped by Shutdown.
		/// </summary>
		private DarkTonic.MasterAudio.PlaySoundResult currentMusic;
	}
}
