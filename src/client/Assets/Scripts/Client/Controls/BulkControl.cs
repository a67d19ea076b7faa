/*
 * Shows the user's current bulk order in a full-screen panel, driven by a state machine that the
 * game scheduler ticks through UpdateFsm. Idle mirrors the bulk's server state into the UI. When
 * the state goes from Visit to Wait, VisitEnd shows a closing line and exits after a delay. An Ack
 * goes straight to Completed when all three items are met, and otherwise through Expired, a popup
 * that asks whether to complete now or later. Completed sends CompleteBulk, CompleteUpdateDialog
 * shows the outcome text and music, CompleteReceiveRewards plays reward effects, and Exit closes
 * the window.
 */
using UnityEngine;
using System;
using TMPro;
using UnityEngine.UI;

namespace Bellanor
{
	public class BulkControl : Control
	{
		public Button exitPanel;
		public Button exitButton;
		public Transform hdRoot;
		public TextMeshProUGUI dialog;

		public BulkVisitorControl visitorControl;
		public RectTransform visitorObjectivesPanel;

		public BulkTavernControl tavernControl;
		public TextMeshProUGUI timeLeft1;
		public TextMeshProUGUI timeLeft2;
		public Image timeLeftIcon;
		public TextMeshProUGUI bulkName;
		public TextMeshProUGUI bulkClass;

		public BulkExpiredControl expiredPrefab;

		public Animation dialogAnimation;
		public AnimationClip dialogIn;

	    /// <summary>
	    /// Start enters Idle; OnExit and OnDestroy both stop the machine.
	    /// </summary>
	    Machine _machine = new Machine ("bulk");
		/// <summary>
		/// Loader for the family's dialog model, created on the first UpdateUI so the model is
		/// requested once per control.
		/// </summary>
		LoadingReference _hd;

		/// <summary>
		/// Lets the intro dialog animation play only on the first UpdateUI.
		/// </summary>
		bool _hasShownDialog = false;
		/// <summary>
		/// Last bulk state seen by UpdateUI; a Wait or Ack that follows Visit keeps the visitor
		/// layout instead of switching to the tavern one.
		/// </summary>
		Bulk.State _previousState = Bulk.State.None;

		Bulk bulk {
			// Read from the user on every access, so it always reflects the latest bulk object.
			get { return Game.instance.user.Bulk; }
		}

		protected override void Start ()
	    {
	        base.Start();

			exitPanel.onClick.AddListener (OnExit);
			exitButton.onClick.AddListener (OnExit);

			Game.instance.playerHud.shortMenu++;
			Game.instance.playerHud.showGemsMode ++;
			Game.instance.playerHud.showGoldMode ++;
			// Must be unregistered in OnDestroy, which it is after the machine is stopped.
			Game.instance.gameScheduler.RegisterUpdate (UpdateFsm, Scheduler.Priority.Fsm);
			_machine.TransitionTo (new Idle (this));
			Game.instance.soundManager.PlaySound (eSoundId.eSFX_CardListOpen);
	    }
	    
		protected override void OnDestroy ()
	    {
	        base.OnDestroy();

			exitPanel.onClick.RemoveListener (OnExit);
			exitButton.onClick.RemoveListener (OnExit);
			// Re-enables the gems button that the Expired popup's completion callback disables.
			Game.instance.playerHud.buttonGems.interactable = true;

			Game.instance.playerHud.shortMenu--;
			Game.instance.playerHud.showGemsMode --;
			Game.instance.playerHud.showGoldMode --;
			_machine.Stop ();
			Game.instance.gameScheduler.UnregisterUpdate (UpdateFsm);
		}

		void UpdateFsm()
		{
			// Skips ticks once OnExit has stopped the machine but OnDestroy has not yet
			// unregistered the update.
			if (_machine.started) {
				_machine.Update ();
			}
		}

