/*
 * Drives one party slot of a quest, adventure or PvE run, with slot 0 as the leader and higher
 * questerIndex values as companions. Assigning data moves subscriptions to the shared QuestInfo,
 * so changes to boss, questers, leader or modifiers all lead back to a UI refresh. The refresh
 * redraws the slot in adventure/PvE form or in quest form, then the power readout common to both.
 * Hero picking, removal, long presses and bubble taps open other views or popups and send equip,
 * unequip and trade requests to the server; server replies come back through listeners. The hero
 * card is loaded asynchronously and must be unloaded before this widget goes away.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Bellanor;
using System.Collections.Generic;
using System.Linq;
using TMPro;

namespace Bellanor {
	/// <summary>
	/// The slot mode follows from which of adventureData, pveInfo and questData is set on the
	/// shared QuestInfo; adventure and PvE share one layout and quest data gets its own.
	/// </summary>
	public class QuesterControl : ObjectControl {
		// Given that this widget is now used in a scroll view, and is sometimes instantiated without its data value getting set until after Start(), we need to keep
		// track of whether Start() has been called so we can do UpdateUI() if OnEnable() is called otherwise the Locked section does not get updated until the player 
		// switches tabs.
		bool hasBeenInitialized = false;

		/// <summary>
		/// Shown only on the first locked companion slot, with leaderLevelUnlockText holding the
		/// level that unlocks it.
		/// </summary>
		public RectTransform lockedSection;
		public TextMeshProUGUI leaderLevelUnlockText;
		// hero
		public RectTransform heroSection;
		public ButtonController heroSelectionButton;
		public ButtonController heroRemoveButton;
		public LongPress heroDetailButton;
		public RectTransform heroPrefabHolder;

		// quest item
		public ButtonController bubbleButton;
		public Image bubble;
		public ImageLoader bubbleImage;
		/// <summary>
		/// Tint for the bubble when the required quest item cannot be found in inventory.
		/// </summary>
		public Color bubbleRed;
		public LongPress bubbleLongPress;
		public RectTransform questItemContent;
		public ItemControl itemPrefab;

		/// <summary>
		/// Built the first time UpdateQuestItem needs it and reused on later refreshes.
		/// </summary>
		ItemControl itemControl = null;

		/// <summary>
		/// heroCurrentLevel shows the hero's current XP and heroNextLevel sits behind it showing XP
		/// after the reward; both use the same range.
		/// </summary>
		public Slider heroCurrentLevel;
		public Slider heroNextLevel;
		public Image levelFill;
		public Material cappedMat;
		public Material maxedMat;

		// common
		public RectTransform heroStatusContent;
		public TextMeshProUGUI heroStatusText;
		/// <summary>
		/// UpdateCommon picks one of these three materials for the power text.
		/// </summary>
		public Material boostedScoreMaterial;
		public Material unboostedScoreMaterial;
		public Material setBonusScoreMaterial;

		public Animator bubbleAnimator;
		public InventoryItemExchangeControl itemExchangePrefab;
		/// <summary>
		/// Set once OnLoadBody runs, even for a failed load, and reset when the adventure slot is
		/// emptied, so UpdateAdventure asks for the card only once per hero.
		/// </summary>
		bool _isBodyLoaded = false;

		/// <summary>
		/// Popup opened by OnHoldBubble; it stays empty until the server answers with the trade
		/// item.
		/// </summary>
		TradeConfirmation _tradeConfirm;

		// --------------- API --------------- //

		public int questerIndex { get; set; }


		/// <summary>
		/// The setter unhooks every handler from the old QuestInfo before base.data changes,
		/// because questInfo reads data; without that the old QuestInfo would keep refreshing this
		/// slot. Setting null only unhooks, which OnDestroy relies on.
		/// </summary>
		public override object data {
			get {
				return base.data;
			}
			set {
				if(questInfo != null) {
					questInfo.onBossChanged -= OnBossChange;
					questInfo.onQuestersChange -= OnQuestersChange;
					questInfo.onQuestLeaderChange -= OnQuestLeaderChange;
					// The modifier handler is paired with the QuestInfo ones so each add has
					// exactly one matching remove.
					Game.instance.user.Modifier.onChange -= OnModifierChange;
				}

				base.data = value;

				if(questInfo != null) {
					questInfo.onBossChanged += OnBossChange;
					questInfo.onQuestersChange += OnQuestersChange;
					questInfo.onQuestLeaderChange += OnQuestLeaderChange;
					Game.instance.user.Modifier.onChange += OnModifierChange;
				}
			}
		}


		/// <summary>
		/// Null when data is not a QuestInfo; the properties below dereference it, so they may only
		/// be read while data holds a QuestInfo.
		/// </summary>
		QuestInfo questInfo {
			get { return data as QuestInfo; }
		}
		Quest quest {
			get { return questInfo.quest; }
		}
		AdventureData adventureData {
			get { return questInfo.adventureData; }
		}
		QuestData questData {
			get { return questInfo.questData; }
		}
		PveInfo pveInfo {
			get { return questInfo.pveInfo; }
		}

		bool isLeader {
			get { return questerIndex == 0; }
		}
		/// <summary>
		/// Adventure/PvE: slot i is locked when i exceeds the leader's maximumQuestCompanions, e.g.
		/// a maximum of 2 leaves slots 1 and 2 open and locks 3 and up; with no questers yet every
		/// companion slot is locked. Quest mode: locked when the quest data has no companion uid
		/// for this index. With no mode data every companion slot is locked.
		/// </summary>
		public bool isLocked {
			get {
				if(isLeader) {
					// the leader cannot be locked
					return false;
				}
				else if(adventureData != null || pveInfo != null) {
					if(questInfo.questers.Count > 0) {
						// first quester is the leader
						long maximumQuestCompanions = questInfo.questers[0].maximumQuestCompanions;
						return questerIndex > maximumQuestCompanions;
					}
					return true;
				}
				else if(questData != null) {
					if(questerIndex == 0) {
						return false;
					}
					return string.IsNullOrEmpty(questData.GetCompanion(questerIndex));
				}
				return true;
			}
		}

		/// <summary>
		/// Cached hero; in adventure/PvE mode it is only filled through the setter.
		/// </summary>
		Customer _hero = null;
		// hero currently occupying the questerIndex
		public Customer hero {
			// In quest mode the first read looks the hero up by uid and registers it with
			// questInfo, so reading hero can change questInfo.questers.
			get {
				if(_hero == null) {
					if(questData != null) {
						// Find the hero from the uids in quest data
						if(questerIndex == 0) {
							_hero = Game.instance.user.FindCustomerByUid(questData.hero);
						}
						else {
							_hero = Game.instance.user.FindCustomerByUid(questData.GetCompanion(questerIndex));
						}
						if(_hero != null) {
							questInfo.AddQuester(_hero);
						}
					}
				}
				return _hero;
			}
			// The comparison goes through the getter, which may resolve and register a hero first.
			// A hero already in the slot is removed from questInfo; a new hero is added to
			// questInfo only when the slot was empty, which is the path OnRemoveHero followed by a
			// new pick takes.
			set {
				if(hero != value) {
					Customer oldHero = _hero;
					_hero = value;
					if(oldHero != null) {
						questInfo.RemoveQuester(oldHero);
					}
					else {
						questInfo.AddQuester(_hero);
					}
				}
			}
		}

		bool isPartyAlive {
			get {
				if(quest != null) {
					foreach(HeroStatus status in quest.Status) {
						if(!status.alive) {
							return false;
						}
					}
				}
				return true;
			}
		}

		// Unity lifecycle methods.
		protected override void Start() {
			base.Start();
			// Set before the first UpdateUI so UpdateAdventure already hides locked slots that are
			// not next in line.
			hasBeenInitialized = true;

			// Start from a hidden lock and empty unlock text; UpdateAdventure turns them on again
			// when needed.
			lockedSection.gameObject.SetActive(false);
			leaderLevelUnlockText.text = string.Empty;

			heroSelectionButton.onClick.AddListener(OnSelectHero);
			heroDetailButton.onLongPressStart += OnDetail;
			heroRemoveButton.onClick.AddListener(OnRemoveHero);

			bubbleLongPress.onLongPressStart += OnHoldBubble;
			// The long-press timer appears only while the user can enter the trade house.
			bubbleLongPress.canShowTimer += Game.instance.user.CanGoInTradeHouse;

			// The tap handler is added only in quest mode; OnDestroy removes it under the same
			// test, so questData must not change mode in between.
			if(questData != null) {
				bubbleButton.onClick.AddListener(OnQuestItem);
			}

			// Extra PvE subscriptions, removed in OnDestroy under the same pveInfo check.
			if(pveInfo != null) {
				Game.instance.user.City.pveItem.onChange += OnCityPveItemChange;
				pveInfo.onDifficultyChange += OnPveModeChange;
			}

			UpdateUI();
		}

		protected override void OnEnable() {
			base.OnEnable();

			UpdateUI();
		}

		protected override void OnDestroy() {
			base.OnDestroy();

			// Detaches the pending async load so a late result does not reach this destroyed
			// widget.
			UnloadBody();

			heroSelectionButton.onClick.RemoveListener(OnSelectHero);
			heroDetailButton.onLongPressStart -= OnDetail;
			heroRemoveButton.onClick.RemoveListener(OnRemoveHero);

			bubbleLongPress.onLongPressStart -= OnHoldBubble;
			bubbleLongPress.canShowTimer -= Game.instance.user.CanGoInTradeHouse;

			if(questData != null) {
				bubbleButton.onClick.RemoveListener(OnQuestItem);
			}

			if(pveInfo != null) {
				Game.instance.user.City.pveItem.onChange -= OnCityPveItemChange;
				pveInfo.onDifficultyChange -= OnPveModeChange;
			}

			// Done last because the checks above read questData and pveInfo through data; clearing
			// data unhooks the QuestInfo and modifier handlers via the setter.
			data = null;
		}

		private void OnCityPveItemChange(object sender, CallbackArg arg)
		{
			UpdateUI();
		}

		private void OnPveModeChange()
		{
			UpdateUI();
		}

		// Private methods.

		protected override void OnUpdateUI() {
			// The widget re-enables itself here; UpdateAdventure or UpdateQuest may hide it again,
			// so the mode-specific pass must run before UpdateCommon.
			if(data != null) {
				gameObject.SetActive(true);
				if(adventureData != null || pveInfo != null) {
					UpdateAdventure();
				}
				else if(questData != null) {
					UpdateQuest();
				}
				UpdateCommon();

				// Only show quest rewards for heroes selected in the initial TopGearFtueSequence.
				if (adventureData != null && !string.IsNullOrEmpty( Game.instance.user.ForceSelectQuestReward )
					&& !string.IsNullOrEmpty( Game.instance.user.ForceSelectHero ) )
				{
					// rewardData is dereferenced without a check, so every adventure reached here
					// needs reward data; only the matching reward leaves the pick button usable.
					AdventureRewardData rewardData = Game.instance.user.FindAdventureRewardData((string)adventureData.uid);
					bool shouldShowReward = (string)rewardData.uid == Game.instance.user.ForceSelectQuestReward;
					heroSelectionButton.interactable = shouldShowReward;
				}
			}
		}

		void OnBossChange() {
			UpdateUI();
		}

		void OnQuestersChange() {
			UpdateUI();
		}

		void OnAdventureFloorChange(object sender, CallbackArg e) {
			UpdateUI();
		}

		void OnModifierChange(object sender, CallbackArg e) {
			UpdateUI();
		}

		/// <summary>
		/// Opens the hero picker in leader or follower mode; heroes already in this party are
		/// excluded, and PvE context wins over adventure context. OnHeroSelected removes the
		/// subscription made here.
		/// </summary>
		void OnSelectHero() {
			ViewHeroes view = Game.instance.views.ViewCreate<ViewHeroes>();
			view.mode = questerIndex == 0 ? HeroControl.Mode.LeaderSelector : HeroControl.Mode.FollowerSelector;
			view.onHeroSelected += OnHeroSelected;
			// exclude heroes in the current quest from the list.
			view.excludedHeroes = questInfo.questers.Select(x => (string)x.Uid).ToList();
			if(pveInfo != null)
			{
				view.contextObject = pveInfo;
			} 
			else if(adventureData != null) {
				view.contextObject = adventureData;
			}
			view.ViewShow();
		}

		/// <summary>
		/// Unsubscribes before closing the picker so this slot does not react to a later picker;
		/// the assignment then goes through the hero setter.
		/// </summary>
		void OnHeroSelected(HeroCardControl.CardInfo cardInfo) {
			Customer tmpHero = cardInfo.data as Customer;

			// play sound effect
			Game.instance.soundManager.PlaySound(eSoundId.eSFX_TavernHeroSelect );

			ViewHeroes view = Game.instance.views.GetView<ViewHeroes>();
			view.onHeroSelected -= OnHeroSelected;
			WindowManager.instance.RemoveCurrentFullScreenWindow();

			hero = tmpHero;
		}

		/// <summary>
		/// Quest mode does not clear the slot: for an unlocked hero whose last quest has ended, it
		/// refreshes and tries to fit the required item. Adventure/PvE mode empties the slot.
		/// </summary>
		void OnRemoveHero() {
			if(questData != null && hero != null) {
				if(!hero.isLocked) {
					// changing heroes in quest
					// cannot reuse unless the previous quest is complete.
					if(hero.QuestAt >= 0 && hero.LocalNextQuestAt <= DateTime.Now) {
						UpdateUI();
						OnQuestItem();
					}
				}
				else {
					string message = Game.instance.text.GetText("hero_not_unlocked", true);
					Game.instance.infoPanel.PushMessage(message, InfoPanel.MessageType.Error);
				}
			}
			else if(adventureData != null || pveInfo != null) {
				//changing heroes in adventure
				if(hero != null) {
					if(isLeader) {
						// Changing the leader changes every quester
						Utils.Fire(questInfo.onQuestLeaderChange);
					}
					hero = null;
				}
			}
		}
		private void OnDetail() {
			if(hero != null) {
				if(questData != null)
				{
					// In quest mode a long press on a hero missing the required item opens the
					// trade offer instead of details; OnPointerUp(null) ends the held state by
					// hand.
					if(!hero.HasRequiredItem(hero.GetRequiredItem(questData).Key, hero.GetRequiredItem(questData).Value) && !hero.isLocked)
					{
						/*Hero doesn't have the item for the quest, show the exchange option instead*/
						OnHoldBubble();
						heroDetailButton.OnPointerUp(null);
						return;
					}
				}
				if(!hero.isLocked) {
					// play sound effect
					Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen );
					ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
					view.hero = hero;
					view.ViewShow();
				}
				else {
					string message = Game.instance.text.GetText("hero_not_unlocked", true);
					Game.instance.infoPanel.PushMessage(message, InfoPanel.MessageType.Error);
				}
			}
		}

		/// <summary>
		/// Fired when the leader is removed; all companions lose their heroes because slot limits
		/// come from the leader.
		/// </summary>
		void OnQuestLeaderChange() {
			hero = null;
		}

		/// <summary>
		/// Needs a hero with a required item: it opens an empty trade confirmation, then requests
		/// the offer from the server, which fills the popup in OnGetTradeItem.
		/// </summary>
		void OnHoldBubble() {
			if(hero != null && hero.isLocked) {
				string message = Game.instance.text.GetText("hero_not_unlocked", true);
				Game.instance.infoPanel.PushMessage(message, InfoPanel.MessageType.Error);
				return;
			}

			if(Game.instance.user.CanGoInTradeHouse()) {
				_tradeConfirm = Control.Clone(WindowManager.instance.PopupsControls.tradeConfirmationPrefab, false);
				// Confirming the trade closes the popup and plays the equip sound.
				_tradeConfirm.onAction += () => {
					WindowManager.instance.RemovePopupWindow();
					// play sound effect
					Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip);
				};
				WindowManager.instance.SetPopupWindow(_tradeConfirm);
				KeyValuePair<string, long> reqItems = hero.GetRequiredItem(questData);
				// The listener is added before the request goes out so the reply cannot be missed.
				Game.instance.serverEventDispatcher.AddListener<GetTradeItemEvent>(OnGetTradeItem);
				Game.instance.ServerSend(new object[] {
					"command", "GetTradeItem",
					"itemUid", reqItems.Key,
					"itemQuality", reqItems.Value,
					"tradeType", "offer"
				});
				// Button UI depends on emu, so manually exit out of the holding state
				bubbleLongPress.OnPointerUp(null);
			}
		}

		/// <summary>
		/// Handles one reply per request: the listener is removed at once, the payload dictionary
		/// becomes a TradeItemData, and the popup switches to offer mode with OnTradeExit attached.
		/// </summary>
		void OnGetTradeItem(object sender, NetworkEventDispatcher.EventArgs args) {
			if(_tradeConfirm == null) {
				return;
			}
			Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(OnGetTradeItem);
			Dictionary<string, object> data = (args.evt as GetTradeItemEvent).item;
			TradeItemData tData = new TradeItemData();
			tData.UpdateFrom(data);

			_tradeConfirm.tradeMode = TradeControl.Mode.Offer;
			_tradeConfirm.data = tData;
			_tradeConfirm.onExit += OnTradeExit;
		}

		/// <summary>
		/// After a trade that changed something, OnQuestItem retries fitting the required item to
		/// the hero.
		/// </summary>
		void OnTradeExit(bool hasChanged) {
			if(hasChanged) {
				OnQuestItem();
			}
			_tradeConfirm.onExit -= OnTradeExit;
		}

		void EquipWithTrade(TradeItemData tData) {
			// Bring up TradeConfirmation in equip mode
			TradeConfirmation tc = Control.Clone(WindowManager.instance.PopupsControls.tradeConfirmationPrefab, false);
			tc.data = tData;
			tc.onAction += () => {
				WindowManager.instance.RemovePopupWindow();
				WindowManager.instance.RemoveCurrentFullScreenWindow();
				ViewInventory vInventory = Game.instance.views.GetView<ViewInventory>();
				vInventory.onTradeItemDataSelected -= EquipWithTrade;

				// play sound effect
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip );

				if(hero.HasEquipedType(tData.ItemData.type)) {
					Game.instance.ServerSend(new object[] {
						"command", "UnequipHero",
						"hero", hero.Uid,
						"equip", tData.ItemData.type
					});
				}
				Game.instance.ServerSend(new object[] {
					"command", "EquipHero",
					"hero", hero.Uid,
					"item", tData.ItemUid,
					"quality", tData.Quality
				});
			};
			WindowManager.instance.SetPopupWindow(tc);
		}

		/// <summary>
		/// Requires a hero and questData, since the required item is read before the check. Order
		/// of fallbacks: equip a copy from inventory, replacing whatever fills that slot; else
		/// report a busy hero; else offer items worn by other idle heroes; else say it is out of
		/// stock.
		/// </summary>
		void OnQuestItem() {
			KeyValuePair<string, long> reqItems = hero.GetRequiredItem(questData);
			if(questData != null && !hero.HasRequiredItem(reqItems.Key, reqItems.Value) && !hero.isLocked) {
				InventoryItemProxy iip = Game.instance.user.FindInventoryItemProxy(reqItems.Key, reqItems.Value, 1);
				if(iip != null && iip.Quantity > 0) {
					//equip hero with item
					string itemTypeToUnequip = GetUnequipType(iip.InventoryItem.itemData.type);
					if(hero.HasEquipedType(itemTypeToUnequip)) {
						// Replacing broken gear asks for confirmation first; the unequip and equip
						// requests go out only from the confirm action.
						if(hero.HasBrokenEquipmentByType(itemTypeToUnequip)) {
							// broken popup
							var desc = Game.instance.text.GetText("broken_item_confirmation_middle", true);
							var comfirmText = Game.instance.text.GetText("confirm", true);
							PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("broken_items_top", true),
								desc ,
								comfirmText, string.Empty, 
								delegate (){
									// Unequip is sent before equip, so the slot is emptied before
									// the new item goes in.
									Game.instance.ServerSend(new object[] {
										"command", "UnequipHero",
										"hero", hero.Uid,
										"equip", itemTypeToUnequip
									});
									Game.instance.ServerSend(new object[] {
										"command", "EquipHero",
										"hero", hero.Uid,
										"item", iip.Uid,
										"quality", iip.Quality
									});
									// play sound effect
									Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip );
								}, null, false,true, false, null);
						}
						else {
							// unequip current item first
							Game.instance.ServerSend(new object[] {
								"command", "UnequipHero",
								"hero", hero.Uid,
								"equip", itemTypeToUnequip
							});
							Game.instance.ServerSend(new object[] {
								"command", "EquipHero",
								"hero", hero.Uid,
								"item", iip.Uid,
								"quality", iip.Quality
							});
							// play sound effect
							Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip );
						}
					}
					else {
						// equip item since hero does not have item already equipped
						Game.instance.ServerSend(new object[] {
							"command", "EquipHero",
							"hero", hero.Uid,
							"item", iip.Uid,
							"quality", iip.Quality
						});
						// play sound effect
						Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip );
					}
				}
				else {
					if(hero.IsBusy) {
						string busyMessage = Game.instance.text.GetText("hero_busy", true);
						Game.instance.infoPanel.PushMessage(string.Format(busyMessage, hero.data.name), InfoPanel.MessageType.Error);
						return;
					}
					//find equipped items that are available that match the required item and exchange it with quest hero
					ItemData itemData = Game.instance.data.FindItem(reqItems.Key);
					List<CustomerItem> equippedItems = new List<CustomerItem>();
					// Keeps idle heroes' items of the exact required item at or above the required
					// quality; with required quality 2, copies at 1 and 3 leave only the 3.
					foreach(CustomerItem itemSlotPair in Game.instance.user.GenerateHeroItemsList(itemData.type)) {
						//only accept items that are not busy
						if(!itemSlotPair.hero.IsBusy && itemSlotPair.iip.ItemData == itemData && itemSlotPair.iip.Quality >= reqItems.Value){
							equippedItems.Add(itemSlotPair);
						}
					}
					if(equippedItems.Count > 0) {
						ShowExchangePopup(equippedItems);
					}
					else {
						ItemData itemDataTmp = Game.instance.data.FindItem(reqItems.Key);
						string itemName = InventoryItem.GetItemName(itemDataTmp, reqItems.Value);
						Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_not_in_stock", true), itemName), InfoPanel.MessageType.Error);
					}
				}
			}
		}
		/// <summary>
		/// Shows the first candidate; closing without equipping drops it from the list and recurses
		/// on the rest, so the player goes through candidates one by one until one is accepted or
		/// none remain. The list passed in is changed.
		/// </summary>
		void ShowExchangePopup(List<CustomerItem> items) {
			bool isExchanging = false;
			CustomerItem itemToShow = items[0];
			ItemExchangeData eData = new ItemExchangeData(itemToShow.hero, hero, itemToShow.iip, itemToShow.isInPvpSlot);
			AlertPopupControl.Config config = new AlertPopupControl.Config();
			config.isFullscreen = false;
			config.ignoreBlur = true;
			config.topImage = string.Empty;
			config.title = Game.instance.text.GetText("item_exchange_title", true);
			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("equip", true);
			config.button1.action = () => {
				// Marks acceptance so the onExit handler below does not move on to the next
				// candidate.
				isExchanging = true;
				// play sound effect
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip );
				// Frees the receiving hero's slot if it is used, takes the item from the donor
				// through the PvP or normal unequip, then equips it on this slot's hero.
				string unequipType = GetUnequipType(eData.iip.ItemData.type);
				if(hero.HasEquipedType(unequipType)) {
					Game.instance.ServerSend(new object[] {
						"command", "UnequipHero",
						"hero", eData.toHero.Uid,
						"equip", unequipType
					});
				}
				if(eData.isFromPvpSet) {
					Game.instance.ServerSend(new object[] {
						"command", "UnequipPvpHero",
						"hero", eData.fromHero.Uid,
						"equip", unequipType
					});
				}
				else {
					Game.instance.ServerSend(new object[] {
						"command", "UnequipHero",
						"hero", eData.fromHero.Uid,
						"equip", unequipType
					});
				}

				Game.instance.ServerSend(new object[] {
					"command", "EquipHero",
					"hero", hero.Uid,
					"item", eData.iip.Uid,
					"quality", eData.iip.Quality
				});
			};
			config.button2 = new AlertPopupControl.Button();
			config.button2.mode = AlertPopupControl.Button.Mode.Negative;
			config.button2.text = Game.instance.text.GetText("cancel", true);
			config.onExit = () => {
				if(!isExchanging) {
					items.Remove(itemToShow);
					if(items.Count > 0) {
						ShowExchangePopup(items);
					}
				}
			};
			config.prefab = itemExchangePrefab;
			config.prefabData = eData;
			AlertPopupControl.Show(config);
		}

		/// <summary>
		/// Unlocked slots show either the hero card with its XP bar or an add button labeled for
		/// leader or companion. Locked slots hide the hero UI; only the first locked one stays
		/// visible with its unlock level.
		/// </summary>
		void UpdateAdventure() {
			if(!isLocked) {
				lockedSection.gameObject.SetActive(false);

				if(hero != null) {
					heroDetailButton.roundTimerImageName = "icon_widget_hold_info.$ns";

					// Adventure and PvE bubbles show the survival icon only, with no item actions.
					bubbleLongPress.enabled = false;
					bubbleButton.enabled = false;

					heroSelectionButton.gameObject.SetActive(false);
					heroSection.gameObject.SetActive(true);

					if(!_isBodyLoaded) {
						LoadBody(hero.data.miniAsset + "Card", false);
					}

					UpdateAdventureXP();
				}
				else {
					UnloadBody();
					Utils.DestroyChildren(heroPrefabHolder);
					heroSelectionButton.gameObject.SetActive(true);
					if(isLeader) {
						heroSelectionButton.text = Game.instance.text.GetText("add_leader", true);
					}
					else {
						heroSelectionButton.text = Game.instance.text.GetText("add_hero", true);
					}

					heroSection.gameObject.SetActive(false);
					_isBodyLoaded = false;
				}
			}
			// hero is locked
			else {
				// With maximumQuestCompanions 2, slot 3 is the one showing the lock; later slots
				// fall to the hide branch.
				if(questInfo.questers.Count > 0 && questerIndex == questInfo.questers[0].maximumQuestCompanions + 1) {
					lockedSection.gameObject.SetActive(true);
					int missionRequired = 0;
					// The leader's bonus companions shift which unlock level applies: slot 3 with
					// 1 bonus companion gives 2, so companion2Level is shown. Values outside 1 to
					// 5 leave missionRequired at 0.
					long includedIndex = questerIndex - (int)questInfo.questers[0].leaderPowers.companions;
					if(includedIndex >= 1 && includedIndex <= 5)
					{
						switch( (int)(includedIndex - 1) ) 
						{
						case 0:
							missionRequired = Game.instance.data.Constants.companion1Level;
							break;
						case 1:
							missionRequired = Game.instance.data.Constants.companion2Level;
							break;
						case 2:
							missionRequired = Game.instance.data.Constants.companion3Level;
							break;
						case 3:
							missionRequired = Game.instance.data.Constants.companion4Level;
							break;
						case 4:
							missionRequired = Game.instance.data.Constants.companion5Level;
							// NOTE: if its higher, which means its never going to be true, hide the container
							if(missionRequired > Game.instance.data.Constants.maximumHeroLevel)
							{
								gameObject.SetActive(false);
							}
							break;
						}
					}

					// For a zero level the text keeps what it had, which Start cleared.
					if(missionRequired > 0)
					{
						leaderLevelUnlockText.text = string.Format("{0} {1}", Utils.FormatTitle(Game.instance.text.GetText("level", true)), Utils.FormatNumber(missionRequired) );
					}
				}
				else if(hasBeenInitialized) {
					// hide if hero is locked and not the next hero in line to be unlocked,
					// also don't hide if we aren't finished with start()
					gameObject.SetActive(false);
				}
				heroSection.gameObject.SetActive(false);
				heroSelectionButton.gameObject.SetActive(false);
				Utils.DestroyChildren(heroPrefabHolder);
			}
		}

		LoadingReference _bodyReference;
		MeshRenderer _bodyMeshRenderer;
		bool _saturateBody = false;

		/// <summary>
		/// A request for the card already loaded or loading is ignored; a different card unloads
		/// the old one first. The saturate flag is kept for OnLoadBody.
		/// </summary>
		void LoadBody(string name, bool saturate) {
			if(_bodyReference != null) {
				if(_bodyReference.name != name) {
					UnloadBody();
				}
				else {
					return;
				}
			}

			_saturateBody = saturate;
			_bodyReference = new LoadingReference();
			_bodyReference.OnAsyncResult += OnLoadBody;
			_bodyReference.LoadAsync(name, typeof(GameObject));
		}

		/// <summary>
		/// The handler is detached first so each load reports once; on success the card is parented
		/// under heroPrefabHolder, and a saturate request adds a SpineSaturateMaterialChanger to
		/// its first MeshRenderer.
		/// </summary>
		void OnLoadBody(LoadResult result) {
			_bodyReference.OnAsyncResult -= OnLoadBody;
			if(result == LoadResult.Succeeded) {
				GameObject instance = _bodyReference.Instanciate<GameObject>();
				if(instance != null) {
					instance.transform.SetParent(heroPrefabHolder.transform, false);
					if(_saturateBody) {
						_bodyMeshRenderer = instance.GetComponentInChildren<MeshRenderer>();
						if(_bodyMeshRenderer != null) {
							_bodyMeshRenderer.gameObject.AddComponent<SpineSaturateMaterialChanger>();
						}
					}
				}
			}

			_isBodyLoaded = true;
		}

		/// <summary>
		/// Drops the loading reference without touching instances already parented; callers that
		/// clear the card also call Utils.DestroyChildren.
		/// </summary>
		void UnloadBody() {
			if(_bodyReference != null) {
				_bodyReference.OnAsyncResult -= OnLoadBody;
				_bodyReference.Unload();
				_bodyReference = null;
			}
		}

		/// <summary>
		/// Works out the survival ratio behind the bubble icon. Adventure score is raised to
		/// questDifficultyPower, times 100, times the difficulty multiplier (1 if there is no
		/// status), then rounded; PvE uses recommendedPower as it is.
		/// </summary>
		private void UpdateAdventureXP() {
			if(hero != null) {
				Customer.Powers compiledPowers = questInfo.compiledPowers.heroes.SingleOrDefault(x => x.heroUid == (string)hero.Uid);

				Customer.HeroPowerInfo heroPowerInfo = hero.GetHeroPowerInfo(compiledPowers);

				AdventureStatus adventureStatus = null;
				if(adventureData != null) {
					adventureStatus = Game.instance.user.FindAdventureStatusByUid(adventureData.uid);
				}
				double adventureStatusMultiplier = adventureStatus != null? adventureStatus.GetDifficultyMultiplier(questInfo.isBoss) : 1;

				double adventureScore = 0;

				if(adventureData != null) {
					adventureScore = Quest.GetAdventureScore(adventureData);
					adventureScore = Math.Pow(adventureScore, Game.instance.data.Constants.questDifficultyPower);
					adventureScore *= 100;
					adventureScore *= adventureStatusMultiplier;
					adventureScore = adventureScore.roundToNiceNumber();
				}
				else if(pveInfo != null)
				{
					adventureScore = pveInfo.recommendedPower;
				}

				double heroPower = heroPowerInfo.power;

				// Party bonus: party_survival 0.1 with 4 questers scales power by 1.3, so 1000
				// becomes 1300.
				heroPower *= 1 + (compiledPowers.party_survival * (questInfo.questers.Count - 1));
				// Ratio is (power / score) squared times questEvenSurvivalRate; 800 against 1000
				// with rate 1 gives 0.64, which is icon c. A score of 0 with positive power gives
				// infinity, which is icon a.
				heroPower = Math.Pow(heroPower / adventureScore, 2) * Game.instance.data.Constants.questEvenSurvivalRate;

				bubbleImage.gameObject.SetActive(true);
				// Play new bubble animation for Adventures based on prototype
				bubbleAnimator.SetTrigger("stop");

				if(heroPower >= 0.9) {
					bubbleImage.LoadAsync("icon_emo_a");
				}
				else if(heroPower >= 0.75) {
					bubbleImage.LoadAsync("icon_emo_b");
				}
				else if(heroPower >= 0.5) {
					bubbleImage.LoadAsync("icon_emo_c");
				}
				else {
					bubbleImage.LoadAsync("icon_emo_d");
				}

				if(hero.Level >= hero.maxLevel) {
					//need to prevent this triggering for single pve quests, as it won't process results for this
					UpdateMaxLevelSlider(true, 0);
				}
				else {
					// Preview XP comes from the adventure when one is set, otherwise from the PvE
					// data.
					UpdateMaxLevelSlider(false, adventureData != null ? Quest.GetAdventureXp(adventureData, questInfo.isBoss ) : Quest.GetPveXp( pveInfo ) );
				}
			}
		}

		/// <summary>
		/// In quest mode the card is drawn desaturated while the hero is locked, has never quested
		/// (QuestAt below 0) or is still waiting on LocalNextQuestAt. Once the hero is free again
		/// the changer is removed to restore colour. An empty slot hides the whole widget.
		/// </summary>
		void UpdateQuest() {
			if(hero != null) {
				heroSelectionButton.gameObject.SetActive(false);
				heroSection.gameObject.SetActive(true);

				// If we haven't instantiated a body yet, do so now. NOTE: it is possible to have a _body reference
				// without a child because the asset may not have loaded when this was first triggered (and since
				// we're done at this point, the load was completed in another iteration of this function).
				if(heroPrefabHolder.childCount == 0 && _bodyReference == null) {
					LoadBody(hero.data.miniAsset + "Card", hero.isLocked || hero.QuestAt < 0 || hero.LocalNextQuestAt > DateTime.Now);
				}

				// otherwise, adjust the saturation based on quest active status.
				else if(_bodyReference != null && _saturateBody && !hero.isLocked && hero.QuestAt >= 0 && hero.LocalNextQuestAt <= DateTime.Now) {
					_saturateBody = false;

					if(_bodyMeshRenderer != null) {
						var changer = _bodyMeshRenderer.GetComponent<SpineSaturateMaterialChanger>();
						Game.Destroy(changer);
					}
				}

				UpdateQuestXP();
				UpdateQuestItem();
			}
			// our hero is a dud.
			else {
				UnloadBody();
				Utils.DestroyChildren(heroPrefabHolder);
				gameObject.SetActive(false);
			}
		}


		/// <summary>
		/// Same survival ratio as UpdateAdventureXP, but the score comes from the quest, with no
		/// difficulty multiplier, and the bubble is reset to white.
		/// </summary>
		void UpdateQuestXP() {
			Customer.Powers compiledPowers = questInfo.compiledPowers.heroes.SingleOrDefault(x => x.heroUid == (string)hero.Uid);

			Customer.HeroPowerInfo heroPowerInfo = hero.GetHeroPowerInfo(compiledPowers);

			// difficulty
			double difficulty = Quest.GetQuestScore(questInfo.questData);
			difficulty = Math.Pow(difficulty, Game.instance.data.Constants.questDifficultyPower);
			difficulty *= 100;
			difficulty = difficulty.roundToNiceNumber();

			double heroPower = heroPowerInfo.power;

			heroPower *= 1 + (compiledPowers.party_survival * (questInfo.questers.Count - 1));
			heroPower = Math.Pow(heroPower / difficulty, 2) * Game.instance.data.Constants.questEvenSurvivalRate;

			bubbleImage.gameObject.SetActive(true);
			bubble.color = Color.white;
			if(heroPower >= 0.9) {
				bubbleImage.LoadAsync("icon_emo_a");
			}
			else if(heroPower >= 0.75) {
				bubbleImage.LoadAsync("icon_emo_b");
			}
			else if(heroPower >= 0.5) {
				bubbleImage.LoadAsync("icon_emo_c");
			}
			else {
				bubbleImage.LoadAsync("icon_emo_d");
			}

			if(hero.Level >= hero.maxLevel) {
				UpdateMaxLevelSlider(true, 0);
			}
			else {

				UpdateMaxLevelSlider(false, Quest.GetQuestXp(questData));
			}
		}

		/// <summary>
		/// At max level the bar is full and gray and the preview is zeroed. Otherwise with
		/// nextLevelXp 500, XP 200 and a reward of 150, the sliders read 200/500 and 350/500;
		/// Unity's Slider clamps a preview above 500.
		/// </summary>
		void UpdateMaxLevelSlider(bool isMax, float xp) {
			if(isMax){
				// Set the slider range from 0 to 1. 1 fills the progress bar 100%
				heroCurrentLevel.minValue = 0;
				heroCurrentLevel.maxValue = 1;
				heroCurrentLevel.value = 1;
				levelFill.sprite = Game.instance.assets.GetTexture("meter_fill_gray");
				heroNextLevel.value = 0;
			}
			else {
				heroCurrentLevel.minValue = 0;
				heroCurrentLevel.maxValue = hero.nextLevelXp;
				heroCurrentLevel.value = (long)hero.Xp;
				heroNextLevel.minValue = 0;
				heroNextLevel.maxValue = hero.nextLevelXp;
				heroNextLevel.value = (long)hero.Xp + xp;
				levelFill.sprite = Game.instance.assets.GetTexture("meter_fill_green");
			}
		}

		/// <summary>
		/// Three states: no required item leaves the bubble off; a missing item shows it in the
		/// bubble (red when none is in inventory) with the trade timer icon; a held item shows the
		/// bubble only once all questers are ready.
		/// </summary>
		void UpdateQuestItem() {
			KeyValuePair<string, long> itemPair = hero.GetRequiredItem(questData);
			string itemId = itemPair.Key;
			long itemQuality = itemPair.Value;
			if(!string.IsNullOrEmpty(itemId)) {
				if(!hero.HasRequiredItem(itemId, itemQuality)) {
					heroDetailButton.roundTimerImageName = "icon_trade";
					bubbleButton.enabled = true;
					bubbleLongPress.enabled = true;
					if(Game.instance.data.Items.ContainsKey(itemId)) {
						// A slot missing its item clears the ready state of the whole party.
						questInfo.ResetAllQuestersReady();
						bubbleButton.gameObject.gameObject.SetActive(true);
						bubble.gameObject.SetActive(true);
						bubbleImage.gameObject.SetActive(false);
						questItemContent.gameObject.SetActive(true);
						if(itemControl == null) {
							questItemContent.gameObject.SetActive(true);
							itemControl = Control.Clone(itemPrefab);
							itemControl.size = ItemControl.Size.Small;
							itemControl.SetParent(questItemContent);
						}
						itemControl.gameObject.SetActive(true);
						itemControl.quality = (int)itemQuality;
						itemControl.data = Game.instance.data.FindItem(itemId);
						InventoryItemProxy iip = Game.instance.user.FindInventoryItemProxy(itemId, itemQuality, 1);
						if(iip == null) {
							bubble.color = bubbleRed;
							bubbleAnimator.SetTrigger("stop");
						}
						else {
							bubble.color = Color.white;
							bubbleAnimator.SetTrigger("idle");
						}
					}
				}
				else {
					heroDetailButton.roundTimerImageName = "icon_widget_hold_info.$ns";
					bubbleButton.enabled = false;
					bubbleLongPress.enabled = false;

					if(questInfo.AllQuestersReady()) {
						questItemContent.gameObject.SetActive(false);
						bubbleButton.gameObject.SetActive(true);
						bubble.gameObject.SetActive(true);
						bubbleAnimator.SetTrigger("stop");
					}
					else {
						questItemContent.gameObject.SetActive(false);
						bubbleButton.gameObject.SetActive(false);
						bubble.gameObject.SetActive(false);
					}
				}
			}
			else {
				heroDetailButton.roundTimerImageName = "icon_widget_hold_info.$ns";
				questItemContent.gameObject.SetActive(false);
				bubbleButton.enabled = false;
				bubbleLongPress.enabled = false;
			}
		}

		/// <summary>
		/// The shown power includes the party bonus and is floored: 1234.7 times 1.2 is 1481.64,
		/// shown as 1481. A boost modifier of at least 0.25 takes the boosted material before any
		/// set bonus.
		/// </summary>
		void UpdateCommon() {
			heroRemoveButton.gameObject.SetActive(hero != null);
			heroStatusContent.gameObject.SetActive(hero != null);
			if(hero != null) {
				Customer.Powers compiledPowers = questInfo.compiledPowers.heroes.SingleOrDefault(x => x.heroUid == (string)hero.Uid);
				Customer.HeroPowerInfo heroPowerInfo = hero.GetHeroPowerInfo(compiledPowers);
				double power = heroPowerInfo.power * (1 + (compiledPowers.party_survival * (questInfo.questers.Count - 1)));
				power = Math.Floor(power);
				heroStatusText.text = Utils.FormatNumber((long)power);
				if(heroPowerInfo.boostModifier >= 0.25) {
					heroStatusText.fontSharedMaterial = boostedScoreMaterial;
				} else if(heroPowerInfo.equipSetPower > 0) {
					heroStatusText.fontSharedMaterial = setBonusScoreMaterial;
				} else {
					heroStatusText.fontSharedMaterial = unboostedScoreMaterial;
				}
			}
		}



		/// <summary>
		/// Only the first character of the item type decides the slot code; 's' and 'x' share one,
		/// any other letter gives null, and an empty type string throws IndexOutOfRangeException.
		/// </summary>
		private string GetUnequipType(string type) {
			switch (type [0]) {
			case 'w':
				return "wp";
			case 'a':
				return "bd";
			case 'h':
				return "ht";
			case 'g':
				return "gv";
			case 'b':
				return "bt";
			case 'u':
				return "us";
			case 's':
			case 'x':
				return "jw";
			default:
				return null;
			}
		}
	}
}
