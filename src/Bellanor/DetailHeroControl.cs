/*
 * Shows one hero, the Customer held in data, in a detail panel: name, class, level progress, PvE
 * and PvP power, equipment set bonus, equipment slots, powers, a live status timer and an
 * asynchronously loaded animated body. Assigning data moves the equipment-change and quest-change
 * subscriptions from the old hero to the new one, and both events lead back into partial or full
 * UI refreshes. Start wires buttons and toggles and builds the sorted hero list that next and
 * previous walk through. OnUpdateUI rebuilds the whole panel, and Update rewrites the status line
 * every frame. Healing goes through a gem confirmation, then a server command whose response
 * triggers another UpdateUI.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System;
using Spine.Unity;
using TMPro;

namespace Bellanor
{
	public class DetailHeroControl : ObjectControl
	{
		public TextMeshProUGUI heroName;
		public TextMeshProUGUI heroClassType;
		public TextMeshProUGUI heroLevelText;
		public ButtonController exitButton;
		public Transform hdRoot;
		public Slider heroProgress;
		public TextMeshProUGUI progressText;
		public TextMeshProUGUI nextLevelUnlockText;
		public TextMeshProUGUI maxLevelText;
		public Image progressFillImage;
		public Sprite progressFillGreen;
		public Sprite progressFillGray;
		public Image powerIcon;
		public Sprite powerIconSet;
		public Sprite powerIconCity;
		public Sprite powerIconBoth;
		public TextMeshProControl powerText;
		public TextMeshProControl pvpPowerText;
		public TextMeshProUGUI pvePowerTitle;
		public TextMeshProUGUI pvpPowerTitle;
		public ButtonController buildingShortcutBtn;
		public Sprite buildingNormal;
		public Sprite buildingBoosted;

		public ButtonController healButton;
		public ButtonControllerCurrencyConfirm confirmHeal;

		public TextMeshProUGUI statusText;
		public Image statusIcon;
		public Sprite statusReady;
		public Sprite statusHealing;
		public Sprite statusResting;
		public Sprite statusQuesting;


        public TextMeshProUGUI powersText;
        public DetailHeroSkillControl powerPrefab;
        public RectTransform powersPanel;
		public RectTransform powersContent;
		public ListView powersList;

		public RectTransform pvpPowersPanel;
		public RectTransform pvpPowersContent;
		public ListView pvpPowersList;
		public DetailHeroPvpSkillControl pvpPowerPrefab;

        public TextMeshProUGUI pvpPowersText;
        public Image pvpPowerIcon;

		//Toggles
		public ButtonToggleController equipmentsButton;
		public ButtonToggleController powersButton;
		public ButtonToggleController pvpEquipmentButton;
		public ButtonToggleController pvpPowersButton;

		public RectTransform holdEquipmentContent;
		public TextMeshProUGUI holdEquipmentText;

		public TextMeshProControl equipmentBottomText;
		public TextMeshProControl equipmentBottomText2;
		public Image equipmentBottomImage;

		public TextMeshProUGUI equipmentText;
		public RectTransform equipmentsContent;
		public DetailHeroEquipmentControl equipmentPrefab;
		public TextMeshProUGUI pvpEquipmentText;
		public RectTransform pvpEquipmentsContent;

		public ButtonController nextHero;
		public ButtonController prevHero;

		public LongPress heroRootLongPress;
		public HeroDescriptionControl heroDescriptionPrefab;
		public HeroCopyEquipmentControl pvpCopyPrefab;

		/// <summary>
		/// Unlocked heroes in display order, walked by NextHero and PreviousHero; it is only filled
		/// when the panel is not opened from PvP without a heroes view, and the navigation buttons
		/// are hidden in that case.
		/// </summary>
		private Customer[] _heroesSortedList;
		private int _currentHeroIndex = 0;
		GameObject _heroBody;
		/// <summary>
		/// Async load handle for the body prefab; non-null while a load is pending or a body is
		/// shown, and its name is compared with the hero's asset name to decide whether to reload.
		/// </summary>
		LoadingReference _bodyReference;
		SkeletonAnimation _skeletonAnim;
		/// <summary>
		/// Seconds spent idle since the last idle2 animation, compared against
		/// _randomAnimTimerInterval in Update.
		/// </summary>
		float _idleTimerAnim;
		float _randomAnimTimerInterval;

		/// <summary>
		/// Quest this hero belongs to, if any, subscribed so quest changes refresh the panel.
		/// </summary>
		private Quest _quest;
		/// <summary>
		/// Single command object shared by the heal flow; its isInCall flag disables the heal
		/// button while a request is in flight.
		/// </summary>
		private ServerCommand _command;
		/// <summary>
		/// Building family the shortcut button opens; empty when the hero's unlock is a package or
		/// no non-townhall unlock is found.
		/// </summary>
		private string _buildingButtonFamily;

		public ViewDetail view {
			get;
			set;
		}

		public override object data {
			get { return base.data; }
			set
			{
				// Handlers are detached from the old hero and old quest before base.data changes,
				// because hero reads data and would point at the new value afterwards.
				if(hero != null)
				{
					hero.onEquipmentChanges -= OnHeroEquipmentChange;
				}

				if(_quest != null)
				{
					_quest.callbackContext.onChanges -= onQuestChange;
					_quest = null;
				}

				base.data = value;

				if(data != null)
				{
					// A quest qualifies when its end time is above zero or its state is "done",
					// and the hero's Uid appears in its party; the break stops only the party
					// scan.
					foreach (Quest quest in Game.instance.user.Quests)
					{
						if(quest.End.value > 0L || (string)quest.State == "done")
						{
							foreach (string partyMember in quest.Party)
							{
								if(partyMember == (string)hero.Uid)
								{
									_quest = quest;
									_quest.callbackContext.onChanges += onQuestChange;
									break;
								}
							}
						}
					}
				}

				// Subscribing after the swap attaches the handler to the new hero, so later
				// equipment changes refresh power, set bonus and powers.
				if(hero != null)
				{
					hero.onEquipmentChanges += OnHeroEquipmentChange;
				}
			}
		}

		/// <summary>
		/// Null whenever data is not a Customer, including after OnDestroy sets data to null.
		/// </summary>
		Customer hero {
			get { return data as Customer; }
		}

		public HeroControl.Mode mode {
			get;
			set;
		}

		protected override void Start()
		{
			base.Start();
			powersList.itemPrefab = powerPrefab;
			pvpPowersList.itemPrefab = pvpPowerPrefab;

			// The int overload of Random.Range excludes the upper bound, so the first idle2 wait
			// is a whole number from 5 to 14 seconds.
			_randomAnimTimerInterval = UnityEngine.Random.Range(5, 15);
			_command = new ServerCommand();

			Game.instance.user.Modifier.onChange += OnModifierChange;
			exitButton.onClick.AddListener(OnExit);
			healButton.onClick.AddListener(OnHeal);
			nextHero.onClick.AddListener(NextHero);
			prevHero.onClick.AddListener(PreviousHero);
			buildingShortcutBtn.onClick.AddListener(OpenBuilding);

			equipmentsButton.onToggled += UpdateVisibility;
			powersButton.onToggled += UpdateVisibility;
			pvpEquipmentButton.onToggled += UpdateVisibility;
			// The PvP equipment tab can only be toggled once the user has set up PvP.
			pvpEquipmentButton.interactable = Game.instance.user.HasSetupPvP();
			pvpPowersButton.onToggled += UpdateVisibility;

			heroRootLongPress.onLongPressStart += ShowHeroDescription;

			// Runs once here so the panels match the initial toggle states before any toggle event
			// fires.
			UpdateVisibility();

			holdEquipmentText.text = Game.instance.text.GetText("hold_to_equip");

			// True only in the PvP state when no heroes view is open; then hero navigation is
			// disabled and no sorted list is built.
			bool inpvp = Game.instance.gameMachine.InIn<StatePvP>() && Game.instance.views.GetView<ViewHeroes>() == null;

			nextHero.gameObject.SetActive(Game.instance.views.GetView<ViewQuest>() == null && Game.instance.user.ForceSelectHero == null && inpvp == false);
			// Uses activeInHierarchy of the next button, so the previous button also stays hidden
			// if the next button or one of its parents is inactive.
			prevHero.gameObject.SetActive(nextHero.gameObject.activeInHierarchy && Game.instance.user.ForceSelectHero == null && inpvp == false);

			if(inpvp == false)
			{
				_heroesSortedList = Game.instance.user.Customers.Where(x => x.isLocked == false).ToArray();

				// This branch is reached in PvP only when a heroes view is open, and then a
				// PvP-specific comparer orders the list.
				if(Game.instance.gameMachine.InIn<StatePvP>() == false)
					Utils.Quicksort(_heroesSortedList, SortingUtils.SortCustomerByLocked);
				else
					Utils.Quicksort(_heroesSortedList, SortingUtils.SortCustomerByPvpLocked);
			
				// IndexOf gives -1 when the hero is not in the list; NextHero then moves to index
				// 0, and PreviousHero goes to -2 and wraps to the last hero.
				_currentHeroIndex = Array.IndexOf(_heroesSortedList, hero);
			}

			Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Unloads the async handle and destroys the instantiated body before the listeners go
			// away.
			UnloadBody();

			Game.instance.user.Modifier.onChange -= OnModifierChange;
			exitButton.onClick.RemoveListener(OnExit);
			healButton.onClick.RemoveListener(OnHeal);
			nextHero.onClick.RemoveListener(NextHero);
			prevHero.onClick.RemoveListener(PreviousHero);
			buildingShortcutBtn.onClick.RemoveListener(OpenBuilding);
			equipmentsButton.onToggled -= UpdateVisibility;
			powersButton.onToggled -= UpdateVisibility;
			pvpEquipmentButton.onToggled -= UpdateVisibility;
			pvpPowersButton.onToggled -= UpdateVisibility;
			heroRootLongPress.onLongPressStart -= ShowHeroDescription;

			// Going through the data setter detaches the equipment and quest handlers from the
			// current hero.
			data = null;
			if(view != null)
			{
				// The view is flagged as destroyed before ViewClose is called.
				view.hasBeenDestroyed = true;
				view.ViewClose();
			}
		}

		private void OnModifierChange(object sender, CallbackArg e)
		{
			UpdateSurvivalScore();
		}

		void OnHeroEquipmentChange()
		{
			UpdateSurvivalScore();
			UpdateSetBonus();
			UpdatePowers();
		}

		void onQuestChange(object sender, CallbackArgs e)
		{
			UpdateUI();
		}

		protected override void OnUpdateUI()
		{
			if(hero != null)
			{
				// Old slot controls are destroyed because UpdateEquipmentSlots clones a fresh pair
				// per equipment type on every refresh.
				Utils.DestroyChildren(equipmentsContent);
				Utils.DestroyChildren(pvpEquipmentsContent);

				heroName.text = Utils.FormatTitle(hero.data.name);
				statusText.text = Game.instance.text.GetText("status");
				healButton.title = Game.instance.text.GetText("heal");
				pvePowerTitle.text = Game.instance.text.GetText("quest_power");
				pvpPowerTitle.text = Game.instance.text.GetText("arena_power");

                var unlock = Game.instance.data.FindHeroUnlock(hero.Uid, 0);

                _buildingButtonFamily = string.Empty;
				// Package unlocks give no building, so the shortcut family stays empty.
				if(unlock.type != HeroUnlockData.Type.Package)
				{
					//townhall is spectial since it contains all the previous unlocks so we want to access the internal unlock
					if (unlock.improvementData.family != "townhall")
					{
						_buildingButtonFamily = unlock.improvementData.family;
					}
					else
					{
						//make sure we pick the first building to navigate to in case they have set up more than
						//one package
						var index = 1;
						// Walks unlock indices 1, 2, … until one is not townhall; for example,
						// townhall at 0 and 1 and a library family at 2 gives the library family,
						// while running out of unlocks gives an empty family.
						while (unlock != null && unlock.improvementData.family == "townhall")
						{
							unlock = Game.instance.data.FindHeroUnlock(hero.Uid, index);
							index++;
						}
						
						_buildingButtonFamily = unlock != null ? unlock.improvementData.family : string.Empty;
					}
				}
				
				//show building button if it contains the family
				var pvpview = Game.instance.views.GetLayoutView<ViewPvP>();
				// The shortcut is hidden inside the PvP layout view and shown only when the city
				// has an improvement of that family.
				buildingShortcutBtn.gameObject.SetActive(pvpview == null && Game.instance.user.City.improvements.ContainsFamily(_buildingButtonFamily));
				
				// Any class string other than the three known ones shows the invalid_class text.
				switch (hero.data.classtype)
				{
				case "rogue":
					heroClassType.text = Game.instance.text.GetText("class_rogue");
					break;
				case "fighter":
					heroClassType.text = Game.instance.text.GetText("class_fighter");
					break;
				case "magic":
					heroClassType.text = Game.instance.text.GetText("class_magic");
					break;
				default:
					heroClassType.text = Game.instance.text.GetText("invalid_class");
					break;
				}

				UpdateSurvivalScore();
				UpdateSetBonus();

				if (Game.instance.user.CanGoInTradeHouse() && (equipmentsButton.isToggled || pvpEquipmentButton.isToggled)) {
					holdEquipmentContent.gameObject.SetActive (true);
				} else {
					holdEquipmentContent.gameObject.SetActive (false);
				}

				UpdatePowers();
				UpdatePvpPowers();

				equipmentText.text = Game.instance.text.GetText("equipment");
				pvpEquipmentText.text = Game.instance.text.GetText("pvp_equipment");

				// Must follow the DestroyChildren calls above, otherwise slots would pile up on
				// every refresh.
				UpdateEquipmentSlots();

				heroLevelText.text = hero.Level.ToString();
				heroProgress.gameObject.SetActive(true);
				maxLevelText.text = string.Empty;
				progressFillImage.sprite = progressFillGreen;

				// At max level, a hero with an unlock shows the building step needed next and a
				// full gray bar; without one, the bar is hidden and "max level" text is shown.
				if(hero.Level >= hero.maxLevel)
				{
					//what's next display
					if(hero.unlock != null)
					{
						//get the next step
						var stepDetail = Game.instance.user.City.GetNextStepToUnlock(hero.unlock.improvementData);

						// The TextMeshPro size tag shrinks the line by 5 units; building_parent is
						// formatted with the improvement name and the step level.
						nextLevelUnlockText.text = string.Format("<size=-5>{0}", string.Format(Game.instance.text.GetText("building_parent"), Game.instance.data.FindImprovementName(stepDetail, true), stepDetail.level));
						progressFillImage.sprite = progressFillGray;
					}
					else
					{
						nextLevelUnlockText.text = string.Empty;
						maxLevelText.text = Game.instance.text.GetText("max_level");
						heroProgress.gameObject.SetActive(false);
					}

					heroProgress.minValue = 0;
					heroProgress.maxValue = 1;
					heroProgress.value = 1;
					progressText.text = string.Empty;

				}
				else
				{
					nextLevelUnlockText.text = string.Empty;
					// The bar spans 0 to nextLevelXp, so 250 XP toward 1000 fills a quarter and
					// the text reads the formatted "250 / 1000".
					heroProgress.minValue = 0f;
					heroProgress.maxValue = (float)hero.nextLevelXp;
					heroProgress.value = (float)hero.Xp.value;
					progressText.text = string.Format("{0} <color=#DDDDDD>/ {1}", Utils.FormatNumber(heroProgress.value), Utils.FormatNumber(heroProgress.maxValue));
				}

				// When navigation switches to a hero with a different mini asset, the existing
				// body is unloaded so the block below loads the new one.
				if(_bodyReference != null)
				{
					string bodyName = hero.data.miniAsset + "DetailCard";
					if(bodyName != _bodyReference.name)
					{
						UnloadBody();
					}
				}

				if(_bodyReference == null)
				{
					string bodyName = hero.data.miniAsset + "DetailCard";
					_bodyReference = new LoadingReference();
					_bodyReference.OnAsyncResult += OnHeroBodyLoad;
					// The body appears only later, when OnHeroBodyLoad runs.
					_bodyReference.LoadAsync(bodyName, typeof(GameObject));
				}
			}
		}

		void UpdatePowers()
		{
			// Items are cleared first so each call rebuilds one item per entry of PowersInfo.
			powersList.DeleteAll();

			powersText.text = Game.instance.text.GetText("powers");


			foreach (var p in hero.PowersInfo)
			{
				DetailHeroSkillControl.HeroSkillInfo item = new DetailHeroSkillControl.HeroSkillInfo(p, hero);
				powersList.AddItem (item);
			}
		}

		void UpdatePvpPowers()
		{
			pvpPowersList.DeleteAll ();

			pvpPowersText.text = Game.instance.text.GetText ("pvp_power");

			foreach (var p in hero.pvpPowersInfo)
			{
				DetailHeroPvpSkillControl.HeroPvpSkillInfo item = new DetailHeroPvpSkillControl.HeroPvpSkillInfo(p, hero);
				pvpPowersList.AddItem (item);
			}
		}

		void UnloadBody()
		{
			if(_bodyReference != null)
			{
				// The result handler is removed before unloading so a pending load does not call
				// back into a discarded handle.
				_bodyReference.OnAsyncResult -= OnHeroBodyLoad;
				_bodyReference.Unload();
				_bodyReference = null;
				if(_heroBody != null)
					Destroy(_heroBody);
				_heroBody = null;
				_skeletonAnim = null;
			}
		}

		void OnHeroBodyLoad(LoadResult result)
		{
			// The handler is one-shot; on failure nothing is instantiated and the handle stays
			// set, so no reload happens until the asset name changes.
			_bodyReference.OnAsyncResult -= OnHeroBodyLoad;

			if(result == LoadResult.Success)
			{
				var prefab = _bodyReference.GetAsset<GameObject>();
				_heroBody = Instantiate<GameObject>(prefab);
				// Copying the prefab name drops the "(Clone)" suffix Unity adds on Instantiate,
				// keeping it equal to the loaded asset's name.
				_heroBody.name = prefab.name;

				// Passing false keeps the prefab's local layout relative to hdRoot instead of
				// preserving its world position.
				_heroBody.transform.SetParent(hdRoot.transform, false);
				_skeletonAnim = _heroBody.GetComponentInChildren<SkeletonAnimation>();
				if(_skeletonAnim != null)
				{
					// A negative QuestAt is the same condition Update treats as being on a quest,
					// shown here as walking.
					if(hero.QuestAt < 0L)
					{
						_skeletonAnim.AnimationName = "walking";
					}
					else if(hero.LocalNextQuestAt > DateTime.Now)
					{
						// While cooling down, injured heroes get the injured animation and resting
						// heroes idle.
						if(hero.IsInjured)
						{
							_skeletonAnim.AnimationName = "injured";
							_skeletonAnim.Initialize(true);
						}
						else
						{
							_skeletonAnim.AnimationName = "idle";
						}
					}
					else
					{
						_skeletonAnim.AnimationName = "idle";
					}
				}
			}
		}

		void UpdateSetBonus()
		{
			// Counts equipped slots whose item is adequate for the hero and not broken; these
			// count toward the set bonus.
			if(hero == null)  return;

			long equipSet = 0L;

			foreach (Customer.EquipmentType type in Enum.GetValues(typeof(Customer.EquipmentType)))
			{
				if(type != Customer.EquipmentType.NUM_EQUIPMENT)
				{
					CustomerEquipment equipment = null;

					// The PvE set is counted when the equipment toggle is on; otherwise the PvP
					// set is counted, and a PvP slot marked as a copy uses the hero's PvE item
					// instead.
					if(equipmentsButton.isToggled)
					{
						equipment = hero.GetEquipment(type);
					}
					else
					{
						equipment = hero.GetPvpEquipment(type);

						if(equipment.copy)
						{
							equipment = hero.GetEquipment(type);
						}
					}

					if(!string.IsNullOrEmpty(equipment.uid))
					{
						ItemData item = Game.instance.data.FindItem(equipment.uid);

						float adequacy = hero.GetItemAdequacy(item.level, item.type);

						// For example, with a threshold of 0.8 an item scoring 0.9 counts unless
						// it is broken, while one scoring 0.7 never counts.
						if(adequacy >= Game.instance.data.Constants.equipmentAdequacyThreshold && !equipment.broken)
						{
							equipSet++;
						}
					}
				}
			}

			// Materials are reset to normal first so the set material from an earlier seven-item
			// state does not linger.
			equipmentBottomText.SetMaterial("normal");
			equipmentBottomText2.SetMaterial("normal");
			equipmentBottomText.gameObject.SetActive(equipmentsButton.isToggled || pvpEquipmentButton.isToggled);
			equipmentBottomText2.gameObject.SetActive(equipmentsButton.isToggled || pvpEquipmentButton.isToggled);
			equipmentBottomImage.gameObject.SetActive(equipmentsButton.isToggled || pvpEquipmentButton.isToggled);

			// Below 3 items only a hint is shown; 3 to 6 shows progress as "count of 7"; 7 or more
			// shows the active bonus, e.g. equipmentSetBonus 0.15 becomes "+15%".
			if (equipSet < 3)
			{
				equipmentBottomText.text = Game.instance.text.GetText("equipment_info");
				equipmentBottomText2.text = string.Empty;
				equipmentBottomImage.gameObject.SetActive(false);
			}
			else if (equipSet < 7)
			{
				equipmentBottomText.text = Game.instance.text.GetText("equipment_info_set_info1");
				equipmentBottomText2.text = string.Format(Game.instance.text.GetText("equipment_info_set_info2"), equipSet, "7");
			}
			else
			{
				equipmentBottomText.text = Game.instance.text.GetText("equipment_info_set_active1");

				var set = string.Format(Game.instance.text.GetText("equipment_info_set_active2"), "+" + Utils.RealRound(Game.instance.data.constants.equipmentSetBonus*100).ToString() + "%");
				
				equipmentBottomText2.text = set;
				equipmentBottomText2.SetMaterial("set");
			}
		}

		void UpdateSurvivalScore()
		{
			// The PvE power uses the false flag and the PvP power below uses true; a null first
			// argument is passed both times.
			Customer.HeroPowerInfo powerInfo = hero.GetHeroPowerInfo(null, false);
			powerText.text = string.Format("{0}", Utils.FormatNumber(powerInfo.power));
			powerIcon.gameObject.SetActive(false);
			// A city boost of at least 0.25 takes priority over the set bonus: with boost 0.3 and
			// set power 50 the icon is the combined one, the text uses the city material, and the
			// building button shows its boosted sprite.
			if(powerInfo.boostModifier >= 0.25)
			{
				powerIcon.gameObject.SetActive(true);
				powerIcon.sprite = powerInfo.equipSetPower > 0 ? powerIconBoth : powerIconCity;
				powerText.SetMaterial("city");
				buildingShortcutBtn.image.sprite = buildingBoosted;
			}
			else if(powerInfo.equipSetPower > 0)
			{
				powerIcon.gameObject.SetActive(true);
				powerIcon.sprite = powerIconSet;
				powerText.SetMaterial("set");
				buildingShortcutBtn.image.sprite = buildingNormal;
			}
			else
			{
				powerText.SetMaterial("normal");
				buildingShortcutBtn.image.sprite = buildingNormal;
			}

			Customer.HeroPowerInfo powerPvpInfo = hero.GetHeroPowerInfo(null, true);
            pvpPowerText.text = Utils.FormatNumber(powerPvpInfo.power);
			pvpPowerIcon.gameObject.SetActive(false);
			// PvP power only distinguishes set bonus from normal; city boosts are not shown for
			// it.
			if(powerPvpInfo.equipSetPower > 0)
			{
				pvpPowerIcon.gameObject.SetActive(true);
				pvpPowerIcon.sprite = powerIconSet;
				pvpPowerText.SetMaterial("set");
			}
			else
			{
				pvpPowerText.SetMaterial("normal");
			}
		}

		void Update()
		{
			if(hero != null)
			{
				// On a quest: counts down to the quest's local completion time, or shows
				// "completed" when the quest is done or none was found, then returns before the
				// idle animation logic.
				if(hero.QuestAt < 0L)
				{
					if(_quest != null)
					{
						TimeSpan diff = _quest.LocalCompleteAt.Get() - DateTime.Now;

						if((string)_quest.State == "done")
							diff = TimeSpan.Zero;

						statusText.text = (string)_quest.State == "done"
                            ? Game.instance.text.GetText("completed")
                            : Utils.FormatTimeSpan(diff);
					}
					else
                    {
                        statusText.text = Game.instance.text.GetText("completed");
                    }

					statusIcon.sprite = statusQuesting;
					healButton.gameObject.SetActive(false);
					return;
				}
				else if(hero.LocalNextQuestAt > DateTime.Now)
				{
					// Resting: counts down to the next quest time, and the heal button shows the
					// gem cost and stays disabled while a command is in flight.
					TimeSpan diff = hero.LocalNextQuestAt.Get() - DateTime.Now;
					string timeMessage = Utils.FormatTimeSpan(diff);
					statusText.text = timeMessage;
					statusIcon.sprite = hero.IsInjured ? statusHealing : statusResting;
					healButton.text = Utils.FormatNumber(hero.healGemCost);
					healButton.interactable = !_command.isInCall;
					healButton.gameObject.SetActive(true);
				}
				else
				{
					statusText.text = string.Format("{0}", Game.instance.text.GetText("quest_preparation_ready"));
					statusIcon.sprite = statusReady;
					healButton.gameObject.SetActive(false);

					if(_skeletonAnim != null)
					{
						_idleTimerAnim += Time.deltaTime;

						// The AnimationName check keeps the Complete handler from being added
						// again while idle2 is still playing.
						if(_idleTimerAnim > _randomAnimTimerInterval && _skeletonAnim.AnimationName != "idle2")
						{
							_skeletonAnim.AnimationName = "idle2";
							_skeletonAnim.state.Complete += AnimComplete;

							_randomAnimTimerInterval = UnityEngine.Random.Range(5, 15);
							_idleTimerAnim = 0f;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the hero to idle after one idle2 cycle and detaches itself so it fires once per
		/// idle2.
		/// </summary>
		void AnimComplete(Spine.AnimationState state, int trackIndex, int loopCount)
		{
			_skeletonAnim.AnimationName = "idle";
			state.Complete -= AnimComplete;
		}

		void OnHeal()
		{
			// The cost is captured at click time and sent as the gem prediction, so the request
			// carries the price the player confirmed.
			long gemsCost = hero.healGemCost;
			confirmHeal.Activate(ButtonControllerCurrencyConfirm.Type.Gems, gemsCost,
			() =>
            {
                healButton.gameObject.SetActive(false);
                // Subscribed before Send so the response always reaches OnServerResponse, which
                // then unsubscribes.
                _command.onServerResponseEvent += OnServerResponse;
                _command.Send("command", "ResetHeroCooldown", "customer", hero.Uid, "gemsPrediction", gemsCost);

                if (_skeletonAnim != null)
				{
					_skeletonAnim.AnimationName = "idle";
				}

				// When the view is attached to a custom event, the healed hero is passed on only
				// if none of its items are broken; otherwise a warning is shown instead.
				if(view.isAttachedToCustomEvent)
				{
					if (!hero.HasBrokenItems)
					{
						Utils.Fire(view.customEvent, this);
					}
					else
					{
						Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("quest_hero_broken_item_warning"), InfoPanel.MessageType.Error);
					}
				}
			});
		}

		void OnServerResponse()
		{
			// One-shot handler: it detaches from the shared command, then refreshes only if the
			// panel still has a hero, since OnDestroy clears data.
			if(_command != null)
			{
				_command.onServerResponseEvent -= OnServerResponse;
			}

			if(data != null)
			{
				UpdateUI();
			}
		}

		void NextHero()
		{
			// Wraps around: with 4 heroes, index 3 goes to 0.
			_currentHeroIndex ++;
			if(_currentHeroIndex >= _heroesSortedList.Length)
			{
				_currentHeroIndex = 0;
			}

			Customer nextHero = _heroesSortedList[_currentHeroIndex];
			if(data != nextHero)
			{
				// The current body under hdRoot is destroyed before the data switch.
				Utils.DestroyChildren(hdRoot);
				data = nextHero;
			}
		}

		void PreviousHero()
		{
			// Wraps around: index 0 goes to the last hero.
			_currentHeroIndex --;
			if(_currentHeroIndex < 0)
			{
				_currentHeroIndex = _heroesSortedList.Length -1;
			}

			Customer nextHero = _heroesSortedList[_currentHeroIndex];
			if(data != nextHero)
			{
				Utils.DestroyChildren(hdRoot);
				data = nextHero;
			}
		}

		void OpenBuilding()
		{
			// The locals data and view hide the property names here; this opens a new detail view
			// and leaves this panel's own view untouched.
			var data = Game.instance.user.City.GetNextFamilyImprovementData(_buildingButtonFamily);
			var view = Game.instance.views.ViewCreate<ViewDetail>();
			// With no further improvement for the family, the view opens in maxed mode on the
			// current improvement data.
			if(data == null)
			{
				view.isMaxed = true;
				data = Game.instance.user.City.GetImprovementData(_buildingButtonFamily);
			}
			view.building = data;
			// Refreshes this panel when the building view is disposed, so power, the shortcut
			// button and unlock text reflect any building change.
			view.onDispose += (obj, eventArgs) => {
				OnUpdateUI();
			};
			view.ViewShow();
		}

		void OnExit()
		{
			if(view != null)
			{
				view.ViewClose();
			}
		}

		void UpdateVisibility()
		{
			// The set bonus is recounted because which equipment set it counts depends on the
			// toggle states.
			UpdateSetBonus();

			equipmentsContent.gameObject.SetActive(equipmentsButton.isToggled);
			pvpEquipmentsContent.gameObject.SetActive(pvpEquipmentButton.isToggled);

			powersPanel.gameObject.SetActive(powersButton.isToggled);
			pvpPowersPanel.gameObject.SetActive(pvpPowersButton.isToggled);

			if(Game.instance.user.CanGoInTradeHouse() && (equipmentsButton.isToggled || pvpEquipmentButton.isToggled))
			{
				holdEquipmentContent.gameObject.SetActive(true);
			}
			else
			{
				holdEquipmentContent.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Builds a PvE and a PvP slot for each equipment type except the NUM_EQUIPMENT count
		/// entry, and links each pair as twins.
		/// </summary>
		void UpdateEquipmentSlots()
		{
			int i = 0;
			foreach (Customer.EquipmentType type in Enum.GetValues(typeof(Customer.EquipmentType)))
			{
				if(type != Customer.EquipmentType.NUM_EQUIPMENT)
				{
					//Create both pvp and pve detail equipment
					DetailHeroEquipmentControl heroEquipment1 = Control.Clone(equipmentPrefab, false);
					DetailHeroEquipmentControl heroEquipment2 = Control.Clone(equipmentPrefab, false);
					
					heroEquipment1.hero = heroEquipment2.hero = hero;
					heroEquipment1.type = heroEquipment2.type = type;
					
					heroEquipment1.SetParent(equipmentsContent);
					heroEquipment2.SetParent(pvpEquipmentsContent);

					// The post-increment names the first pair with suffix 0, while the copy button
					// below already sees the incremented value, so its suffix is 1.
					heroEquipment1.name = heroEquipment2.name = string.Format("{0}{1}", typeof(DetailHeroEquipmentControl).Name, i++);
					
					heroEquipment1.setType = DetailHeroEquipmentControl.SetType.PvE;
					heroEquipment2.setType = DetailHeroEquipmentControl.SetType.PvP;
					
					heroEquipment1.twinSlot = heroEquipment2;
					heroEquipment2.twinSlot = heroEquipment1;
					
					heroEquipment2.copyButton.name = string.Format("{0}{1}", heroEquipment2.copyButton.name, i);
				}
			}
		}

		void UpdateCopyToggle()
		{
			// One-shot response handler: it detaches from the shared command, then refreshes
			// visibility if a hero is still shown.
			if(_command != null)
			{
				_command.onServerResponseEvent -= UpdateCopyToggle;
			}

			if(data != null)
			{
				UpdateVisibility();
			}
		}

		void ShowHeroDescription()
		{
			// A long press on the hero area opens the description full screen in Detail mode for
			// the current hero.
			HeroDescriptionControl control = Control.Clone(heroDescriptionPrefab, false);

			control.mode = HeroDescriptionControl.Mode.Detail;
			control.hero = hero;
			
			WindowManager.instance.SetFullScreenWindow(control, false, false);
		}
	}
}