		void UpdateUI()
		{
			// With no bulk, or an empty uid, there is nothing to show, so the panel tries to
			// close.
			if (bulk == null || string.IsNullOrEmpty (bulk.uid.value)) {
				OnExit ();
				return;
			}

			if (_hd == null) {
				_hd = new LoadingReference (); 
			    _hd.OnAsyncResult += OnSplineLoadingResult;
				// The asset name is the bulk's family followed by _dialog.
				_hd.LoadAsync (bulk.data.family + "_dialog", typeof(GameObject));
			}

			bulkName.text = Game.instance.text.GetBulksText (bulk.data);
			bulkClass.text = Game.instance.text.GetText ("class_" + bulk.data.family);

			switch (bulk.currentState) {
			case Bulk.State.Visit:
				// During a visit the exit button is hidden and OnExit ignores calls, so the player
				// must answer the visitor.
				exitButton.gameObject.SetActive (false);
				visitorControl.gameObject.SetActive (true);
				visitorObjectivesPanel.gameObject.SetActive (true);
				tavernControl.gameObject.SetActive (false);
				dialog.text = Game.instance.text.GetDialogsText (bulk.uid + "_intro");
				visitorControl.data = null; // force reset
				visitorControl.data = bulk;

				// Time Left
				timeLeftIcon.gameObject.SetActive (false);
				timeLeft1.text = string.Empty;
				timeLeft2.text = string.Empty;
				break;
			case Bulk.State.Wait:
			case Bulk.State.Ack:
				// If the bulk has just left Visit, the visitor layout stays in place because
				// VisitEnd still uses it for its closing dialog.
				if (_previousState != Bulk.State.Visit) {
					visitorControl.gameObject.SetActive (false);
					visitorObjectivesPanel.gameObject.SetActive (false);
					tavernControl.gameObject.SetActive (true);
					dialog.text = Game.instance.text.GetDialogsText (bulk.uid + "_intro");
					tavernControl.data = null; // force reset
					tavernControl.data = bulk;
				}
				break;
			}
			_previousState = bulk.currentState;

			if (!_hasShownDialog) {
				_hasShownDialog = true;
				dialogAnimation.Play (dialogIn.name, PlayMode.StopAll);
			}
		}

		void OnSplineLoadingResult(LoadResult result)
		{
			// Unity's overloaded equality makes a destroyed component compare equal to null, so a
			// result that arrives after destruction is dropped.
			if (this == null) // object could be destroyed while loading
				return;
			
			// The handler detaches on its first result, so it runs at most once.
			_hd.OnAsyncResult -= OnSplineLoadingResult;

			if (result == LoadResult.Success) {
				GameObject go = GameObject.Instantiate (_hd.GetAsset<GameObject>());
				if (go != null) {
					go.transform.SetParent (hdRoot.transform, false);
				}
			}
		}

		void OnExit()
		{
			// Does nothing while the bulk is in Visit. Otherwise it stops the machine, plays the
			// intro animation backwards from its end as an exit, and removes the full-screen
			// window.
			if (bulk.currentState != Bulk.State.Visit) {
			    _machine.Stop ();
				dialogAnimation [dialogIn.name].speed = -1;
				dialogAnimation [dialogIn.name].normalizedTime = 1f;
				dialogAnimation.Play (dialogIn.name, PlayMode.StopAll);
				WindowManager.instance.RemoveCurrentFullScreenWindow ();
			}
		}

		/// <summary>
		/// Back navigation is refused, so the panel closes only through OnExit.
		/// </summary>
		public override bool CanGoBack ()
		{
			return false;
		}

		/// <summary>
		/// First state, and the one re-entered when the Expired popup closes without a callback; it
		/// refreshes the UI on every bulk change.
		/// </summary>
		class Idle : State
		{
			Bulk bulk { get { return _bulkControl != null ? _bulkControl.bulk : null; } }
			BulkControl _bulkControl;
			/// <summary>
			/// Idle's own record of the state seen in Update, separate from the control's field and
			/// starting at the enum's default value.
			/// </summary>
			Bulk.State _previousState;

			public Idle (BulkControl bulkCtrl)
			{
				_bulkControl = bulkCtrl;
			}

