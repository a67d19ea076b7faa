/*
 * Runs a fixed sequence of startup popups on the workshop screen as a state machine that the game
 * scheduler ticks. While registered, server-event handlers collect daily gems, gem changes,
 * exclusive rewards and season-end events into the public fields. The nested states then read and
 * drain those fields through Game.instance.startUpManager. The chain waits for the workshop, then
 * goes through rewards, promotions, news, daily gems, module completion, transactions, blueprints,
 * PvP season and live ops, and ends with a short delay. Most states advance only once no UI layer
 * is open, so popups appear one after another. When the machine stops, Unregister drops the
 * listeners and marks the run finished, and Init registers again before the next run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	public class StartUpManager : MonoBehaviour
	{
		// Members
		private bool _isFinished;
		/// <summary>
		/// Replaced by a new machine on every RegisterMachine call; its onStop event is what
		/// triggers Unregister.
		/// </summary>
		private Machine _machine;

		public bool isFinished { get { return _isFinished; } }

		/// <summary>
		/// Appended by the dispatcher handlers in arrival order. TransactionCompleteState removes
		/// these from the front one at a time, and ExclusiveRewardState clears the rewards list
		/// when it exits.
		/// </summary>
		public List<GemsChangeEvent> gemsChangeEvents = new List<GemsChangeEvent>();
		/// <summary>
		/// Drained from the front by UnlockBlueprintState, one popup per entry.
		/// </summary>
		public List<InventoryItem> unlockedItem = new List<InventoryItem>();
		public List<ExclusiveRewardEvent> exclusiveRewards = new List<ExclusiveRewardEvent>();
		/// <summary>
		/// Only the latest event of each kind is kept, because a later event overwrites an earlier
		/// one; Unregister resets both to null.
		/// </summary>
		public DailyGemsEvent dailyGemsEvent;
		public PvpSeasonEndEvent seasonEndEvent;

		// Monobehaviour Events
		private void Start()
		{
			// Registers listeners and the scheduler update but does not start the machine; Init
			// must be called to enter InitState.
			RegisterMachine();
		}

		// Public Interface
		public void Init()
		{
			// After a finished run, Unregister has removed every listener and the scheduler
			// update, so they are added again with a fresh machine. While a run is still active,
			// the existing machine is sent back to InitState without registering twice.
			if (_isFinished)
			{
				_isFinished = false;
				RegisterMachine();
			}

			_machine.TransitionTo<InitState>();
		}

		/// <summary>
		/// Only stops the machine. The cleanup in Unregister is tied to the machine's onStop event
		/// rather than called here directly.
		/// </summary>
		public void Shutdown()
		{
			if (_machine != null)
			{
				_machine.Stop();
			}
		}

		// Private Interface

		private void RegisterMachine()
		{
			// ServerEvents
			Game.instance.serverEventDispatcher.AddListener<DailyGemsEvent>(OnDailyGemsEvent);
			Game.instance.serverEventDispatcher.AddListener<GemsChangeEvent>(OnGemsChangeEvent);
			Game.instance.serverEventDispatcher.AddListener<PvpSeasonEndEvent>(OnSeasonEndEvent);
			Game.instance.serverEventDispatcher.AddListener<ExclusiveRewardEvent>(OnExclusiveRewardEvent);

			// UpdateFsm is called on every scheduler update at Fsm priority until Unregister
			// removes it.
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);

			_machine = new Machine("LoginManager");
			// Paired with the removal in Unregister, so each machine triggers cleanup once.
			_machine.onStop += OnMachineStop;
		}
		
		private void Unregister()
		{
			// Setting this makes the next Init re-register before restarting.
			_isFinished = true;
			dailyGemsEvent = null;
			seasonEndEvent = null;
			gemsChangeEvents.Clear();

			// Unregister events
			Game.instance.serverEventDispatcher.RemoveListener<DailyGemsEvent>(OnDailyGemsEvent);
			Game.instance.serverEventDispatcher.RemoveListener<GemsChangeEvent>(OnGemsChangeEvent);
			Game.instance.serverEventDispatcher.RemoveListener<PvpSeasonEndEvent>(OnSeasonEndEvent);
			Game.instance.serverEventDispatcher.RemoveListener<ExclusiveRewardEvent>(OnExclusiveRewardEvent);

			// Remove from scheduler
			Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);

			// Detaches from the old machine, which RegisterMachine replaces on the next run.
			_machine.onStop -= OnMachineStop;
		}

		private void OnMachineStop(object sender, Machine.EventArgs e)
		{
			Unregister();
		}
		
		private void OnDailyGemsEvent(object sender, NetworkEventDispatcher.EventArgs e)
		{
			// The `as` cast stores the event object only if it is a DailyGemsEvent; a later event
			// replaces it.
			dailyGemsEvent = e.evt as DailyGemsEvent;
		}
		
		private void OnGemsChangeEvent(object sender, NetworkEventDispatcher.EventArgs e)
		{
			// Kept in arrival order so TransactionCompleteState replays the events oldest first.
			gemsChangeEvents.Add(e.evt as GemsChangeEvent);
		}

		private void OnExclusiveRewardEvent(object sender, NetworkEventDispatcher.EventArgs e)
		{
			exclusiveRewards.Add(e.evt as ExclusiveRewardEvent);
		}

		private void OnSeasonEndEvent(object sender, NetworkEventDispatcher.EventArgs e)
		{
			seasonEndEvent = e.evt as PvpSeasonEndEvent;
		}

		private void UpdateFsm()
		{
			// Ticks only after Init has started the machine, and pauses while a view transition
			// runs, which also pauses MachineEndState's delay.
			if (_machine.started && !Game.instance.views.IsInTransition())
			{
				_machine.Update();
			}
		}
		
		// States
		private class InitState : State
		{
			/// <summary>
			/// Polls each tick until gameMachine.InIn&lt;StateWorkshop&gt;() holds, no view
			/// transition is running and the user is loaded; only then does the popup chain begin.
			/// </summary>
			protected override Result Update()
			{
				// Wait for data
				if (Game.instance.gameMachine.InIn<StateWorkshop>() 
				    && !Game.instance.views.IsInTransition()
				    && Game.instance.user != null)
				{
					return Result.TransitionTo<ExclusiveRewardState>();
				}

				return Result.Continue;
			}
		}

		private class ExclusiveRewardState : State
		{
			/// <summary>
			/// Index into exclusiveRewards of the next reward to show; starts at 0.
			/// </summary>
			private int _currentIndex;
			
			protected override Result Update()
			{
				// Shows one reward per free UI layer. For example, with two rewards, popup 0
				// opens, the state waits for it to close, then popup 1 opens, and after that
				// ShowNextReward returns false and the state moves on.
				if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
				{
					if (!ShowNextReward())
					{
						return Result.TransitionTo<ExclusivePromotionsState>();
					}
				}

				return Result.Continue;
			}
			
			/// <summary>
			/// Returns true when a popup was opened and advances the index past it.
			/// </summary>
			private bool ShowNextReward()
			{
				if (_currentIndex < Game.instance.startUpManager.exclusiveRewards.Count)
				{
					PopupUtils.ExclusiveRewardPopup(Game.instance.startUpManager.exclusiveRewards[_currentIndex]);
					_currentIndex++;
					return true;
				}
				return false;
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);
				
				// Cleared on exit so the same rewards are not shown again on a later run.
				Game.instance.startUpManager.exclusiveRewards.Clear();
			}
		}

		private class ExclusivePromotionsState : State
		{
			/// <summary>
			/// TransitionIn sets at most one of these, because each successful check returns
			/// straight away.
			/// </summary>
			bool _showStarter;
			bool _showClassic;
			bool _showFirstGems;
			bool _showStarterB;
			bool _showStarterC;
			bool _showStarterD;
			bool _showStarterE;
			bool _showStarterF;

			/// <summary>
			/// Picks at most one promotion, checking starter, then B to F, then classic, then first
			/// gems, and stopping at the first that qualifies. A starter-style pack qualifies only
			/// if it is valid and the per-user cookie "{userId}:{uid}PromotionUnixTime" already
			/// exists. The user's level must also be at least the pack's level constant, and the
			/// stored time plus the replay seconds must have passed. For example, a stored time of
			/// 1000 with a replay of 86400 qualifies from 87400 onward.
			/// </summary>
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				
				// Starter Pack
				var starter = System.Linq.Enumerable.FirstOrDefault(Game.instance.data.starterPackages, x => x.Value.uid == "starter").Value;
				var classic = System.Linq.Enumerable.FirstOrDefault(Game.instance.data.starterPackages, x => x.Value.uid == "classic").Value;
				var starterB = System.Linq.Enumerable.FirstOrDefault(Game.instance.data.starterPackages, x => x.Value.uid == "starter_b").Value;
				var starterC = System.Linq.Enumerable.FirstOrDefault(Game.instance.data.starterPackages, x => x.Value.uid == "starter_c").Value;
				var starterD = System.Linq.Enumerable.FirstOrDefault(Game.instance.data.starterPackages, x => x.Value.uid == "starter_d").Value;
				var starterE = System.Linq.Enumerable.FirstOrDefault(Game.instance.data.starterPackages, x => x.Value.uid == "starter_e").Value;
				var starterF = System.Linq.Enumerable.FirstOrDefault(Game.instance.data.starterPackages, x => x.Value.uid == "starter_f").Value;

				// Starter Packs
				if (starter != null && starter.isValid && Game.instance.gameCookie.HasKey(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starter.uid)))
				{
					// The cookie holds the value SpawnAgressivePromotionPopup wrote when the pack
					// was last shown. It is converted to local time and the replay delay is added
					// before comparing with now.
					DateTime lastPopupTime = Utils.FromUnixTime(Convert.ToInt64(Game.instance.gameCookie.GetString(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starter.uid),string.Empty))).ToLocalTime().AddSeconds(Game.instance.data.constants.promotionStarterReplay);
					if (Game.instance.user.Level >= Game.instance.data.constants.promotionStarterLevel 
						&& lastPopupTime <= DateTime.Now)
					{
						_showStarter = true;
						return;
					}
				}

				if (starterB != null && starterB.isValid && Game.instance.gameCookie.HasKey(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starterB.uid)))
				{
					DateTime lastPopupTime = Utils.FromUnixTime(Convert.ToInt64(Game.instance.gameCookie.GetString(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starterB.uid),string.Empty))).ToLocalTime().AddSeconds(Game.instance.data.constants.promotionStarterBReplay);
					if (Game.instance.user.Level >= Game.instance.data.constants.promotionStarterBLevel 
						&& lastPopupTime <= DateTime.Now)
					{
						_showStarterB = true;
						return;
					}
				}

				if (starterC != null && starterC.isValid && Game.instance.gameCookie.HasKey(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starterC.uid)))
				{
					DateTime lastPopupTime = Utils.FromUnixTime(Convert.ToInt64(Game.instance.gameCookie.GetString(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starterC.uid),string.Empty))).ToLocalTime().AddSeconds(Game.instance.data.constants.promotionStarterCReplay);
					if (Game.instance.user.Level >= Game.instance.data.constants.promotionStarterCLevel 
						&& lastPopupTime <= DateTime.Now)
					{
						_showStarterC = true;
						return;
					}
				}

				if (starterD != null && starterD.isValid && Game.instance.gameCookie.HasKey(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starterD.uid)))
				{
					DateTime lastPopupTime = Utils.FromUnixTime(Convert.ToInt64(Game.instance.gameCookie.GetString(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starterD.uid),string.Empty))).ToLocalTime().AddSeconds(Game.instance.data.constants.promotionStarterDReplay);
					if (Game.instance.user.Level >= Game.instance.data.constants.promotionStarterDLevel 
						&& lastPopupTime <= DateTime.Now)
					{
						_showStarterD = true;
						return;
					}
				}

				if (starterE != null && starterE.isValid && Game.instance.gameCookie.HasKey(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starterE.uid)))
				{
					DateTime lastPopupTime = Utils.FromUnixTime(Convert.ToInt64(Game.instance.gameCookie.GetString(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starterE.uid),string.Empty))).ToLocalTime().AddSeconds(Game.instance.data.constants.promotionStarterEReplay);
					if (Game.instance.user.Level >= Game.instance.data.constants.promotionStarterELevel 
						&& lastPopupTime <= DateTime.Now)
					{
						_showStarterE = true;
						return;
					}
				}

				if (starterF != null && starterF.isValid && Game.instance.gameCookie.HasKey(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starterF.uid)))
				{
					DateTime lastPopupTime = Utils.FromUnixTime(Convert.ToInt64(Game.instance.gameCookie.GetString(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, starterF.uid),string.Empty))).ToLocalTime().AddSeconds(Game.instance.data.constants.promotionStarterFReplay);
					if (Game.instance.user.Level >= Game.instance.data.constants.promotionStarterFLevel 
						&& lastPopupTime <= DateTime.Now)
					{
						_showStarterF = true;
						return;
					}
				}

				// Classic Pack
				if (classic != null && !classic.isExpired)
				{
					_showClassic = true;
					return;
				}

				// First time first gems
				if (starter != null && !starter.isValid 
					&& !Game.instance.user.firstGems    
					 && Game.instance.user.Promotions.firstGems <= 0
					 && Game.instance.user.Level >= 10)
				{
					_showFirstGems = true;
				}
			}

			protected override Result Update()
			{
				// Opens the single flagged popup once no layer is open, and clears its flag so it
				// is not opened again.
				if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
				{
					if (_showStarter)
					{
						_showStarter = false;
						SpawnAgressivePromotionPopup("starter");
					}
					else if (_showClassic)
					{
						_showClassic = false;
						SpawnAgressivePromotionPopup("classic");
					}
					else if (_showFirstGems)
					{
						_showFirstGems = false;
						PopupUtils.FirstGemsPopup();
					}
					else if (_showStarterB)
					{
						_showStarterB = false;
						SpawnAgressivePromotionPopup("starter_b");
					}
					else if (_showStarterC)
					{
						_showStarterC = false;
						SpawnAgressivePromotionPopup("starter_c");
					}
					else if (_showStarterD)
					{
						_showStarterD = false;
						SpawnAgressivePromotionPopup("starter_d");
					}
					else if (_showStarterE)
					{
						_showStarterE = false;
						SpawnAgressivePromotionPopup("starter_e");
					}
					else if (_showStarterF)
					{
						_showStarterF = false;
						SpawnAgressivePromotionPopup("starter_f");
					}
				}

				// _showFirstGems is absent here because it is cleared in the same tick it is
				// shown, and the layer test keeps the state waiting while any opened popup is
				// still up.
				if (!_showStarter 
				    && !_showClassic
				    && !_showStarterB
				    && !_showStarterC
				    && !_showStarterD
				    && !_showStarterE
				    && !_showStarterF
				    && WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
				{
					return Result.TransitionTo<LoadPromotionsState>();
				}

				return Result.Continue;
			}

			/// <summary>
			/// Does nothing unless the prefab "Package_{packUid}" clones and carries a
			/// PackagePopupControl. In that case nothing is recorded, so the pack can qualify again
			/// on a later run.
			/// </summary>
			private void SpawnAgressivePromotionPopup(string packUid)
			{
				var prefabName = string.Format("Package_{0}", packUid);
				var packageControlGameObject = Game.instance.assets.CloneGameObject(prefabName);
				if (packageControlGameObject != null)
				{
					var packageControl = packageControlGameObject.GetComponent<PackagePopupControl>();
					if (packageControl != null)
					{
						// Writing the current time restarts the replay timer that TransitionIn
						// checks for this pack; the server is also told the promotion was seen.
						Game.instance.gameCookie.SetString(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, packUid), Utils.NowUnixTime().ToString());
						Game.instance.ServerSend(new object[] {"command", "SeenPromotion", "promotion", packUid });

						var packData = System.Linq.Enumerable.FirstOrDefault(Game.instance.data.starterPackages, x => x.Value.uid == packUid).Value;
						packageControl.data = packData;
						// Buying starts the purchase and sets the pack's flag on the user right
						// away, before any purchase result.
						packageControl.OnBuyNow += () =>
							{
								Game.instance.paymentsManager.Purchase(packData.uid);
								Game.instance.user.Flags.SetFlag(packData.flag, true);
							};
						WindowManager.instance.SetPopupWindow(packageControl, true);
					
					}
				}
			}
		}
		
		private class LoadPromotionsState : State
		{
			/// <summary>
			/// Set only from the loader callback, which runs after TransitionIn returns.
			/// </summary>
			private bool _arePromotionsLoaded;
		
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
			
				WebAssetLoader assetLoader = new WebAssetLoader();
				assetLoader.Load("https://promo-cdn.example/china-android/data/promotions/promotions.json", delegate(WWW www)
					{
						Dictionary<string, object> promotionDict = null;
						// Invalid JSON leaves promotionDict null, so WhatsNew is not updated. The
						// loaded flag below is still set, so Update does not wait forever.
						try
						{
							promotionDict = MiniJSON.Json.Deserialize(www.text) as Dictionary<string, object>;
						}
						catch
						{
							// Json invalid, probably did the page error...
						}					

						if (promotionDict != null && Game.instance.user != null)
						{

							// Only the values of the top-level JSON object are passed on; the keys
							// are dropped.
							Game.instance.user.WhatsNew.UpdateFrom(promotionDict.Values.ToList());
						}
					
						_arePromotionsLoaded = true;
					});
			}
		
			protected override Result Update()
			{
				// Users who cannot see news skip both the wait and the news window and go straight
				// to daily gems.
				if (!Game.instance.user.CanSeeNews)
				{
					return Result.TransitionTo<DailyGemsState>();
				}
			
				if (_arePromotionsLoaded)
				{
					return Result.TransitionTo<NewsState>();
				}
			
				return Result.Continue;
			}
		}

		private class NewsState : State
		{
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				
				// Falls back to an empty queue when there is no chat, so the Count check below
				// still works.
				Queue<Chat.Broadcast> notificationBroadcast = null;
				if (Game.instance.chat != null)
				{
					notificationBroadcast = Game.instance.chat.GetBroadcasts(Chat.Target.Notification);
				}
				else
				{
					notificationBroadcast = new Queue<Chat.Broadcast>();
				}
				
				var date  = new DateTime(0);
				string key = "GameNews:" + Game.instance.user.Id;
				if ( Game.instance.gameCookie.HasKey(key) )
				{
					var dateStr = Game.instance.gameCookie.GetString("GameNews:" + Game.instance.user.Id, string.Empty);
					if (!string.IsNullOrEmpty(dateStr))
					{
						date = DateTime.Parse(dateStr).ToUniversalTime();
					}
				}
				
				// The window opens only when there is at least one notification broadcast or one
				// valid WhatsNew entry.
				if (Game.instance.user.CanSeeNews)
				{
					if (notificationBroadcast.Count > 0 || Game.instance.user.WhatsNew.Count(x => x.isValid) > 0)
					{
						var promotionsControl = WindowManager.instance.PopupsControls.promotionsPrefab.Clone<PromotionsControl>();
						promotionsControl.loginNotificationControl.data = notificationBroadcast;
						WindowManager.instance.SetFullScreenWindow(promotionsControl);
					}
				}
				
				// Written on every pass through this state, whether or not the window was shown.
				Game.instance.gameCookie.SetString("GameNews:" + Game.instance.user.Id, DateTime.UtcNow.AddDays(1).ToString());
			}

			protected override Result Update()
			{
				if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
				{
					return Result.TransitionTo<DailyGemsState>();
				}
				
				return Result.Continue;
			}
		}

		private class DailyGemsState : State
		{
			/// <summary>
			/// Kept so Update knows whether a daily-gems popup was shown and whether the renew
			/// offer should follow.
			/// </summary>
			private DailyGemsEvent evt;
			
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				evt = Game.instance.startUpManager.dailyGemsEvent;
				if (evt != null)
				{
					PopupUtils.DailyGemsPopup(evt.gems);
				}
			}

			protected override Result Update()
			{
				if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
				{
					// The renew offer is reached only after a daily-gems event; otherwise the
					// chain skips to module completion.
					if (evt != null)
					{
						return Result.TransitionTo<DailyGemsRenewState>();
					}
					
					return Result.TransitionTo<ModuleFinishedState>();
				}
				
				return Result.Continue;
			}
		}

		private class DailyGemsRenewState : State
		{
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
					
				// The offer is shown only when the user's dailyGems is exactly 0. It uses the
				// "offer0" gem package, is marked exclusive and opens as a popup.
				if (Game.instance.user.dailyGems == 0)
				{
					var prefabName = "Package_offer0";
					var packageControlGameObject = Game.instance.assets.CloneGameObject(prefabName);
					if (packageControlGameObject != null)
					{
						var packageControl = packageControlGameObject.GetComponent<PackagePopupControl>();
						if (packageControl != null)
						{
							var packData = System.Linq.Enumerable.FirstOrDefault(Game.instance.data.gemPackages, x => x.Value.uid == "offer0").Value;
							packageControl.isExclusive = true;
							packageControl.data = packData;
							packageControl.OnBuyNow += () =>
								{
									Game.instance.paymentsManager.Purchase(packData.uid);
								};
							WindowManager.instance.SetPopupWindow(packageControl);
						}
					}
				}
			}

			protected override Result Update()
			{
				if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
				{
					return Result.TransitionTo<ModuleFinishedState>();
				}
			
				return Result.Continue;
			}
		}

		private class ModuleFinishedState : State
		{
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				
				var layout = Game.instance.views.GetLayout<LayoutWorkshop>();
				var viewShop = layout != null ? layout.ViewShop : null;
				var moduleUpgrade = Game.instance.user.ModuleUpgrade;
				// The layout and its shop view may be missing, so the module is looked up only
				// when both exist and the upgrade is done; no module means no popup.
				var module = viewShop != null && moduleUpgrade.Done ? viewShop.FindGameModule(moduleUpgrade.Uid) : null;
				if (moduleUpgrade.Done && module != null)
				{
					PopupUtils.ModuleCompletePopup(module);
				}
			}
			
			protected override Result Update()
			{
				if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
				{
					return Result.TransitionTo<TransactionCompleteState>();
				}
			
				return Result.Continue;
			}
		}

		private class TransactionCompleteState : State
		{
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				
				// Play all transactions
				GemsChangeEvent evt = Game.instance.startUpManager.gemsChangeEvents.Count > 0 ? Game.instance.startUpManager.gemsChangeEvents[0] : null;
				if (evt != null)
				{
					Game.instance.startUpManager.gemsChangeEvents.RemoveAt(0);
					// Checks run in order: a starter package key, then a gem package key, then the
					// "pvp" platform, then any tx type other than OtherTx. An OtherTx event with
					// no known package shows no popup, but the gem value is still set.
					if (!string.IsNullOrEmpty(evt.package) && Game.instance.data.starterPackages.ContainsKey(evt.package))
					{
						var info = Game.instance.data.starterPackages[evt.package];
						PopupUtils.TransactionPopup(evt.gems, evt.txType, null, info, null );
					}
					else if (!string.IsNullOrEmpty(evt.package) && Game.instance.data.gemPackages.ContainsKey(evt.package))
					{
						var info = Game.instance.data.gemPackages[evt.package];
						PopupUtils.TransactionPopup(evt.gems, evt.txType, info, null, null );
					}
					else if (evt.platform == "pvp")
					{
						PopupUtils.PvpSeasonRewardPopup(null, true, evt.gems);
					}
					else if (evt.txType != GemsChangeEvent.TxType.OtherTx)
					{
						PopupUtils.TransactionPopup(evt.gems, evt.txType, null, null, null );
					}
					// Set for each event in turn, so after the queue empties the value is the last
					// event's gems.
					Game.instance.user.Gems.value = evt.gems;
				}
			}
						
			protected override Result Update()
			{
				if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
				{
					if (Game.instance.startUpManager.gemsChangeEvents.Count > 0)
					{
						return Result.TransitionTo<TransactionCompleteState>();
					}
					
					return Result.TransitionTo<UnlockBlueprintState>();
				}
				
				return Result.Continue;
			}
		}

		private class UnlockBlueprintState : State
		{
			protected override void TransitionIn(State previous)
			{
				// Same front-draining pattern as transactions: one unlocked item per entry, with
				// Update re-entering while items remain.
				var item = Game.instance.startUpManager.unlockedItem.FirstOrDefault();
				if (item != null)
				{
					Game.instance.startUpManager.unlockedItem.RemoveAt(0);
					PopupUtils.UnlockNewRecipePopup(item.Uid, null, false);
				}
			}
						
			protected override Result Update()
			{
				if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
				{
					if (Game.instance.startUpManager.unlockedItem.Count > 0)
					{
						return Result.TransitionTo<UnlockBlueprintState>();
					}
					
					return Result.TransitionTo<CheckPvpSeasonResetState>();
				}
				
				return Result.Continue;
			}
		}

		private class CheckPvpSeasonResetState : State
		{
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				
				// Shows the PvP season popup only if a season-end event arrived while listeners
				// were registered.
				if (Game.instance.startUpManager.seasonEndEvent != null)
				{
					var pop = WindowManager.instance.PopupsControls.pvpHonorChangedPrefab.Clone<PvpHonorChangedControl>();
					pop.data = Game.instance.startUpManager.seasonEndEvent;
					WindowManager.instance.SetPopupWindow(pop);
				}
			}
									
			protected override Result Update()
			{
				if (WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
				{
					return Result.TransitionTo<CheckLiveOpsState>();
				}
				
				return Result.Continue;
			}
		}

		private class CheckLiveOpsState : State
		{
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				// For each bonus whose value is not -1, compares the time since the cookie
				// "{userId}:{key}" was stored against liveOpsShowAgain * 1000. For example, with
				// liveOpsShowAgain at 3600, the elapsed value must reach 3,600,000. Only the first
				// bonus that passes opens a popup on this run.
				foreach (var item in Game.instance.user.LiveOps.bonuses.Enumerable)
				{
					if (item.Value.value != -1)
					{
						long lastTimeSeenEventLong;
						// Starts at the threshold, so a missing or unparsable cookie counts as
						// long enough and the popup shows.
						long lastTimeSeenEvent = Game.instance.data.Constants.liveOpsShowAgain * 1000;
						if (Int64.TryParse(Game.instance.gameCookie.GetString(string.Format("{0}:{1}", Game.instance.user.Id, item.Key), string.Empty), out lastTimeSeenEventLong))
						{
							lastTimeSeenEvent = Utils.NowUnixTime() - lastTimeSeenEventLong;
						}

						if (lastTimeSeenEvent >= Game.instance.data.Constants.liveOpsShowAgain * 1000) //  * 1000 coversion to miliseconds
						{
							var pop = WindowManager.instance.PopupsControls.liveOpsPopupPrefab.Clone<LiveopsPopupControl>();
							pop.data = new LiveopsPopupControl.Info {
								cookieName = item.Key,
								begin = (DateTime)item.Value.localBeginAt,
								end = (DateTime)item.Value.localEndAt
							};
							WindowManager.instance.SetPopupWindow(pop);
							break; // show one at a time
						}
					}
				}
			}

			protected override Result Update()
			{
				if (WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
				{
					return Result.TransitionTo<MachineEndState>();
				}
				
				return Result.Continue;
			}
		}

		private class MachineEndState : State
		{
			/// <summary>
			/// Counted down by Time.deltaTime on each tick; Update returns Stop once about 0.2
			/// seconds of ticks have passed, which ends the run.
			/// </summary>
			private float _delayTime = 0.2f;
		
			protected override Result Update()
			{
				_delayTime -= Time.deltaTime;

				if (_delayTime <= 0)
				{
					return Result.Stop;
				}
				
				return Result.Continue;
			}
		}
	}
}
