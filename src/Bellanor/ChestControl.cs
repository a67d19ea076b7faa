/*
 * Drives a chest room screen where the player picks a chest or bag from their inventory, sees its
 * possible prizes and opens it through the server. The scheduler ticks a finite state machine that
 * moves Init to SpawnChest to Idle, then on request through BuyChest, OpenChestAnim,
 * OpenChestPopup and OpenChestReset back to SpawnChest. Button handlers never change state
 * themselves: they set inventoryChest, _currentChestIndex and the _buyChest or _changeChest flags,
 * and the Idle state reads those flags on its next update. While idle, a nested machine cycles a
 * single preview ItemControl through the chest's shuffled loot lists every few seconds.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using Event = Bellanor.NetworkEventDispatcher.EventArgs;
using Priority = Bellanor.Scheduler.Priority;
using TMPro;

namespace Bellanor
{
    /// <summary>
    /// Screen controller; the per-chest arrays below are parallel, so slot i of each refers to
    /// Game.instance.data.Chests[i] and must be at least as long as chestsButtons.
    /// </summary>
    public class ChestControl : Control
    {
        public ButtonController exitButton;
        public TextMeshProUGUI gemsText;
        public ButtonController gemsButton;
        public Image gemImage;
        public RectTransform gemsButtonPanel;
        public TextMeshProUGUI openChestText;
        public TextMeshProUGUI bannerTitleText;
        public TextMeshProUGUI bannerChestTypeText;
		/// <summary>
		/// Glow per chest button; saturation 0 marks an owned chest and -1 one with zero quantity.
		/// </summary>
		public UIGlow[] chestsGlow;
        public ButtonToggleController[] chestsButtons;
        public TextMeshProUGUI[] chestsQuantity;
        /// <summary>
        /// Key badges cover only the last keyIcons.Length chests, as mapped in UpdateKeyIcons.
        /// </summary>
        public Image[] keyIcons;
        public RectTransform chestsButtonsPanel;
        public ItemControl itemPrefab;
        public ChestCamera chestCamera { get; set; }
        private InventoryItemProxy m_inventoryChest;
        /// <summary>
        /// The chest currently shown; every state and most handlers read this, and several
        /// dereference it without a null check.
        /// </summary>
        public InventoryItemProxy inventoryChest
        {
            get
            {
                return m_inventoryChest;
            }
            set
            {
                m_inventoryChest = value;
                // The loot drop info button is shown only for chests whose uid does not start with
                // "bag"; a null chest hides it.
                bool active = m_inventoryChest != null ? !m_inventoryChest.Uid.StartsWith("bag") : false;
                lootDropInfoButton.gameObject.SetActive(active);
            }
        }
        public Transform spawnPoint { get; set; }
        public RectTransform potentialChestItemsContent;
        public Animation chestBubbleAnim;
        public AnimationClip bubbleIn;
        public AnimationClip bubbleOut;
        public TextMeshProUGUI possiblePrizesText;
        public TextMeshProUGUI openBagText;
        public ButtonController openBagButton;
        public ConfirmGemsPurchaseControl confirmControl;
        public GameObject confirmBubble;
        public Button clickCatcher;
        public ButtonController leftButton;
        public ButtonController rightButton;
        public ButtonController lootDropInfoButton;
        public DetailLootDropRateControl detailLootDropRateControlPrefab;
        /// <summary>
        /// Uid the preview lists were last built for, so UpdatePossibleItemsList rebuilds only when
        /// the chosen chest changes.
        /// </summary>
        private string _lastPossiblePrizeUid;
        /// <summary>
        /// Last key animation name passed to PlayKeyAnimation, used to avoid restarting the confirm
        /// animation.
        /// </summary>
        public string _lastAnimPlayed;
        public static bool isOpeningChest = false;
        public Animation keyAnim { get; set; }
        public AnimationClip keyIdle { get; set; }
        public AnimationClip keyConfirm { get; set; }
        public AnimationClip keyPurchase { get; set; }
        /// <summary>
        /// Set by DropChest, OnLeft and OnRight; consumed and cleared by ChangeChest.
        /// </summary>
        private bool _changeChest;
        /// <summary>
        /// Set when the open action is accepted; consumed and cleared by BuyChest.
        /// </summary>
        private bool _buyChest;
        /// <summary>
        /// Scans every chest slot, refreshing quantity labels, glows and button visibility, and
        /// returns the chest to show first. Priority: an owned chest with an owned key, then an
        /// owned bag, then any owned chest; later slots override earlier ones of the same rank.
        /// Example: A qty 2 no key, B qty 0, C qty 1 with key gives A, then B skipped since A is
        /// owned, then C by the key rule, so C is returned. With isInit the arrow buttons and key
        /// icons are refreshed too.
        /// </summary>
        public InventoryItemProxy GetBestChest(bool isInit = false)
        {
            // Starts from the first chest's proxy, which can be null if the user has no entry for
            // it.
            InventoryItemProxy chestBestIp = Game.instance.user.FindInventoryItemProxyByUid(Game.instance.data.Chests[0].uid);

            bool hasKey = false;
            bool hasBag = false;
            int buttonCount = 0;

            for (int i = 0; i < chestsButtons.Length; i++)
            {
                InventoryItemProxy chestIp = Game
                    .instance
                    .user
                    .FindInventoryItemProxyByUid(Game.instance.data.Chests[i].uid);

                if (chestIp != null)
                {
                    if(chestIp.Quantity > 0)
                    {
                        buttonCount++;
                    }

                    chestsQuantity[i].text = chestIp.Quantity > 0 ? "x" + chestIp.Quantity.ToString() : string.Empty;
					chestsGlow[i].saturation = chestIp.Quantity > 0 ? 0 : -1;

                    InventoryItemProxy keyIp = Game
                        .instance
                        .user
                        .FindInventoryItemProxyByUid("key_" + Game.instance.data.Chests[i].uid);

                    // A keyed owned chest always takes over, even from a bag chosen earlier; a bag
                    // only wins while no keyed chest was found, and a plain chest only while
                    // neither was found.
                    if (chestIp.Quantity > 0 && keyIp != null && keyIp.Quantity > 0)
                    {
                        hasKey = true;
                        chestBestIp = chestIp;
                    }
                    else if (chestIp.Quantity > 0 && !hasKey && chestIp.Uid.StartsWith("bag"))
                    {
                        hasBag = true;
                        chestBestIp = chestIp;
                    }
                    else if (chestBestIp == null || (!hasKey && !hasBag && (chestBestIp.Quantity == 0 || chestIp.Quantity > 0)))
                    {
                        // Also replaces a best chest with zero quantity by any non-null one, so
                        // with nothing owned the last listed chest is returned.
                        chestBestIp = chestIp;
                    }

                    // Empty chests stay visible but disabled only if they cost something; empty
                    // free bags are hidden. Owned chests keep their current interactable state
                    // here.
                    if (chestIp.Quantity <= 0)
                    {
                        chestsButtons[i].interactable = false;
                        chestsButtons[i].gameObject.SetActive(chestIp.Price != 0);
                    }
                }
                else
                {
                    chestsButtons[i].gameObject.SetActive(false);
                }
            }

            // Arrows appear only when more than one chest is owned, since OnLeft and OnRight skip
            // empty ones.
            if (isInit)
            {
                leftButton.gameObject.SetActive(buttonCount > 1);
                rightButton.gameObject.SetActive(buttonCount > 1);

                UpdateKeyIcons();
            }

            return chestBestIp;
        }

        /// <summary>
        /// Index into Chests and the parallel button arrays; -1 until Init resolves the chest.
        /// </summary>
        private int _currentChestIndex = -1;
        private ChestMachine _machine;
        private Chest _chest;
        private ViewChest _view;

        // List of live chest possible items
        StaticData.ChestLootData[] _clDatas;
        StaticData.ChestLootData[] _clRecipes;
        StaticData.ChestLootData[] _clItems;
        StaticData.ChestLootData[] _clSpecialItems;

        /// <summary>
        /// Read positions into each shuffled preview list, plus _clTypeCounter choosing the list: 0
        /// recipes, 1 items, 2 special items.
        /// </summary>
        int _clRecipesIndex = 0;
        int _clItemsIndex = 0;
        int _clSpecialItemsIndex = 0;
        int _clTypeCounter = 0;

        /// <summary>
        /// True while the possible prize bubble is in or entering the shown state; the single
        /// preview control below is reused for every prize.
        /// </summary>
        bool _isPossiblePrizeItemBubbleShown = false;
        ItemControl _possiblePrizeItemControl;
        OpenChestEvent _openChestEvent;
        OpenBagEvent _openBagEvent;

        #region unity inherited methods

        /// <summary>
        /// Caches the chest view, starts the FSM at Init and hooks it to the scheduler so UpdateFsm
        /// runs every frame at Fsm priority.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            _view = Game.instance.views.GetLayout<LayoutChest>().ViewChest;
            _machine = new ChestMachine("chest", this);
            _machine.TransitionTo<Init>();

            Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Priority.Fsm);
            // These HUD counters are incremented here and decremented in OnDestroy, so each
            // instance must pair them.
            ++Game.instance.playerHud.shortMenu;
            ++Game.instance.playerHud.showGoldMode;
            gemsButton.onClick.AddListener(OnGems);
            clickCatcher.onClick.AddListener(OnGems);
            openBagButton.onClick.AddListener(OnGems);
            exitButton.onClick.AddListener(GoBack);
            leftButton.onClick.AddListener(OnLeft);
            rightButton.onClick.AddListener(OnRight);

            bannerTitleText.text = Game.instance.text.GetText("chest_room", true);
            possiblePrizesText.text = Game.instance.text.GetText("possible_prizes", true);
            lootDropInfoButton.onClick.AddListener(OnLootDropInfoButtonClicked);
        }

        /// <summary>
        /// Stops the FSM tick, unlocks the inventory HUD that BuyChest locks, undoes the HUD
        /// counters from Start and destroys the spawned chest model.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
            Game.instance.playerHud.inventoryHudControl.isLocked = false;

            --Game.instance.playerHud.shortMenu;
            --Game.instance.playerHud.showGoldMode;
            gemsButton.onClick.RemoveListener(OnGems);
            openBagButton.onClick.RemoveListener(OnGems);
            exitButton.onClick.RemoveListener(GoBack);
            Utils.DestroyChildren(spawnPoint,true);
        }

        #endregion

        #region private helper methods

        /// <summary>
        /// Updates the machine only once a state has been entered, which Start does before
        /// registering this callback.
        /// </summary>
        private void UpdateFsm() {
            if (_machine.started) {
                _machine.Update();
            }
        }

        private void OnKey()
        {
            _buyChest = true;
        }

        private void OnLootDropInfoButtonClicked()
        {
            if(inventoryChest != null)
            {
                Debug.Log("OnLootDropInfoButtonClicked: " + inventoryChest.Uid);

                DetailLootDropRateControl detailLootDropDetailControl = Clone(detailLootDropRateControlPrefab);
                detailLootDropDetailControl.SetChest(inventoryChest.Uid);

                WindowManager.instance.SetFullScreenWindow(detailLootDropDetailControl, false);
            }
        }

        /// <summary>
        /// Handler for the gems button, the click catcher and the open bag button: opens directly
        /// when no gems are needed, asks for confirmation when the player can pay, and otherwise
        /// shows the missing gems popup.
        /// </summary>
        private void OnGems()
        {
            isOpeningChest = false;

            clickCatcher.gameObject.SetActive(false);

            long chestCost = inventoryChest.Price;
            InventoryItemProxy itm = Game.instance.user.FindInventoryItemProxyByUid("key_" + inventoryChest.Uid);
            // A free chest flag, an owned matching key ("key_" plus the chest uid) or a zero price
            // skips the confirmation and payment.
            if (Game.instance.user.FreeChest || (itm != null && itm.Quantity > 0) || inventoryChest.Price == 0)
            {
                _buyChest = true;
            }
            else if (Game.instance.user.Gems >= chestCost)
            {
                // The gem cost is not deducted here; the confirm dialog's callback only sets
                // _buyChest, and BuyChest asks the server to open the chest.
                openChestText.text = Game.instance.text.GetText("confirm", true);
                confirmControl.gameObject.SetActive(true);
                PlayKeyAnimation(_view.keyConfirm.name);

                // Cancel restores the open label and idle key pose for priced chests, and clears
                // the panel for free ones.
                confirmControl
                    .Init(
                        (result) =>
                        {
                            switch (result)
                            {
                                case ConfirmGemsPurchaseControl.DialogResult.Confirm:
                                    _buyChest = true;
                                    break;
                                case ConfirmGemsPurchaseControl.DialogResult.Cancel:
                                    if(inventoryChest.Price != 0)
                                    {
                                        openChestText.text = Game.instance.text.GetText("open_chest", true);
                                        gemsButtonPanel.gameObject.SetActive(true);
                                        PlayKeyAnimation(_view.keyIdle.name);
                                    }
                                    else
                                    {
                                        openChestText.text = string.Empty;
                                        gemsButtonPanel.gameObject.SetActive(false);
                                    }
                                    break;
                            }
                        }
                    );
            }
            else
            {
                // Not enough gems: the chest stays selected and the missing gems popup is shown.
                gemsButton.gameObject.SetActive(true);
                PopupUtils.MissingGemsShow();
            }
        }

        /// <summary>
        /// Leaves the chest room for the state matching the previous layout, falling back to the
        /// workshop for any other layout.
        /// </summary>
        public void GoBack()
        {
            Game.instance.playerHud.inventoryHudControl.isLocked = false;

            ViewLayout previousLayout = Game.instance.views.previousLayout;
            if(previousLayout is LayoutWorkshop)
            {
                Game.instance.gameMachine.TransitionTo<StateWorkshop>();
            }
            else if(previousLayout is LayoutCity)
            {
                Game.instance.gameMachine.TransitionTo<StateCity>();
            }
            else if(previousLayout is LayoutTavern)
            {
                Game.instance.gameMachine.TransitionTo<StateTavern>();
            }
            else if(previousLayout is LayoutPvP)
            {
                Game.instance.gameMachine.TransitionTo<StatePvP>();
            }
            else
            {
                Game.instance.gameMachine.TransitionTo<StateWorkshop>();
            }
        }

        /// <summary>
        /// Enables or disables all chest room controls, e.g. false while a chest is being opened
        /// and true after the reward popup closes. Visibility does not depend on value: a chest
        /// button is shown when it is priced or is an owned free bag.
        /// </summary>
        private void UpdateButtonInteractable(bool value)
        {
            int buttonCount = 0;

            for (int i = 0; i < chestsButtons.Length; i++)
            {
                InventoryItemProxy chestIp = Game
                    .instance
                    .user
                    .FindInventoryItemProxyByUid(Game.instance.data.Chests[i].uid);

                if (chestIp != null && chestIp.Quantity > 0)
                {
                    buttonCount++;
                }
                
                // When enabling, only owned chests become clickable; when disabling, every button
                // is locked regardless of quantity.
                if (value)
                {
                    chestsButtons[i].interactable = chestIp != null ? chestIp.Quantity > 0 ? true : false : false;
                    chestsButtons[i].gameObject.SetActive(chestIp != null ? (chestIp.Price != 0 || (chestIp.Quantity > 0 && chestIp.Price == 0)) ? true : false : false);
                }
                else
                {
                    chestsButtons[i].interactable = false;
                    chestsButtons[i].gameObject.SetActive(chestIp != null ? (chestIp.Price != 0 || (chestIp.Quantity > 0 && chestIp.Price == 0)) ? true : false : false);
                }
            }

            // The open bag button is usable only for a free bag and only while controls are
            // enabled; UpdateOpenBagButton repeats the same rule.
            openBagButton.interactable = value ? inventoryChest.Price == 0 ? true : false : false;
            gemsButton.interactable = value;
            exitButton.interactable = value;

            // Arrow visibility uses the owned count from this scan, so it follows quantities
            // changed by the last opening.
            leftButton.gameObject.SetActive(buttonCount > 1);
            rightButton.gameObject.SetActive(buttonCount > 1);
            leftButton.interactable = value;
            rightButton.interactable = value;

            UpdateOpenBagButton(value);

            UpdateKeyIcons();
        }

        /// <summary>
        /// Shows each key badge only when the player holds at least one key for its chest.
        /// </summary>
        private void UpdateKeyIcons()
        {
            // Offset aligning badges with the last chests; for example 5 buttons and 2 badges give
            // offset 3, so badges map to Chests[3] and Chests[4].
            int index = chestsButtons.Length - keyIcons.Length;

            for (int i = 0; i < keyIcons.Length; i++)
            {
                InventoryItemProxy keyIp = Game
                    .instance
                    .user
                    .FindInventoryItemProxyByUid("key_" + Game.instance.data.Chests[i + index].uid);

                keyIcons[i].gameObject.SetActive(keyIp != null ? keyIp.Quantity > 0 : false);
            }
        }

        private void UpdateOpenBagButton(bool value)
        {
            openBagButton.interactable = value ? inventoryChest.Price == 0 ? true : false : false;
        }

        /// <summary>
        /// Plays a key animation by name but does not restart the confirm animation if it was the
        /// last one requested, so repeated confirm requests leave it playing; any other name always
        /// plays.
        /// </summary>
        private void PlayKeyAnimation(string name)
        {
            if (_view != null)
            {
                if (name != _view.keyConfirm.name || string.IsNullOrEmpty(_lastAnimPlayed) || _lastAnimPlayed != _view.keyConfirm.name)
                {
                    _view.keyAnim.Play(name);
                }

                _lastAnimPlayed = name;
            }
        }
        #endregion

        #region ChestControl methods

        /// <summary>
        /// Selects the chest at index in Chests and asks the FSM to respawn it on the next Idle
        /// update; index must be valid for Chests and the button arrays.
        /// </summary>
        public void DropChest(int index)
        {
            inventoryChest = Game.instance.user.FindInventoryItemProxyByUid(Game.instance.data.Chests[index].uid);
            _currentChestIndex = index;

			_changeChest = true;
        }

		/// <summary>
		/// Moves to the previous owned chest, wrapping to the end; the search covers every slot
		/// once, so it ends on the current one if nothing else is owned.
		/// </summary>
		void OnLeft()
		{
            int index = _currentChestIndex;

            // Example with 4 slots and current index 0: candidates are checked in the order 3, 2,
            // 1, 0.
            for (int i = 0; i < chestsButtons.Length; i++)
            {
                index--;

                // Wraps below zero to the last slot; this also handles a starting index of -1.
                if(index < 0)
                {
                    index = chestsButtons.Length - 1;
                }

                InventoryItemProxy nextChestIp = Game
                    .instance
                    .user
                    .FindInventoryItemProxyByUid(Game.instance.data.Chests[index].uid);

                if(nextChestIp != null && nextChestIp.Quantity > 0)
                {
                    inventoryChest = nextChestIp;
                    _currentChestIndex = index;

                    _changeChest = true;

                    break;
                }
            }
		}

		/// <summary>
		/// Mirror of OnLeft, stepping forward and wrapping to slot 0; with only the current chest
		/// owned it reselects it and still flags a respawn.
		/// </summary>
		void OnRight()
		{
			int index = _currentChestIndex;

			for (int i = 0; i < chestsButtons.Length; i++)
			{
				index++;

                if (index >= chestsButtons.Length)
                {
					index = 0;
				}

				InventoryItemProxy nextChestIp = Game
					.instance
					.user
                    .FindInventoryItemProxyByUid(Game.instance.data.Chests[index].uid);

				if (nextChestIp != null && nextChestIp.Quantity > 0)
				{
					inventoryChest = nextChestIp;
					_currentChestIndex = index;

					_changeChest = true;

					break;
				}
			}
		}

        /// <summary>
        /// Rebuilds the preview lists only when the chosen chest uid changes, splitting its loot
        /// into recipes, special items and regular items, each shuffled with its read position
        /// reset.
        /// </summary>
        private void UpdatePossibleItemsList()
        {
            if(_lastPossiblePrizeUid != inventoryChest.Uid)
            {
                _lastPossiblePrizeUid = inventoryChest.Uid;
                
                _clDatas = Game.instance.data.GetChestPossibleItemsList(inventoryChest.Uid).ToArray();

                List<StaticData.ChestLootData> clDataRecipesAll = new List<StaticData.ChestLootData>();
                List<StaticData.ChestLootData> clDataItemsAll = new List<StaticData.ChestLootData>();
                List<StaticData.ChestLootData> clDataSpecialItemsAll = new List<StaticData.ChestLootData>();

                // Recipes are checked first, so a recipe entry never lands in the special or
                // regular lists; entries with type "si" form the special items list.
                foreach (StaticData.ChestLootData cl in _clDatas)
                {
                    if (cl.isRecipe)
                    {
                        clDataRecipesAll.Add(cl);
                    }
                    else if (cl.iData.type == "si")
                    {
                        clDataSpecialItemsAll.Add(cl);
                    }
                    else
                    {
                        clDataItemsAll.Add(cl);
                    }
                }

                List<StaticData.ChestLootData> clDataRecipesExisting = new List<StaticData.ChestLootData>();

                // Stays true only if every recipe is already craftable by the player; one recipe
                // that is not craftable turns it false.
                bool newRecipeExists = true;

                foreach (StaticData.ChestLootData cl in clDataRecipesAll)
                {
                    InventoryItem ii = Game.instance.user.FindInventoryItemByUid(cl.iData.uid);
                    if (ii != null && ii.CanCraft)
                    {
                        clDataRecipesExisting.Add(cl);
                    }
                    else
                    {
                        newRecipeExists = false;
                    }
                }

                // When at least one recipe is still not craftable, the already craftable ones are
                // removed so the preview shows only those; if all are craftable the full list
                // stays.
                if (!newRecipeExists)
                {
                    foreach (StaticData.ChestLootData cl in clDataRecipesExisting)
                    {
                        clDataRecipesAll.Remove(cl);
                    }
                }

                // Each list is shuffled separately so the preview order differs per visit while
                // the category rotation stays fixed.
                Utils.FastShuffle(clDataRecipesAll);
                Utils.FastShuffle(clDataItemsAll);
                Utils.FastShuffle(clDataSpecialItemsAll);

                _clRecipes = clDataRecipesAll.ToArray();
                _clItems = clDataItemsAll.ToArray();
                _clSpecialItems = clDataSpecialItemsAll.ToArray();

                _clRecipesIndex = 0;
                _clItemsIndex = 0;
                _clSpecialItemsIndex = 0;
                _clTypeCounter = 0;

                // The preview control is created once and reused for every chest; it starts hidden
                // until the bubble animation reveals it.
                if(_possiblePrizeItemControl == null)
                {
                    _possiblePrizeItemControl = Clone(itemPrefab);
                    _possiblePrizeItemControl.SetParent(potentialChestItemsContent);
                    _possiblePrizeItemControl.rectTransform.localRotation = Quaternion.identity;
                    _possiblePrizeItemControl.size = ItemControl.Size.Small;
                    _possiblePrizeItemControl.hasShadow = false;
                }

                _possiblePrizeItemControl.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Loads the next preview into the shared control, rotating recipe, item, special item. An
        /// empty category leaves the previous preview in place but still advances the rotation, so
        /// with no recipes the control keeps its last item for one cycle.
        /// </summary>
        private void UpdatePossibleItem()
        {
            switch (_clTypeCounter)
            {
                case 0:
                    // Empty list guard; without it the index below would be out of range.
                    if (_clRecipes.Length == 0)
                    {
                        break;
                    }

                    // Wraps the read position so the list repeats after its last entry.
                    if (_clRecipesIndex >= _clRecipes.Length)
                    {
                        _clRecipesIndex = 0;
                    }

                    _possiblePrizeItemControl.isBlueprint = true;
                    _possiblePrizeItemControl.quality = 0;
                    _possiblePrizeItemControl.data = _clRecipes[_clRecipesIndex].iData;
                    _clRecipesIndex++;
                    break;
                case 1:
                    if (_clItems.Length == 0)
                    {
                        break;
                    }

                    if (_clItemsIndex >= _clItems.Length)
                    {
                        _clItemsIndex = 0;
                    }

                    _possiblePrizeItemControl.isBlueprint = false;

                    ItemData itemData = _clItems[_clItemsIndex].iData;
                    bool magicLevelFloor = (itemData != null && itemData.level >= Game.instance.data.Constants.chestMagicContentLevelFloor);

                    // Random.Range with ints excludes the upper bound, so quality is 3 to 6, or 4
                    // to 6 when the item level is at least the chest magic content floor.
                    _possiblePrizeItemControl.quality = UnityEngine.Random.Range(magicLevelFloor ? 4 : 3, 7);
                    _possiblePrizeItemControl.data = _clItems[_clItemsIndex].iData;
                    _clItemsIndex++;
                    break;
                case 2:
                    if (_clSpecialItems.Length == 0)
                    {
                        break;
                    }

                    if (_clSpecialItemsIndex >= _clSpecialItems.Length)
                    {
                        _clSpecialItemsIndex = 0;
                    }

                    _possiblePrizeItemControl.isBlueprint = false;
                    _possiblePrizeItemControl.quality = 0;
                    _possiblePrizeItemControl.data = _clSpecialItems[_clSpecialItemsIndex].iData;
                    _clSpecialItemsIndex++;
                    break;
            }

            // Counter cycles 0, 1, 2, 0, advancing whether or not a preview was loaded.
            _clTypeCounter++;

            if (_clTypeCounter > 2)
            {
                _clTypeCounter = 0;
            }
        }

        #endregion

        #region fsm

        /// <summary>
        /// Machine type that carries the ChestControl so nested states can reach the control; also
        /// used for the prize preview sub-machine.
        /// </summary>
        private class ChestMachine : Machine {
            public ChestControl context;
            public ChestMachine(string name, ChestControl context) : base(name) {
                this.context = context;
            }
        }

        /// <summary>
        /// Base state exposing the owning control, its spawned chest and its view through the
        /// machine's context.
        /// </summary>
        private class ChestState : State {
            public ChestControl context {
                get { return (Machine as ChestMachine).context; }
            }

            public Chest chest {
                get { return context._chest; }
            }

            public ViewChest view {
                get { return context._view; }
            }
        }

        /// <summary>
        /// First state: picks the initial chest and its index, then moves straight to SpawnChest on
        /// the next update.
        /// </summary>
        private class Init : ChestState
        {
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                // chest reward for all new players
                InventoryItemProxy bestChestIp = Game
                    .instance
                    .user
                    .FindInventoryItemProxyByUid(Game.instance.data.Chests[0].uid);

                // With the free chest flag the wooden chest is forced and chest selection and
                // arrows are hidden, so the player cannot switch away.
                if (Game.instance.user.FreeChest)
                {
                    bestChestIp = Game
                        .instance
                        .user
                        .FindInventoryItemProxyByUid("chest_wood");

                    context.chestsButtonsPanel.gameObject.SetActive(false);
                    context.leftButton.gameObject.SetActive(false);
                    context.rightButton.gameObject.SetActive(false);
                }
                else
                {
                    bestChestIp = context.GetBestChest(true);
                }

                // A chest already assigned before this state runs is kept; the computed best chest
                // only fills an empty selection.
                if (context.inventoryChest == null && bestChestIp != null)
                {
                    context.inventoryChest = bestChestIp;
                }

                if (context.inventoryChest != null)
                {
                    // IndexOf returns -1 when the item data is not in Chests, so the index is
                    // clamped to 0.
                    context._currentChestIndex = Mathf.Max(0, Game.instance.data.Chests.IndexOf(context.inventoryChest.InventoryItem.itemData));
                }
            }

            protected override Result Update()
            {
                return TransitionTo<SpawnChest>();
            }
        }

        /// <summary>
        /// Replaces the displayed chest model with the current chest's prefab and refreshes the
        /// controls tied to it.
        /// </summary>
        private class SpawnChest : ChestState
        {
            protected override void TransitionIn(State previous)
            {
				base.TransitionIn(previous);

				if (context.inventoryChest != null)
                {
					// Removes the previous model so only one chest sits under the spawn point.
					Utils.DestroyChildren(context.spawnPoint,true);

					// After the last copy of a chest is opened, falls back to the best chest still
					// available and recomputes its index.
					if (context.inventoryChest.Quantity <= 0)
					{
						context.inventoryChest = context.GetBestChest();
                        context._currentChestIndex = Mathf.Max(0, Game.instance.data.Chests.IndexOf(context.inventoryChest.InventoryItem.itemData));
					}
                        
					// Marks the selected chest's toggle button, which needs a valid
					// _currentChestIndex.
					context.chestsButtons[context._currentChestIndex].isToggled = true;

					context.UpdateOpenBagButton(true);

					// spawn in game chests
					GameObject chestPrefab = Game.instance.assets.CloneGameObject(context.inventoryChest.Uid);
					chestPrefab.transform.SetParent(context.spawnPoint, false);
					context._chest = chestPrefab.GetComponent<Chest>();

					// Reports a Cancel result to the confirm dialog so a pending purchase
					// confirmation does not carry over to the newly spawned chest.
					context.confirmControl.ForceCallback(ConfirmGemsPurchaseControl.DialogResult.Cancel);
					// The confirm bubble applies only to priced chests; free bags use the open bag
					// button instead.
					context.confirmBubble.SetActive(context.inventoryChest.Price == 0 ? false : true);
					// The open bag label shows only for a free bag the player still owns, matching
					// the button visibility below.
					context.openBagText.text = context.inventoryChest.Price != 0 || context.inventoryChest.Quantity == 0 ? string.Empty : Game.instance.text.GetText("open_bag", true);
					context.openBagButton.gameObject.SetActive(context.inventoryChest.Price == 0 && context.inventoryChest.Quantity > 0);
				}
            }

            protected override Result Update()
            {
                return TransitionTo<Idle>();
            }
        }

        /// <summary>
        /// Resting state: shows the chest's labels and price, loops the chest idle animation, runs
        /// the prize preview sub-machine, and leaves when a buy or change flag is set.
        /// </summary>
        private class Idle : ChestState {
            #region states

            /// <summary>
            /// Waits three seconds between preview changes, counting frame time, then goes back to
            /// PPrizeUpdate.
            /// </summary>
            private class PPrizeIdle : ChestState
            {
                float _timer;
                float _toWait = 3f;

                protected override Result Update()
                {
                    if(_timer >= _toWait)
                    {
                        return TransitionTo<PPrizeUpdate>();
                    }

                    _timer += Time.deltaTime;

                    return Result.Continue;
                }
            }

            /// <summary>
            /// Advances the preview and manages the bubble around it; previews are shown only for
            /// chests with a nonzero price.
            /// </summary>
            private class PPrizeUpdate : ChestState
            {
                protected override void TransitionIn(State previous)
                {
                    base.TransitionIn(previous);

                    // Free bags, or a cleared selection, skip the preview; the else branch hides a
                    // bubble left from a priced chest.
                    if (context.inventoryChest != null && context.inventoryChest.Price != 0)
                    {
                        context.UpdatePossibleItem();

                        // On the first reveal the item stays hidden while the bubble plays its in
                        // animation, and Update shows it afterwards.
                        if (!context._isPossiblePrizeItemBubbleShown)
                        {
                            context._isPossiblePrizeItemBubbleShown = true;
                            context._possiblePrizeItemControl.gameObject.SetActive(false);
                            context.chestBubbleAnim.Play(context.bubbleIn.name, PlayMode.StopSameLayer);
                        }
                    }
                    else if (context._isPossiblePrizeItemBubbleShown)
                    {
                        context._isPossiblePrizeItemBubbleShown = false;
                        context._possiblePrizeItemControl.gameObject.SetActive(false);
                        context.chestBubbleAnim.Play(context.bubbleIn.name, PlayMode.StopSameLayer);
                    }
                }

                /// <summary>
                /// Holds until the bubble animation finishes so the item does not appear mid
                /// animation.
                /// </summary>
                protected override Result Update()
                {
                    if (context.chestBubbleAnim.isPlaying)
                    {
                        return Result.Continue;
                    }

                    if (context._isPossiblePrizeItemBubbleShown)
                    {
                        context._possiblePrizeItemControl.gameObject.SetActive(true);
                    }

                    return TransitionTo<PPrizeIdle>();
                }
            }
            #endregion

            /// <summary>
            /// Created fresh on each entry to Idle, so the preview rotation restarts after every
            /// chest change or opening.
            /// </summary>
            private ChestMachine _PPrizeMachine;

            /// <summary>
            /// Refreshes the preview lists and every label for the current chest, and picks the key
            /// pose: confirm when opening needs no gems, idle otherwise.
            /// </summary>
            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);

                bool isKey = false;

				if (context.inventoryChest != null)
				{
                    context.UpdatePossibleItemsList();
				    
					InventoryItemProxy itm = Game.instance.user.FindInventoryItemProxyByUid("key_" + context.inventoryChest.Uid);

				    // A key counts when the player has a nonzero quantity of "key_" plus the chest
				    // uid.
				    isKey = itm != null && itm.Quantity != 0;

                    context.gemsButtonPanel.gameObject.SetActive(true);
                    context.openChestText.gameObject.SetActive(true);

					if (context.inventoryChest.Quantity > 0)
					{
						context.gemsButton.gameObject.SetActive(true);
						// Banner reads the chest name with the count, e.g. a count of 3 gives
						// "Name (3)".
						context.bannerChestTypeText.text = $"{context.inventoryChest.InventoryItem.itemData.name} ({context.inventoryChest.Quantity.ToString()})";
						// With a key the label names the key and its count instead of the open
						// prompt.
						context.openChestText.text = isKey ? $"{Utils.FormatTitle(itm.ItemData.name)} x{itm.Quantity}" : Game.instance.text.GetText("open_chest", true);

						// Free chest text wins; otherwise priced chests show "use now" with a key,
						// or the price with the gem icon. Zero priced bags leave the gems text as
						// it was.
						if (Game.instance.user.FreeChest)
						{
							context.gemsText.text = Game.instance.text.GetText("free", true);
						}
                        else if(context.inventoryChest.Price != 0)
                        {
						    context.gemsText.text = isKey ? Game.instance.text.GetText("use_now", true) : context.inventoryChest.Price.ToString();
                            context.gemImage.gameObject.SetActive(!isKey);
                        }
					}
					else // in case user's bag count is equal 0
					{
						context.gemsButton.gameObject.SetActive(false);
						context.bannerChestTypeText.text = $"{context.inventoryChest.InventoryItem.itemData.name}";
						context.openChestText.text = string.Empty;
					}
				}
				else
				{
					context.openChestText.text = string.Empty;
					context.gemsButton.interactable = false;
					// Guards the index, which can be -1 or beyond the label array here.
					if (context.chestsQuantity.Length > context._currentChestIndex && context._currentChestIndex >= 0)
					{
						context.chestsQuantity[context._currentChestIndex].text = string.Empty;
					}
					context.gemsText.text = string.Empty;
				}

				if (chest != null)
				{
					chest.anim.Play(chest.idleAnim.name);
				}

				// The confirm pose signals that opening needs no gems: a key, the free chest flag
				// or a free bag.
				if (isKey || Game.instance.user.FreeChest || (context.inventoryChest != null && context.inventoryChest.Price == 0))
				{
					context.PlayKeyAnimation(view.keyConfirm.name);
				}
				else
				{
					context.PlayKeyAnimation(view.keyIdle.name);
				}

                // Not started here; Update starts it on its first tick by entering PPrizeUpdate.
                _PPrizeMachine = new ChestMachine("possiblePrize", context);
            }

            /// <summary>
            /// Checks buy before change, so if both flags are set in the same frame the chest is
            /// opened first and the change waits for the next Idle.
            /// </summary>
            protected override Result Update() {
                if (context._buyChest)
                {
                    return TransitionTo<BuyChest>();
                }

                if (context._changeChest)
                {
                    return TransitionTo<ChangeChest>();
                }

                // Ticks the preview sub-machine inside this state, so it runs only while Idle is
                // active.
                if (_PPrizeMachine != null)
                {
                    if (_PPrizeMachine.started)
                    {
                           _PPrizeMachine.Update();
                    }
                    else
                    {
                        _PPrizeMachine.TransitionTo<PPrizeUpdate>();
                    }
                }

                // Restarts the idle animation whenever it stopped or reached its end, keeping the
                // chest animated.
                if (chest != null && (!chest.anim.isPlaying || chest.anim[chest.idleAnim.name].normalizedTime >= 1))
                {
                    chest.anim.Play(chest.idleAnim.name);
                }

                return Result.Continue;
            }

            /// <summary>
            /// Plays the bubble out animation and hides the preview on leaving, so it never stays
            /// up during opening or switching.
            /// </summary>
            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);
                if (context._isPossiblePrizeItemBubbleShown)
                {
                    context._isPossiblePrizeItemBubbleShown = false;
                    context._possiblePrizeItemControl.gameObject.SetActive(false);
                    context.chestBubbleAnim.Play(context.bubbleOut.name, PlayMode.StopSameLayer);
                }
            }
        }

		/// <summary>
		/// Applies a chest switch requested by DropChest or the arrows, then respawns through
		/// SpawnChest.
		/// </summary>
		private class ChangeChest : ChestState
		{
			protected override void TransitionIn(State previous)
			{
                base.TransitionIn(previous);
				// Cleared first so Idle does not immediately switch again after the respawn.
				context._changeChest = false;

				// Raises the new chest button's onToggle with that button, the same event a user
				// press would trigger.
				ButtonToggleController currentChestButton = context.chestsButtons[context._currentChestIndex];
                Utils.Fire(currentChestButton.onToggle, currentChestButton);
			}

			protected override Result Update()
			{
				return TransitionTo<SpawnChest>();
			}
		}

        /// <summary>
        /// Sends the open request and waits for the server's reply before animating.
        /// </summary>
        private class BuyChest : ChestState {
            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);
				context._buyChest = false;
				// Listeners are added before the command is sent so a fast reply is not missed;
				// TransitionOut removes them.
				Game.instance.serverEventDispatcher.AddListener<OpenChestEvent>(OnOpenChestEvent);
				Game.instance.serverEventDispatcher.AddListener<OpenBagEvent>(OnOpenMysteryBagEvent);
				Game.instance.playerHud.inventoryHudControl.isLocked = true;
				context.UpdateButtonInteractable(false);
				context.gemsButtonPanel.gameObject.SetActive(false);
				context.openChestText.text = string.Empty;

                // Priced chests use OpenChest with the purchase key animation; zero priced bags
                // use OpenBag.
                if (context.inventoryChest.Price > 0)
                {
					context.PlayKeyAnimation(view.keyPurchase.name);
					Game.instance.ServerSend("command", "OpenChest", "itemUid", context.inventoryChest.Uid);
                }
                else
                {
					Game.instance.ServerSend("command", "OpenBag", "itemUid", context.inventoryChest.Uid);
                }
            }

            /// <summary>
            /// Either stored reply moves on to the animation; without one this state waits
            /// indefinitely.
            /// </summary>
            protected override Result Update() {

                if (context._openChestEvent != null || context._openBagEvent != null)
                {
                    return TransitionTo<OpenChestAnim>();
                }
                else
                {
                    return Result.Continue;
                }
            }

            /// <summary>
            /// Unsubscribes and refreshes the opened chest's count label and glow, e.g. a quantity
            /// going from 1 to 0 clears the label and sets saturation to -1.
            /// </summary>
            protected override void TransitionOut(State next) {
                base.TransitionOut(next);
				Game.instance.serverEventDispatcher.RemoveListener<OpenChestEvent>(OnOpenChestEvent);
				Game.instance.serverEventDispatcher.RemoveListener<OpenBagEvent>(OnOpenMysteryBagEvent);
                
                context.chestsQuantity[context._currentChestIndex].text = context.inventoryChest.Quantity > 0 ? "x" + context.inventoryChest.Quantity.ToString() : string.Empty;
				context.chestsGlow[context._currentChestIndex].saturation = context.inventoryChest.Quantity > 0 ? 0 : -1;
            }

            /// <summary>
            /// Stores only events of the expected type; others are ignored and the wait continues.
            /// </summary>
            void OnOpenChestEvent(object sender, Event args) {
                OpenChestEvent evt = args.evt as OpenChestEvent;

                if(evt != null)
                {
                    context._openChestEvent = evt;
                }
            }

			void OnOpenMysteryBagEvent(object sender, Event args)
			{
                OpenBagEvent evt = args.evt as OpenBagEvent;

                if(evt != null)
                {
                    context._openBagEvent = evt;
                }
			}
        }

        /// <summary>
        /// Plays the chest opening with a popup effect and leaves once the popup animation has
        /// finished.
        /// </summary>
        private class OpenChestAnim : ChestState {
            private string _animToCheck;
            private bool _soundHasPlayed;

            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);
                // The effect is parented to the chest so it follows the model and is destroyed
                // with it in SpawnChest.
                var particle = GameObject.Instantiate(chest.itemPopup);
                particle.transform.SetParent(chest.transform, false);

                chest.anim.Play(chest.openAnim.name);
                chest.anim.Blend(chest.itemPopupAnim.name);
                _animToCheck = chest.itemPopupAnim.name;

                // Bags play their opening sound at once; chests wait for the animation in Update.
                if(context.inventoryChest.Price == 0)
                {
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_BagOpen, context.inventoryChest.Uid);
                    _soundHasPlayed = true;
                }
            }

            /// <summary>
            /// Stays while the popup animation plays and is below normalizedTime 1; a stopped
            /// animation also ends the state.
            /// </summary>
            protected override Result Update() {
                var validAnim = chest.anim.IsPlaying(_animToCheck);
                var progress = chest.anim[_animToCheck].normalizedTime;
                var animDone = progress >= 1;
                var canMove = validAnim && !animDone;
                if (canMove) {
                    // Chest sound plays once, when the popup animation passes a quarter of its
                    // length.
                    if(!_soundHasPlayed && progress > 0.25f && context.inventoryChest.Price != 0)
                    {
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_ChestOpen, context.inventoryChest.Uid);
                        _soundHasPlayed = true;
                    }

                    return Result.Continue;
                } else {
                    return TransitionTo<OpenChestPopup>();
                }
            }
        }

        /// <summary>
        /// Shows the reward popup from the stored server reply and waits for every window to close.
        /// </summary>
        private class OpenChestPopup : ChestState {

            /// <summary>
            /// Callback given to the recipe popup so isOpeningChest is cleared only after that
            /// popup is handled.
            /// </summary>
            private static Action vo = () =>
            {
                ChestControl.isOpeningChest = false;
            };

            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);

                Dictionary<string,object> content;
                // The chest reply is checked before the bag reply; keys "u", "r", "c" and "q" are
                // read from its content as they stand.
                if(context._openChestEvent != null)
                {
                    content = context._openChestEvent.content;
					ItemData itemData = Game.instance.data.FindItem(content["u"] as string);

                    // A recipe reward opens the recipe unlock popup; any other reward opens the
                    // item popup.
                    if((bool)content["r"])
                    {
                        PopupUtils.UnlockNewRecipePopup(itemData.uid, vo, true, Convert.ToInt32(content["c"]));
                    }
                    else
                    {
                        ChestControl.isOpeningChest = false;
                        PopupUtils.OpenChestItemPopup(itemData, Convert.ToInt32(content["c"]), Convert.ToInt32(content["q"]));
                    }
                }
                else if(context._openBagEvent != null)
                {
					content = context._openBagEvent.content;
                    ChestControl.isOpeningChest = false;
                    // Uid "bpf" in a bag reply opens the daily fragment popup instead of an item
                    // popup.
                    if (content["u"] as string == "bpf")
                    {
                        PopupUtils.DailyFragmentPopup();
                    }
                    else
                    {
                        ItemData itemData = Game.instance.data.FindItem(content["u"] as string);
                        PopupUtils.OpenChestItemPopup(itemData, Convert.ToInt32(content["c"]), Convert.ToInt32(content["q"]));                        
                    }
                }
            }

            /// <summary>
            /// Holds while any UI layer is open, so the reset happens only after the reward popup
            /// is dismissed.
            /// </summary>
            protected override Result Update() {
                if (WindowManager.instance.currentLayer != WindowStacksManager.UILayer.None) {
                    return Result.Continue;
                } else {
                    return TransitionTo<OpenChestReset>();
                }
            }
                
            /// <summary>
            /// Clears both replies so the next BuyChest waits for a fresh server response.
            /// </summary>
            protected override void TransitionOut(State next) {
                base.TransitionOut(next);
                context._openChestEvent = null;
                context._openBagEvent = null;
            }
        }

        /// <summary>
        /// Restores the controls locked by BuyChest and returns to SpawnChest, which picks another
        /// chest if this one ran out.
        /// </summary>
        private class OpenChestReset : ChestState {
            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);

                // Unlocks the inventory HUD that BuyChest locked before enabling the buttons
                // again.
                Game.instance.playerHud.inventoryHudControl.isLocked = false;
				context.UpdateButtonInteractable(true);
            }

            protected override Result Update() {
				return TransitionTo<SpawnChest>();
            }
        }
        #endregion
    }
}