			protected override void TransitionIn (State previous)
			{
				base.TransitionIn (previous);
				_bulkControl.UpdateUI ();
				// Subscribed after the first UpdateUI and removed in TransitionOut, so each Idle
				// instance holds one subscription.
				bulk.callbackContext.onChanges += OnBulkChanges;
			}

			protected override Result Update ()
			{
				if (bulk != null) {
					switch(bulk.currentState) { 
					// The bulk is gone, so the panel closes and the machine stops.
					case Bulk.State.None:
						_bulkControl.OnExit ();
						return Result.Stop;
					case Bulk.State.Visit :
						break;
					case Bulk.State.Wait :
						// Only a change from Visit to Wait ends the visit; a bulk that was already
						// in Wait when Idle started shows the countdown instead.
						if (_previousState == Bulk.State.Visit) {
							return Result.TransitionTo (new VisitEnd (_bulkControl));
						} else {
							// Remaining time is clamped at zero: a completion time 5 seconds in
							// the past gives a negative span, which is replaced by an empty
							// TimeSpan.
							TimeSpan timeSpan = (DateTime)bulk.localCompleteAt - DateTime.Now;
							_bulkControl.timeLeftIcon.gameObject.SetActive (true);
							_bulkControl.timeLeft1.text = Game.instance.text.GetText ("ends_in");
							_bulkControl.timeLeft2.text = Utils.FormatTimeSpan (timeSpan.TotalMilliseconds > 0 ? timeSpan : new TimeSpan (), true);
						}
						break;
					case Bulk.State.Ack :
						// With all three items met, the order completes with retry false after 0.5
						// seconds; otherwise the expired text shows and the Expired popup opens
						// after 1 second.
						if (bulk.item1 && bulk.item2 && bulk.item3) {
							_bulkControl.timeLeftIcon.gameObject.SetActive (false); // timeLeftIcon
							_bulkControl.timeLeft1.text = string.Empty;	
							_bulkControl.timeLeft2.text = string.Empty;	
							return Result.TransitionTo (new TimerUtils.CallbackInState(0.5f, new Completed (_bulkControl, false)));
						} else {
							_bulkControl.timeLeftIcon.gameObject.SetActive (false); // timeLeftIcon
							_bulkControl.timeLeft1.text = Game.instance.text.GetText ("bulk_expired");
							_bulkControl.timeLeft2.text = string.Empty;	
							return Result.TransitionTo (new TimerUtils.CallbackInState(1f, new Expired (_bulkControl)));
						}
					}
					// Reached only when Update continues, so the stored state is the last one Idle
					// kept running with.
					_previousState = bulk.currentState;
				}

				return Result.Continue;
			}
		
			protected override void TransitionOut (State next)
			{
				base.TransitionOut (next);
				if (bulk != null) {
					bulk.callbackContext.onChanges -= OnBulkChanges;
				}
			}

			void OnBulkChanges(object sender, CallbackArgs e)
			{
				_bulkControl.UpdateUI ();
			}
		}

		class VisitEnd : State
		{
			BulkControl _bulkControl;
			/// <summary>
			/// Seconds elapsed since VisitEnd began, compared against _waitFor.
			/// </summary>
			float _timer = 0;
			float _waitFor = 1.5f;

			public VisitEnd (BulkControl bulkCtrl)
			{
				_bulkControl = bulkCtrl;
			}

			protected override void TransitionIn (State previous)
			{
				base.TransitionIn (previous);
				_bulkControl.timeLeft1.text = string.Empty;	
				_bulkControl.timeLeft2.text = string.Empty;	
				_bulkControl.timeLeftIcon.gameObject.SetActive (false); // timeLeftIcon
				// Hiding the visitor's answer buttons blocks further input during the closing
				// dialog.
				_bulkControl.visitorControl.okButton.gameObject.SetActive (false);
				_bulkControl.visitorControl.laterButton.gameObject.SetActive (false);
				_bulkControl.visitorObjectivesPanel.gameObject.SetActive (false);
				// A visit answered with later shows the bulk's failure line; otherwise the generic
				// come-to-inn line.
				_bulkControl.dialog.text = _bulkControl.visitorControl.isLater ? Game.instance.text.GetDialogsText (_bulkControl.bulk.uid + "_failure") : Game.instance.text.GetDialogsText ("bulk_come_to_inn");
				_bulkControl.dialogAnimation.Play (_bulkControl.dialogIn.name, PlayMode.StopAll);
			}

