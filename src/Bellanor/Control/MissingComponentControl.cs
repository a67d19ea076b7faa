/*
 * Renders one row of a crafting-requirements list, for either a resource or an item, showing how
 * much is held against how much is needed and offering the actions that can close the gap. The
 * owner assigns a ComponentInfo as data, and OnUpdateUI reads it to choose which buttons and
 * visuals appear. OnUpdateUI also caches the inventory entry and matching adventure that the craft
 * and quest handlers use later. Refill and collect send server commands and redraw the row when
 * the response arrives. Trade opens a popup, fills it once a GetTradeItemEvent arrives, and
 * reports changes upward through inventoryHasChanged.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// Missing component control.Displays the missing component and its required quantity.
    /// Shows a "refill" button if missing a resource. Shows a "craft" button if missing an item.
    /// </summary>
    public class MissingComponentControl : ObjectControl
    {
        //--------------------------------------------------------------------------
        /// <summary>
        /// Structure to hold the data required to build the control from scratch.
        /// There are two possibilities: either a resource or an item.
        /// </summary>
        public class ComponentInfo
        {
            public enum Mode
            {
                Resource,
                Item,
                Invalid,
            }

            /// <summary>
            /// Resource is tested first, so a record with both resource and iData set counts as a
            /// resource row; with neither it is Invalid.
            /// </summary>
            public Mode mode
            {
                get
                {
                    if (resource != null)
                        return Mode.Resource;
                    if (iData != null)
                        return Mode.Item;
                    return Mode.Invalid;
                }
            }

            public Resource resource;
            public ItemData iData;
            /// <summary>
            /// Units the recipe needs, shown as the right-hand side of "held / needed".
            /// </summary>
            public long quantity;
            /// <summary>
            /// Required item quality, also used as an index into qualitiesNameMaterials, so it must
            /// lie within that array; resource rows leave it unused.
            /// </summary>
            public long quality;
            public bool isOdd;
        }
 

        /// <summary>
        /// Null when data is unset or holds another type, which makes OnUpdateUI return without
        /// drawing.
        /// </summary>
        private ComponentInfo componentInfo
        {
            get
            {
                return data as ComponentInfo;
            }
        }

        public Image backgroundImage;
        public Material evenMat;
        public Material oddMat;
        public Image check;
		public RectTransform requirementItemContent; 
        public ImageLoader resourceImage; 
		public TextMeshProUGUI componentName; 
        public TextMeshProUGUI componentQuantity; 
        public ButtonController refillButton; 
        public ButtonController tradeButton; 
        public ButtonController craftButton; 
        public ButtonController questButton;
        public ButtonController collectButton;
        public Material[] qualitiesNameMaterials;
        public Material quantityNormal;
        public Material quantityMissing;
        public ConfirmGemsPurchaseControl refillConfirm;
        public TradeConfirmation tradePrefab;
        /// <summary>
        /// Popup created by OnTrade and set to null in OnDestroy, which makes OnGetItem ignore a
        /// late event.
        /// </summary>
        private TradeConfirmation _tradeControl;
        public ItemControl itemPrefab;
        /// <summary>
        /// Created on the first item-mode update and reused by every later update.
        /// </summary>
        private ItemControl _itemControl;

        /// <summary>
        /// Raised when a trade popup closes with changes, so the parent list can re-evaluate
        /// whether crafting is possible.
        /// </summary>
        public System.Action inventoryHasChanged;

        /// <summary>
        /// Inventory item that contains this component.
        /// </summary>
		private InventoryItem _ii; 
        /// <summary>
        /// Adventure whose reward is this row's item, found in OnUpdateUI and read by OpenAdventure
        /// after the tavern view loads.
        /// </summary>
        private AdventureData _adventureData;

        /// <summary>
        /// Shared by the refill, trade and collect requests; the refill and collect handlers attach
        /// to its response event before sending and detach when it fires, so each runs once per
        /// request.
        /// </summary>
        private ServerCommand _command = new ServerCommand();

		protected override void Start()
        {
			base.Start();
			tradeButton.onClick.AddListener (OnTrade);
			craftButton.onClick.AddListener (OnCraft);
			refillButton.onClick.AddListener (OnRefill);
            questButton.onClick.AddListener(OnQuest);
            collectButton.onClick.AddListener(OnCollect);
            craftButton.text = Game.instance.text.GetText("craft");
            tradeButton.text = Game.instance.text.GetText("trade_title");
            questButton.text = Game.instance.text.GetText("button_quest");
            collectButton.text = Game.instance.text.GetText("collect");
            refillButton.title = Game.instance.text.GetText("refill");
		}

        protected override void OnDestroy()
        {             
			base.OnDestroy();
            data = null;
            // Drops a trade listener that is still registered if the row goes away before the
            // server answers.
            Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(OnGetItem);
            _tradeControl = null;
            tradeButton.onClick.RemoveListener (OnTrade);
			craftButton.onClick.RemoveListener (OnCraft);
			refillButton.onClick.RemoveListener (OnRefill); 
            questButton.onClick.RemoveListener(OnQuest);
            collectButton.onClick.RemoveListener(OnCollect);
        }

        /// <summary>
        /// Updates this UI with the current data.
        /// </summary>
        protected override void OnUpdateUI()
        {
            if (componentInfo == null)
            {
                return;
            }

            backgroundImage.material = componentInfo.isOdd ? oddMat : evenMat;

            if (componentInfo.mode == ComponentInfo.Mode.Item)
            {
                refillButton.gameObject.SetActive(false);
                resourceImage.gameObject.SetActive(false);
                requirementItemContent.gameObject.SetActive(true);
                collectButton.gameObject.SetActive(false);

                if (_itemControl == null)
                {
					_itemControl = Clone<ItemControl>(itemPrefab);
                    _itemControl.SetParent(requirementItemContent);
                    _itemControl.isMaskable = true;
                }

                // Convert.ToInt32 throws OverflowException if quality exceeds the int range; the
                // same value picks the name prefix and the name material.
                int quality = System.Convert.ToInt32(componentInfo.quality);
                _itemControl.data = componentInfo.iData;
                _itemControl.quality = (int)componentInfo.quality;

                string title = Utils.FormatTitle(componentInfo.iData.name);
                if (quality > 0)
                {
                    // Quality 0 shows the bare name; quality 2, for example, puts the localised
                    // "item_quality_2" text in front of the formatted item name.
                    title = string.Format("{0} {1}", Utils.FormatTitle(Game.instance.data.GetText("item_quality_" + (quality))), title);
                }
                componentName.text = title;
                componentName.fontSharedMaterial = qualitiesNameMaterials[quality];

                // Cached for OnCraft, which relies on it being non-null whenever the craft button
                // is visible.
                _ii = Game.instance.user.FindInventoryItemByUid(componentInfo.iData.uid);
                // missing holds the owned count at the required quality, or 0 without an inventory
                // entry. Owning 7 of 5 needed shows "5 / 5" with quantityNormal; owning 2 shows "2
                // / 5" with quantityMissing.
                long missing = _ii != null ? _ii.TotalQuantity(quality) : 0;
                componentQuantity.text = string.Format("{0} / {1}", System.Math.Min(missing, componentInfo.quantity), componentInfo.quantity);
                componentQuantity.fontSharedMaterial = missing >= componentInfo.quantity ? quantityNormal : quantityMissing;
                check.gameObject.SetActive(false);
                tradeButton.gameObject.SetActive(Game.instance.user.CanGoInTradeHouse());
                // Items of type "si" get a quest button instead of a craft button, so the two
                // never show together.
                questButton.gameObject.SetActive(componentInfo.iData.type == "si");
                // Crafting is offered only when the item is in the inventory and craftable, its
                // own requirements for one unit are met, and the required quality does not exceed
                // the entry's MinQuality.
                craftButton.gameObject.SetActive(componentInfo.iData.type != "si" &&
                                                _ii != null &&
                                                _ii.CanCraft && 
                                                _ii.HaveRequirements(1,  false, false) && 
                                                componentInfo.quality <= _ii.MinQuality);

                // activeInHierarchy is also false under an inactive parent; the lookup is then
                // skipped and _adventureData keeps its previous value.
                if (questButton.gameObject.activeInHierarchy)
                {
                    _adventureData = null;

                    // The first available adventure rewarding this exact item wins; without a
                    // match the quest button stays visible but disabled.
                    foreach (AdventureData ad in Game.instance.user.availableAdventures)
                    {
                        var rewardAd = Game.instance.user.FindAdventureRewardData(ad.uid);
                        if (rewardAd != null && rewardAd.type == AdventureRewardData.Type.Item && rewardAd.uid == componentInfo.iData.uid)
                        {
                            _adventureData = ad;
                            break;
                        }
                    }

                    questButton.interactable = _adventureData != null;
                }
            }
            else
            {
                // Every non-item mode lands here, so this branch requires componentInfo.resource
                // to be set.
                tradeButton.gameObject.SetActive(false);
                craftButton.gameObject.SetActive(false);
                questButton.gameObject.SetActive(false);
                resourceImage.gameObject.SetActive(true);
                requirementItemContent.gameObject.SetActive(false);
                resourceImage.LoadAsync(componentInfo.resource.Uid);
                componentName.text = Utils.FormatTitle(Game.instance.text.GetText(componentInfo.resource.Uid));
                componentName.fontSharedMaterial = qualitiesNameMaterials[0];
                componentQuantity.text = string.Format("{0} / {1}", Mathf.Min((long)componentInfo.resource.Stored, componentInfo.quantity), componentInfo.quantity);
                // Enough stock shows the check mark and hides both actions. Otherwise refill is
                // offered, and collect only if the user may collect, the resource can be stored
                // and some amount is waiting.
                if ((long)componentInfo.resource.Stored >= componentInfo.quantity)
                {
                    componentQuantity.fontSharedMaterial = quantityNormal;
                    check.gameObject.SetActive(true);
                    refillButton.gameObject.SetActive(false);
                    collectButton.gameObject.SetActive(false);
                }
                else
                {
                    componentQuantity.fontSharedMaterial = quantityMissing;
                    check.gameObject.SetActive(false);
                    refillButton.gameObject.SetActive(true);
                    collectButton.gameObject.SetActive(Game.instance.user.CanCollectResources() && 
                                                        componentInfo.resource.CanStore() && 
                                                        componentInfo.resource.TotalAmount > 0);
                }
                // Needing 50 with 30 stored gives 20 to refill, priced through GemCost; when stock
                // already covers the need, the button carrying this price is hidden.
                long toRefill = componentInfo.quantity - (long)componentInfo.resource.Stored;
                refillButton.text = Utils.FormatNumber(componentInfo.resource.GemCost(toRefill));
                
            }
        }

        /// <summary>
        /// Calls the refill server command.
        /// </summary>
        private void OnRefill()
        {
            // amount plus stored equals the required quantity, so the check below asks whether the
            // requirement fits in storage; needing 500 with capacity 400 shows the bin-too-small
            // warning and no dialog.
            long amount = componentInfo.quantity - (long)componentInfo.resource.Stored;
            long gemCost = componentInfo.resource.GemCost(amount);
            if(amount + (long)componentInfo.resource.Stored <= componentInfo.resource.Storage)
            {
				if (Game.instance.user.Gems >= gemCost)
                    {
                        refillConfirm.gameObject.SetActive(true);
                        refillConfirm.exitButton.gameObject.SetActive(true);
                        refillConfirm.Init(result =>
                            {
                                // Only a confirmation sends the command; any other result just
                                // hides the dialog's exit button here.
                                if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
                                {
                                    // Disabled to block a second refill request from this row.
                                    refillButton.interactable = false;
                                    // Attached before Send so the handler is in place whenever the
                                    // response arrives.
                                    _command.onServerResponseEvent += OnRefillResponse;
                                    //refill <resource> <amount> <gemsPrediction>
                                    _command.Send("command", "RefillResource",
                                        "resource", componentInfo.resource.Uid,
                                        "amount", amount,
                                        "gemsPrediction", gemCost);
                                    refillConfirm.gameObject.SetActive(false);
                                }
                                else
                                {
                                    refillConfirm.exitButton.gameObject.SetActive(false);
                                }
                            });
                     }
                     else
                    {
                        PopupUtils.MissingGemsShow(false);
                    }
            }
            else
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_resource_refill_bin_too_small"), InfoPanel.MessageType.Error);
            }
        }

        private void OnRefillResponse()
        {
           
            // Detaching here keeps later responses on the shared command from running this refresh
            // again.
            _command.onServerResponseEvent -= OnRefillResponse;
            UpdateUI();
        }

        private void OnCraft()
        {
            // _ii comes from the last OnUpdateUI; requirements are checked again because stock may
            // have changed since the button was shown.
            if (_ii.HaveRequirements (1, false, false))
            {
				var inventoryView = Game.instance.views.GetView<ViewInventory> ();
				// The current full-screen window is closed before crafting starts; without an
				// inventory view the click does nothing.
				if (inventoryView != null)
                {
					WindowManager.instance.RemoveCurrentFullScreenWindow();
					inventoryView.CraftItem (_ii, false, false); 
				}
            }
            else
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_missing_requirements"), InfoPanel.MessageType.Error);
            }
		}

		private void OnTrade()
        {
            // Each click creates a fresh popup, whose onExit handler is released in OnTradeExit.
            _tradeControl = Clone<TradeConfirmation>(tradePrefab);
            _tradeControl.onExit += OnTradeExit;

            _tradeControl.tradeMode = TradeControl.Mode.Offer;
            WindowManager.instance.SetPopupWindow(_tradeControl, true, false);

            // The listener and the disabled button stay in place until OnGetItem removes the
            // listener and re-enables the button when the item data arrives.
            Game.instance.serverEventDispatcher.AddListener<GetTradeItemEvent>(OnGetItem);
            tradeButton.interactable = false;
            
            _command.Send("command", "GetTradeItem",
                "itemUid", componentInfo.iData.uid,
                "itemQuality", componentInfo.quality,
                "tradeType", "offer");
		}

        private void OnTradeExit(bool hasChanged)
        {
            if(hasChanged)
            {
                // Only a trade that changed something notifies the parent and redraws this row.
                Utils.Fire(inventoryHasChanged);
                UpdateUI();
            }

            _tradeControl.onExit -= OnTradeExit;            
        }

        private void OnGetItem(object sender, NetworkEventDispatcher.EventArgs args)
        {
            // Null after OnDestroy or before any trade click, in which case the event is ignored.
            if (_tradeControl == null)
                return;

            Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(OnGetItem);
            tradeButton.interactable = true;
            var evt = args.evt as GetTradeItemEvent;

            //Create a new instance of offerData so when the user cancels the original inventory isn't promoted
            var tradeEvtObj = evt.item;
            TradeItemData newTradeItem = new TradeItemData();
            newTradeItem.UpdateFrom(tradeEvtObj);
            _tradeControl.tradeMode = TradeControl.Mode.Offer;
            _tradeControl.data = newTradeItem;
        }

        private void OnQuest()
        {
            // The click does nothing unless the tavern is available and no view is busy.
            if (Game.instance.user.CanGoInTavern() && Game.instance.views.IsIdle())
            {
                WindowManager.instance.DestroyAll();

                var inventoryView = Game.instance.views.GetView<ViewInventory>();
                if (inventoryView != null)
                {
                    inventoryView.ViewClose();
                }

                // Hooked before the state change so OpenAdventure runs once the tavern's view has
                // loaded.
                Game.instance.views.onViewLoaded += OpenAdventure;

                Game.instance.gameMachine.TransitionTo<StateTavern>();
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoTavern);
            }
        }

        private void OpenAdventure()
        {
            // Unsubscribes first, so only the first view load after the transition triggers this
            // handler.
            Game.instance.views.onViewLoaded -= OpenAdventure;
            Quest e = null;

            // Takes the first quest whose Uid value is null or empty; the quest view opens only
            // when one exists and OnUpdateUI matched an adventure.
            foreach (Quest quest in Game.instance.user.Quests)
            {
                if (string.IsNullOrEmpty(quest.Uid.value))
                {
                    e = quest;
                    break;
                }
            }

            if (e != null && _adventureData != null)
            {
                var viewQuest = Game.instance.views.ViewCreate<ViewQuest>();
                viewQuest.adventureData = _adventureData;
                viewQuest.ViewShow();
            }
        }

        private void OnCollect ()
        {
            _command.onServerResponseEvent += OnResourceChange;
            _command.Send("command", "StoreResource", "resource", componentInfo.resource.Uid, "amount", componentInfo.resource.TotalAmount);
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_ResourceCollect,componentInfo.resource.Uid,eSoundId.eSFX_GenericItemSelect);
            // Both actions are hidden at once; OnResourceChange redraws the row on the server's
            // answer, which restores whichever button still applies.
            collectButton.gameObject.SetActive(false);
            refillButton.gameObject.SetActive(false);
        }

        private void OnResourceChange()
        {
            _command.onServerResponseEvent -= OnResourceChange;
            UpdateUI();
        }
	}
}
