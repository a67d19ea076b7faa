/*
 * Drives a full-screen panel for a city-wide PVE event. PveControl reads the event's progress
 * through a PveInfo and redraws the tiers, progress bar, bonus portraits and status text whenever
 * the city's item count, its ended flag or the user's quests change. A small state machine, ticked
 * by the game scheduler, keeps the countdown text current while idle. When the send button sets a
 * flag, the machine opens the quest view and waits for it to close. PveInfo turns the item count
 * and the level cap list into tiers, endless levels and bar ranges, and caches the tier until the
 * count changes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;

namespace Bellanor
{
	public class PveControl : Control
	{
		public ImageLoader currentTierImage;
		public TextMeshProUGUI pveName;
		public TextMeshProUGUI pveTimer;
		public Slider progressBar;
		public Image progressBarFill;
		public Sprite progressBarFillNormal;
		public Sprite progressBarFillDisabled;
		public Image progressOutline;
		public Color progressOutlineNormal;
		public Color progressOutlineDisabled;
		public ImageLoader progressImage;
		public TextMeshProUGUI progressText;
		public ImageLoader nextTierImage;
		public TextMeshProUGUI completedText;
		public RectTransform lockedSection;
		public TextMeshProUGUI lockedText;
		public ButtonController exitButton;
		public ImageLoader pveLootImage;
		public ImageLoader pveAdvImage;
		public TextMeshProUGUI pveAdvName;
		public TextMeshProUGUI pveAdvDescription;
		public TextMeshProUGUI pveAdvEnemy;
		public ImageLoader[] pveBonuses;
		public TextMeshProUGUI mvpText;
		public TextMeshProUGUI bottomStatusTextInfo;
		public ButtonController actionButton;

		public ButtonsToggleController toggles;
		public ButtonToggleController overviewTab;
		public PveOverviewControl overviewControl;
		public Image rewardsAlert;
		public ButtonToggleController rewardsTab;
		public PveRewardsControl rewardsControl;
		public ButtonToggleController participantsTab;
		public PveParticipantsControl participantsControl;

		public Material desaturate;

		PveInfo _pInfo;

		/// <summary>
		/// Wires the tabs, the data-change handlers and the buttons, then builds the state machine
		/// and the PveInfo. The PveInfo must exist before UpdateUI runs, because every branch there
		/// reads _pInfo.
		/// </summary>
		protected override void Start()
		{
			base.Start();

			toggles.OnChange += OnToggleChange;

			Game.instance.user.City.pveItem.onChange += OnCityPveChange;
			Game.instance.user.City.pveEnded.onChange += OnCityPveChange;
			Game.instance.user.Quests.onChildChange += OnCityPveChange;

			overviewTab.text = Game.instance.text.GetText("pve_overview");
			rewardsTab.text = Game.instance.text.GetText("reward");
			participantsTab.text = Game.instance.text.GetText("pve_participants");

			actionButton.text = Game.instance.text.GetText("pve_send_heroes");
			lockedText.text = _pInfo != null && _pInfo.isCurrentTierLocked ? Game.instance.text.GetText("pve_locked_invest") : string.Empty;
			mvpText.text = Game.instance.text.GetText("pve_mvp");

			actionButton.onClick.AddListener(OnSendHeroes);
			exitButton.onClick.AddListener(OnExit);

			// The machine is created before UpdateFsm is registered, so the first scheduler tick
			// finds _machine set.
			_machine = new PveMachine("PveControlMachine", this);
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);

			PveData pveData = Game.instance.data.FindPve(Game.instance.user.City.pveUid);
			_pInfo = new PveInfo(pveData);

			UpdateUI();

			Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
		}

		/// <summary>
		/// Removes each handler that Start added. Without this, the long-lived City, Quests and
		/// scheduler objects would keep calling into a destroyed component.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();

            toggles.OnChange -= OnToggleChange;

			Game.instance.user.City.pveItem.onChange -= OnCityPveChange;
			Game.instance.user.City.pveEnded.onChange -= OnCityPveChange;
			Game.instance.user.Quests.onChildChange -= OnCityPveChange;

			Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
		}



		PveMachine _machine;
		void UpdateFsm()
		{
			if (_machine.started)
			{
				_machine.Update();
			}
		}

		/// <summary>
		/// Shared by the item-count, ended-flag and quest-list events. It marks the current item
		/// count as seen before it redraws.
		/// </summary>
		void OnCityPveChange(object sender, CallbackArg arg)
		{
			Game.instance.user.City.lastSeenPveItems = Game.instance.user.City.pveItem;

			UpdateUI();
		}

        /// <summary>
        /// For each tab, data is handed over only while that tab is toggled, and then its panel is
        /// shown or hidden to match. Opening the rewards tab also hides the unclaimed-rewards
        /// alert.
        /// </summary>
        void OnToggleChange()
        {
            if (overviewTab.isToggled)
            {
                overviewControl.data = _pInfo;
            }
            overviewControl.gameObject.SetActive(overviewTab.isToggled);

            if (rewardsTab.isToggled)
            {
                rewardsControl.data = _pInfo;
                rewardsAlert.gameObject.SetActive(false);
            }
            rewardsControl.gameObject.SetActive(rewardsTab.isToggled);

            if (participantsTab.isToggled)
            {
                participantsControl.data = _pInfo;
            }
            participantsControl.gameObject.SetActive(participantsTab.isToggled);
        }

		/// <summary>
		/// Picks one of three layouts. The first is for a tier still in progress. The second is for
		/// the last tier reached while the event is still running, where the bar tracks endless
		/// levels. The third is for an ended event, where the bar and the action button are hidden.
		/// </summary>
		void UpdateUI()
		{
			currentTierImage.LoadAsync(string.Format("icon_head_{0}.$ns", _pInfo.pveData.uid));
			pveName.text = _pInfo.pveData.name;
			pveAdvName.text = _pInfo.advData.name;
			pveAdvDescription.text = _pInfo.pveData.description;
			pveAdvEnemy.text = Game.instance.text.GetText("pve_more_loot");
			pveAdvImage.LoadAsync(_pInfo.advData.uid);
			progressImage.LoadAsync(string.Format("icon_{0}", _pInfo.pveData.loot));
			pveLootImage.LoadAsync(string.Format("icon_{0}", _pInfo.pveData.loot));

			// Reads exactly the first three bonus entries, so pveData.bonuses and pveBonuses must
			// each hold at least three.
			for(int i = 0; i < 3; ++i)
			{
				CustomerData customer = Game.instance.data.FindCustomer(_pInfo.pveData.bonuses[i].uid);
				pveBonuses[i].LoadAsync(customer.hdAsset + "_head");

			}

			// SingleOrDefault gives null when the user is not a member yet, and it throws if the
			// user's id appears more than once.
			CityPveMember pveMember = Game.instance.user.City.pveMembers.SingleOrDefault(x => x.id == Game.instance.user.Id);
			rewardsAlert.gameObject.SetActive(pveMember != null && pveMember.hasUnclaimedRewards);

			if (_pInfo.isCompleted == false)
			{
				int pveQuests = Game.instance.user.Quests.Count(x => x.Type == "pve");
				if (pveQuests > 0)
				{
					bottomStatusTextInfo.text = string.Format(Game.instance.text.GetText("pve_parties_out"), pveQuests);
				}
				else
				{
					bottomStatusTextInfo.text = string.Format(Game.instance.text.GetText("pve_city_need_help"), Game.instance.user.City.name);			
				}

				bool isCurrentTierLocked = _pInfo.isCurrentTierLocked;

				lockedSection.gameObject.SetActive(isCurrentTierLocked);
				actionButton.gameObject.SetActive(true);
				progressBar.gameObject.SetActive(true);
				completedText.text = string.Empty;
				lockedText.text = isCurrentTierLocked ? Game.instance.text.GetText("pve_locked_invest") : string.Empty;
				actionButton.text = Game.instance.text.GetText("pve_send_heroes");
				// The button stays usable on a locked tier only while the user has not yet joined
				// the event.
				actionButton.interactable = !isCurrentTierLocked || pveMember == null;
				progressBar.maxValue = _pInfo.currentItemCap;
				progressBar.minValue = _pInfo.lastItemCap;
				// The bar's range is the span of the current tier. With caps 100, 250 and 400 and
				// 260 items, min is 250 and max is 400, so the text reads "10 /150".
				progressBar.value = (long)_pInfo.city.pveItem;
				progressText.text = string.Format("{0} <#B0B0B0>/{1}", progressBar.value - progressBar.minValue, progressBar.maxValue - progressBar.minValue);
				progressBarFill.sprite = isCurrentTierLocked ? progressBarFillDisabled : progressBarFillNormal;
				progressOutline.color = isCurrentTierLocked ? progressOutlineDisabled : progressOutlineNormal;
				nextTierImage.SetMaterial(isCurrentTierLocked ? desaturate : null);
				nextTierImage.LoadAsync(string.Format("icon_tier{0}.$ns", _pInfo.currentTier));
			}
			else if (_pInfo.isEnded == false)
			{
				lockedSection.gameObject.SetActive(true);
				actionButton.gameObject.SetActive(true);
				actionButton.interactable = true;
				progressBar.gameObject.SetActive(true);
				actionButton.text = Game.instance.text.GetText("pve_send_heroes");

				// Past the last cap the bar spans one endless step. With caps 250 and 400 and 550
				// items, it runs from 550 to 700 and the label shows endless level 2.
				if (_pInfo.isLastTier)
				{
					progressBar.maxValue = _pInfo.currentEndlessItemCap;
					progressBar.minValue = _pInfo.lastEndlessItemCap;
					progressBar.value = (long)_pInfo.city.pveItem;
					progressText.text = string.Format("{0} <#B0B0B0>/{1}", progressBar.value - progressBar.minValue, progressBar.maxValue - progressBar.minValue);
					bottomStatusTextInfo.text = string.Format(Game.instance.text.GetText("pve_city_need_help"), Game.instance.user.City.name);
					completedText.text = string.Empty;
					lockedText.text = string.Format(Game.instance.text.GetText("pve_endless"), _pInfo.endlessLevel);
					nextTierImage.SetMaterial(null);
					nextTierImage.LoadAsync(string.Format("icon_tier{0}.$ns", _pInfo.currentTier));
				}
				else
				{					
					progressBar.maxValue = _pInfo.currentItemCap;
					progressBar.minValue = _pInfo.lastItemCap;
					progressBar.value = (long)_pInfo.city.pveItem;
					progressText.text = string.Format("{0} <#B0B0B0>/{1}", progressBar.value - progressBar.minValue, progressBar.maxValue - progressBar.minValue);

					bool tierUnlocked = _pInfo.IsTierUnlocked(_pInfo.currentTier);
					progressBarFill.sprite = tierUnlocked == false ? progressBarFillDisabled : progressBarFillNormal;
					progressOutline.color = tierUnlocked == false ? progressOutlineDisabled : progressOutlineNormal;
					nextTierImage.SetMaterial(tierUnlocked == false ? desaturate : null);
					nextTierImage.LoadAsync(string.Format("icon_tier{0}.$ns", _pInfo.currentTier));
					lockedText.text = tierUnlocked == false ? Game.instance.text.GetText("pve_locked_invest") : string.Empty;
					bottomStatusTextInfo.text = string.Format(Game.instance.text.GetText("pve_city_need_help"), Game.instance.user.City.name);
					completedText.text = string.Empty;
				}
				
			}
			else
			{
				lockedSection.gameObject.SetActive(false);
				actionButton.gameObject.SetActive(false);
				progressBar.gameObject.SetActive(false);
				lockedText.text = string.Empty;
				bottomStatusTextInfo.text = Game.instance.text.GetText("pve_expired_info");
				completedText.text = Game.instance.text.GetText("pve_completed");
			}
		}

		/// <summary>
		/// Closing only removes the top full-screen window. The handlers are released later, in
		/// OnDestroy.
		/// </summary>
		void OnExit()
		{
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}

		/// <summary>
		/// Set by the send button and read by Idle on its next tick. ShowQuest clears it on entry
		/// so the quest view opens once per press.
		/// </summary>
		bool _showQuest;
		void OnSendHeroes()
		{
			_showQuest = true;
		}

		/// <summary>
		/// Holds the owning panel so that states can reach it, and starts in Idle.
		/// </summary>
		class PveMachine : Machine
		{
			public PveControl context;

			public PveMachine(string name, PveControl context)
				: base(name)
			{
				this.context = context;
				TransitionTo<Idle>();
			}
		}

		class PveState : State
		{
			public PveControl context { get { return (Machine as PveMachine).context; } }
		}

		/// <summary>
		/// Each tick it either moves to ShowQuest when the send flag is set, or it refreshes the
		/// countdown, which switches to the ended text once the event ends.
		/// </summary>
		class Idle : PveState
		{
			protected override Result Update()
			{
				if (context._showQuest)
				{
					return Result.TransitionTo<ShowQuest>();
				}
				else if(context._pInfo != null)
				{
					if(context._pInfo.isEnded == false)
						context.pveTimer.text = Utils.FormatTimeSpan(context._pInfo.timeLeft);
					else
						context.pveTimer.text = Game.instance.text.GetText("pve_event_ended");
				}

				return Result.Continue;
			}
		}

		class ShowQuest : PveState
		{
			ViewQuest _view;

			/// <summary>
			/// Opens the quest view with this panel's PveInfo and starts listening for quest
			/// updates, so that a PVE party sent from the view can be noticed.
			/// </summary>
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				context._showQuest = false;

				_view = Game.instance.views.ViewCreate<ViewQuest>();
				_view.pveInfo = context._pInfo;
				_view.isFromPveControl = true;
				_view.ViewShow();

				Game.instance.soundManager.PlaySound(eSoundId.eSFX_PveOpen);

				Game.instance.serverEventDispatcher.AddListener<QuestUpdateEvent>(OnSendPve, NetworkEventDispatcher.Priority.Normal);
			}

		    /// <summary>
		    /// Stays in this state while the quest view is visible and goes back to Idle as soon as
		    /// it is hidden.
		    /// </summary>
		    protected override Result Update()
		    {
		        if (_view.visible)
		        {
		            return Result.Continue;
		        }
		    
		        return Result.TransitionTo<Idle>();
		    }

		    /// <summary>
		    /// Removes the quest listener before leaving. It shows the "party sent" message only if
		    /// a PVE quest update arrived while the view was open.
		    /// </summary>
		    protected override void TransitionOut(State next)
		    {
		        base.TransitionOut(next);

				Game.instance.serverEventDispatcher.RemoveListener<QuestUpdateEvent>(OnSendPve);

				if(_sentPve)
				{
					Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("pve_party_send"), InfoPanel.MessageType.Info);
				}
			}

			bool _sentPve;

			/// <summary>
			/// Looks up the quest by the event's index. A missing quest or one of another type
			/// leaves _sentPve unchanged.
			/// </summary>
			void OnSendPve(object sender, NetworkEventDispatcher.EventArgs e)
			{
				QuestUpdateEvent evt = e.evt as QuestUpdateEvent;
				Quest quest = Game.instance.user.FindQuestByIndex(evt.index);
				if(quest != null && quest.Type == "pve")
				{
					_sentPve = true;
				}
			}
		}
	}


	public class PveInfo
	{
		public enum Difficulty
		{
			Easy = 0,
			Normal = 1,
			Hard = 2,

			Invalid,
		}

		AdventureData _advData;
		PveData _pveData;
		long _pveItems;
		/// <summary>
		/// Invalid means the stored choice has not been read yet. The difficulty getter loads it on
		/// first access.
		/// </summary>
		Difficulty _difficulty = PveInfo.Difficulty.Invalid;
		/// <summary>
		/// Paired with _pveItems as a cache. Both start as if zero items were held, which gives
		/// tier 1.
		/// </summary>
		long _currentTier = 1;

		public Action onDifficultyChange;

		public PveInfo(PveData pveData)
		{
			_pveData = pveData;
		}

		/// <summary>
		/// Reads the per-user cookie once. Stored values outside 0 to 2 fall back to Easy. The
		/// setter fires onDifficultyChange only when the value actually changes.
		/// </summary>
		public Difficulty difficulty
		{
			get
			{
				if(_difficulty == Difficulty.Invalid)
				{
					int d = Game.instance.gameCookie.GetInt("PveQuestDifficulty:" + Game.instance.user.Id, 0);
					_difficulty = d >= 0.0f && d <= 2 ? (Difficulty)d : Difficulty.Easy;
				}

				return _difficulty;
			}
			set
			{
				if (_difficulty != value)
				{
					_difficulty = value;
					Utils.Fire(onDifficultyChange);
				}
			}
		}

		/// <summary>
		/// One tier past the configured levels. With three caps, tier 4 means every cap has been
		/// reached.
		/// </summary>
		public int LAST_TIER
		{
			get
			{
				return pveLevels.Count + 1;
			}
		}

		public PveData pveData { get { return _pveData; } }

		public City city { get { return Game.instance.user.City; } }
		public List<PveLevelData> pveLevels { get { return Game.instance.data.pveLevels; } }
		public List<PveDifficultyData> pveDifficulties { get { return Game.instance.data.pveDifficulties; } }

		public AdventureData advData
		{
			get
			{
				if (_advData == null)
				{
					_advData = Game.instance.data.FindAdventure(pveData.adventure);
				}

				return _advData;
			}
		}

		/// <summary>
		/// Recomputed only when the city's item count differs from the cached count. The tier is 1
		/// plus the number of caps reached, so with caps 100, 250 and 400, 260 items give tier 3.
		/// </summary>
		public long currentTier
		{
			get
			{
				if((long)city.pveItem != _pveItems)
				{
					_pveItems = city.pveItem;
					_currentTier = 1;
					for (int i = 0; i < pveLevels.Count; ++i)
					{
						
						if (_pveItems >= pveLevels[i].cap)
						{
							++_currentTier;
						}
					}
				}

				return _currentTier;
			}
		}

		/// <summary>
		/// Counts steps of itemsPerStar beyond the last cap, starting at 1. With a last cap of 400
		/// and a step of 150, 400 to 549 items give 1 and 550 gives 2. Before the last tier it is
		/// 0.
		/// </summary>
		public long endlessLevel
		{
			get
			{
				if(isLastTier)
				{
					long items = city.pveItem - pveLevels[pveLevels.Count - 1].cap;
					return Convert.ToInt64(Math.Floor((double)items / (double)itemsPerStar) + 1);
				}

				return 0;
			}
		}

		public long currentEndlessItemCap
		{
			get
			{
				return pveLevels[pveLevels.Count - 1].cap + itemsPerStar * endlessLevel;
			}
		}

		public long lastEndlessItemCap
		{
			get
			{
				return pveLevels[pveLevels.Count - 1].cap + itemsPerStar * (endlessLevel - 1);
			}
		}

		/// <summary>
		/// The width of an endless step is the gap between the last two caps, so at least two
		/// levels are required.
		/// </summary>
		public long itemsPerStar
		{
			get
			{
				return pveLevels[pveLevels.Count - 1].cap - pveLevels[pveLevels.Count - 2].cap;
			}
		}



		public long currentItemCap
		{
			get
			{
				return GetCurrentCap(city.pveItem);
			}
		}

		public long lastItemCap
		{
			get
			{
				return GetLastCap(city.pveItem);
			}
		}

		/// <summary>
		/// True once the last tier is reached or the city's ended flag is set, whichever comes
		/// first.
		/// </summary>
		public bool isCompleted
		{
			get
			{
				return currentTier == LAST_TIER || (bool)city.pveEnded;
			}
		}

		/// <summary>
		/// Converts the Unix end time to local time and subtracts now. The result turns negative
		/// after the end time passes.
		/// </summary>
		public TimeSpan timeLeft
		{
			get
			{
				return (Utils.FromUnixTime(city.pveEnd).ToLocalTime() - DateTime.Now);
			}
		}

		public bool isLastTier
		{
			get
			{
				return currentTier == LAST_TIER;
			}
		}

		public bool isEnded
		{
			get
			{
				return city.pveEnded;
			}
		}

		public bool isCurrentTierLocked
		{
			get
			{
				return !IsTierUnlocked(currentTier);
			}
		}

		/// <summary>
		/// These three getters index the difficulty table by the enum value, so entries 0 to 2 must
		/// exist.
		/// </summary>
		public int requiredPower
		{
			get
			{
				return pveDifficulties[(int)difficulty].required;
			}
		}

		public int recommendedPower
		{
			get
			{
				return pveDifficulties[(int)difficulty].recommended;
			}
		}

		public int xp
		{
			get
			{
				return pveDifficulties[(int)difficulty].xp;
			}
		}

		/// <summary>
		/// A tier is unlocked up to the user's "pve_max" modifier value.
		/// </summary>
		public bool IsTierUnlocked(long tier)
		{
			return tier <= (long)Game.instance.user.Modifier.value["pve_max"];
		}

		/// <summary>
		/// Like currentTier, but it also adds the endless level once the last cap is reached. With
		/// caps 100, 250 and 400 and 550 items, that is 4 + 2 = 6.
		/// </summary>
		public long GetTier(long pveItems)
		{
			long t = 1;
			for (int i = 0; i < pveLevels.Count; ++i)
			{
				if (pveItems >= pveLevels[i].cap)
				{
					++t;
				}

				if (i == pveLevels.Count - 1 && pveItems >= pveLevels[i].cap)
				{
					return t + GetEndlessLevel(pveItems);
				}
			}

			return t;
		}

		public long GetEndlessLevel(long items)
		{
			long lastPveItem = items - pveLevels[pveLevels.Count - 1].cap;
			long endlessLevel = Convert.ToInt64(Math.Floor((double)lastPveItem/(double)itemsPerStar) + 1);
			return endlessLevel;
		}

		/// <summary>
		/// Returns the next cap to reach. Past the last cap, that is the end of the current endless
		/// step. Otherwise it is the cap after the highest one reached, or the first cap if none is
		/// reached: 260 gives 400 and 50 gives 100.
		/// </summary>
		public long GetCurrentCap(long pveItems)
		{
			if (pveItems >= pveLevels[pveLevels.Count - 1].cap)
			{
				long endlessLevel = GetEndlessLevel(pveItems);
				return pveLevels[pveLevels.Count - 1].cap + itemsPerStar * endlessLevel;
			}

            for (int i = pveLevels.Count-1; i >= 0; --i)
            {
                if (pveItems >= pveLevels[i].cap)
                {
                    if (i + 1 < pveLevels.Count)
                    {
                        return pveLevels[i + 1].cap;
                    }
                    else
                    {
                        return pveLevels[pveLevels.Count - 1].cap;
                    }
                }    
            }

			return pveLevels[0].cap;
		}

		/// <summary>
		/// Returns the start of the span that holds pveItems. That is the cap before the first
		/// unreached one, or 0 below the first cap. Beyond all caps it is the start of the current
		/// endless step: 260 gives 250 and 550 gives 550.
		/// </summary>
		public long GetLastCap(long pveItems)
		{
			for (int i = 0; i < pveLevels.Count; ++i)
			{
				if (pveItems < pveLevels[i].cap)
				{
					if (i > 0)
					{
						return pveLevels[i - 1].cap;
					}
					else
					{
						return 0;
					}
				}
			}

			long endlessLevel = GetEndlessLevel(pveItems);
			return pveLevels[pveLevels.Count - 1].cap + itemsPerStar * (endlessLevel - 1);
		}

		public bool IsItemPastCap(int index, long pveItems)
		{
			return pveItems >= pveLevels[index].cap;
		}

		public bool IsItemPastCap(int index)
		{
			return IsItemPastCap(index, city.pveItem);
		}

		/// <summary>
		/// Returns the mLevel field of the level at that index, not its cap.
		/// </summary>
		public long GetLevelCap(int index)
		{
			return pveLevels[index].mLevel;
		}
	}
}