			protected override Result Update ()
			{
				_timer += Time.deltaTime;
				// After 1.5 seconds of frame time, e.g. about 90 frames at 60 fps, the panel
				// closes and the machine stops.
				if (_timer >= _waitFor) {
					_bulkControl.OnExit();
					return Result.Stop;
				}
				return Result.Continue;
			}
		}

		class Expired : State
		{
			BulkControl _bulkControl;
			/// <summary>
			/// Set by the popup's callback; Update reads it once the popup layer is no longer
			/// current.
			/// </summary>
			bool _clickedOnComplete = false;
			public bool _retry = false;

			public Expired (BulkControl bulkCtrl)
			{
				_bulkControl = bulkCtrl;
			}

			protected override void TransitionIn (State previous)
			{
				base.TransitionIn (previous);
				var clone = Clone<BulkExpiredControl> (_bulkControl.expiredPrefab);
				// The callback's argument is the popup's retry flag: true for later or a close
				// without a choice, false for complete now.
				clone.onComplete += (retry) => { 
					Game.instance.playerHud.buttonGems.interactable = false;
					_clickedOnComplete = true;
					_retry = retry;
				};
				// Window closing stays disabled while the popup is up and is re-enabled in
				// TransitionOut.
				WindowManager.instance.disableClose = true;
				WindowManager.instance.SetPopupWindow (clone, true, false);
			}
			protected override Result Update ()
			{
				// Waits as long as a popup is the current UI layer.
				if (WindowManager.instance.currentLayer == WindowStacksManager.UILayer.Popup) {
					return Result.Continue;
				}
				if (_clickedOnComplete) {
					return Result.TransitionTo (new TimerUtils.CallbackInState(0.5f, new Completed (_bulkControl, _retry)));
				} else {
					// With no callback received, control returns to Idle, which reads the bulk
					// state again.
					return Result.TransitionTo (new Idle (_bulkControl));
				}
			}
			protected override void TransitionOut (State next)
			{
				base.TransitionOut (next);
				WindowManager.instance.disableClose = false;
			}
		}

		class Completed : State
		{
			Bulk bulk { get { return _bulkControl != null ? _bulkControl.bulk : null; } }
			BulkControl _bulkControl;
			bool _retry;
			/// <summary>
			/// Count of met items, from 0 to 3, taken before the server call.
			/// </summary>
			int _rewards;

			public Completed(BulkControl bulkCtrl, bool retry)
			{
				_bulkControl = bulkCtrl;
				_retry = retry;
			}

			protected override void TransitionIn (State previous)
			{
				base.TransitionIn (previous);
				_rewards = 0;
				if (bulk.item1) _rewards++;
				if (bulk.item2) _rewards++;
				if (bulk.item3) _rewards++;

				// CompleteBulk is sent once, on entry, with the retry flag passed through
				// unchanged.
				Game.instance.ServerSend ("command", "CompleteBulk", "retry", _retry);
			}

			protected override Result Update ()
			{
				// The retry flag becomes hasFailed in the next state, so retry true always takes
				// the failure path.
				return Result.TransitionTo (new CompleteUpdateDialog (_bulkControl, _retry, _rewards));
			}
		}

		class CompleteUpdateDialog : State
		{
			Bulk bulk { get { return _bulkControl != null ? _bulkControl.bulk : null; } }
			BulkControl _bulkControl;
			bool _hasFailed;
			bool _isFullyCompleted;
			int _rewards;

			public CompleteUpdateDialog(BulkControl bulkCtrl, bool hasFailed, int rewards)
			{
				_bulkControl = bulkCtrl;
				_hasFailed = hasFailed;
				// Full completion means all three rewards: 2 gives the partial text, 3 the success
				// text.
				_isFullyCompleted = rewards == 3;
				_rewards = rewards;
			}

			protected override void TransitionIn (State previous)
			{
				base.TransitionIn (previous);
				_bulkControl.timeLeft1.text = string.Empty;	
				_bulkControl.timeLeft2.text = string.Empty;	
				_bulkControl.timeLeftIcon.gameObject.SetActive (false); // timeLeftIcon
				if (!_hasFailed) {
					if (_isFullyCompleted) {
						_bulkControl.dialog.text = Game.instance.text.GetDialogsText (bulk.uid + "_success");
					} else {
						_bulkControl.dialog.text = Game.instance.text.GetDialogsText (bulk.uid + "_partial");
					}
				} else {
					_bulkControl.dialog.text = Game.instance.text.GetDialogsText (bulk.uid + "_failure");
				}

				_bulkControl.dialogAnimation.Play (_bulkControl.dialogIn.name, PlayMode.StopAll);
			}

			protected override Result Update ()
			{
				if (bulk.currentState != Bulk.State.None) {
					// Writes 0 into the bulk's state value unless it already reads None.
					bulk.state.Set (0);
				}

				// Success or partial plays the success music and shows reward effects after 1.5
				// seconds; failure plays the failure music and exits after 1.5 seconds.
				if (!_hasFailed) {
					Game.instance.soundManager.PlayMusicWithPriority (eMusicId.eMusic_QuestSuccess, eMusicPriority.high);
					return Result.TransitionTo (new TimerUtils.CallbackInState (1.5f, new CompleteReceiveRewards (_bulkControl, _rewards)));
				}

				Game.instance.soundManager.PlayMusicWithPriority (eMusicId.eMusic_QuestFailure, eMusicPriority.high);
				return Result.TransitionTo (new TimerUtils.CallbackInState (1.5f, new Exit (_bulkControl)));
			}
		}

		class CompleteReceiveRewards : State
		{
			BulkControl _bulkControl;
			int _rewards;

			public CompleteReceiveRewards(BulkControl bulkCtrl, int rewards)
			{
				_bulkControl = bulkCtrl;
				_rewards = rewards;
			}

			protected override Result Update ()
			{
				// Obtain rewards;
				if (_rewards > 0) {
					// Only the first _rewards entries animate, e.g. 2 met items play effects for
					// rewards 0 and 1, so the tavern control must hold at least that many rewards.
					for (int i=0; i < _rewards; i++) {
						var data = _bulkControl.tavernControl.rewards [i].data as BulkRewardData;
						if (data != null) {
							switch (data.type) {
							case BulkRewardData.Type.Item:
								// Item and gem quantities are converted to int for their effects;
								// the gold effect takes no quantity.
								Game.instance.fxManager.ItemsFxToStorageTarget (Convert.ToInt32 (data.quantity), _bulkControl.tavernControl.rewards [i].itemControl.spriteItemImage.GetTargetSprite (), _bulkControl.tavernControl.rewards [i].itemContent.transform.position, WindowManager.instance.currentCamera);
								break;
							case BulkRewardData.Type.Gems:
								Game.instance.fxManager.GemsFxToGemsTarget (Convert.ToInt32 (data.quantity), _bulkControl.tavernControl.rewards [i].image.transform.position, WindowManager.instance.currentCamera);
								break;
							case BulkRewardData.Type.Gold:
								Game.instance.fxManager.CoinsFxToCoinsTarget (_bulkControl.tavernControl.rewards [i].image.transform.position, WindowManager.instance.currentCamera);
								break;
							}
						}
					}

					// The 0.3-second delay comes before closing; with no rewards, Exit follows at
					// once.
					return Result.TransitionTo (new TimerUtils.CallbackInState (0.3f, new Exit (_bulkControl)));
				} else {
					return Result.TransitionTo (new Exit (_bulkControl));
				}
			}
		}

		class Exit : State
		{
			BulkControl _bulkControl;

			public Exit(BulkControl bulkCtrl)
			{
				_bulkControl = bulkCtrl;
			}

			/// <summary>
			/// Closes on its first tick and stops the machine.
			/// </summary>
			protected override Result Update ()
			{
				_bulkControl.OnExit ();
				return Result.Stop;
			}
		}
	}
}
