/*
 * Shows one trade listing in a popup and lets the player act on it in one of three modes: buy an
 * offered item for gold or gems, fulfill a request for gold or gems, or fulfill a city member's
 * request. Setting data registers a listener for server trade-item events, whose payload is merged
 * into the trade data, passed to onTradeItemDataChange and redrawn. Purchase and fulfill actions
 * share one server command whose response plays an effect or calls onAction, then starts a refresh
 * through a second command. A trade-gone event marks the action as failed so that only the refresh
 * runs. Start forces the HUD's gem and gold display on, and Shutdown restores it and reports to
 * onExit whether any action was sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class TradeConfirmation : ObjectControl
	{
		/**
		 * Properties
		 */

		public Action<Dictionary<string, object>> onTradeItemDataChange { get; set; }
        /// <summary>
        /// Receives whether a purchase or fulfill command was sent while the popup was open; fired
        /// from OnExit and from Shutdown.
        /// </summary>
        public Action<bool> onExit { get; set; }
        /// <summary>
        /// When set, a successful server response calls this instead of playing the store or
        /// fulfill effect and starting the refresh.
        /// </summary>
        public Action onAction { get; set; }

        /// <summary>
        /// Setting the mode shows the one panel that matches Offer, Request or City and hides the
        /// other two. Start reads the mode to choose the quantity label, so set it before Start
        /// runs if that label is to match.
        /// </summary>
        public TradeControl.Mode tradeMode
        {
            get
            {
                return this._tradeMode;
            }
            set
            {
                this._tradeMode = value;
                this.offerContent.gameObject.SetActive(this._tradeMode == TradeControl.Mode.Offer);
                this.requestContent.gameObject.SetActive(this._tradeMode == TradeControl.Mode.Request);
                this.cityTradeContent.gameObject.SetActive(this._tradeMode == TradeControl.Mode.City);
            }
        }


        /// <summary>
        /// Null when data is null or is not a TradeItemData, and null sends OnUpdateUI into its
        /// branch that blanks every field.
        /// </summary>
        private TradeItemData tData
        {
            get
            {
                return this.data as TradeItemData;
            }
        }

        /// <summary>
        /// The listener is removed before the value changes and added again afterwards, so
        /// replacing one non-null value with another keeps a single OnGetItem registration instead
        /// of stacking them.
        /// </summary>
        public override object data
        {
            get
            {
                return base.data;
            }
            set
            {
                // remove data listeners
                if (this.data != null)
                {
                    Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(this.OnGetItem);
                }

                // update data
                base.data = value;

                // add data listeners
                if (this.data != null)
                {
                    Game.instance.serverEventDispatcher.AddListener<GetTradeItemEvent>(this.OnGetItem, NetworkEventDispatcher.Priority.Normal);
                }
            }
        }

        /**
		 * Instance variables
		 */

        private ServerCommand _command = new ServerCommand();
        /// <summary>
        /// Separate from _command so a refresh can be in flight while the action handler is
        /// attached, and so isInCall reflects only refreshes.
        /// </summary>
        private ServerCommand _refreshCommand = new ServerCommand();

        /// <summary>
        /// Set as soon as a purchase or fulfill command is sent, and passed to onExit.
        /// </summary>
        private bool _hasDataChanged = false;
        private TradeControl.Mode _tradeMode;
        /// <summary>
        /// Item definition found from tData.ItemUid in OnUpdateUI; OnGems and OnGold do nothing
        /// until it is set.
        /// </summary>
        private ItemData _iData;
        /// <summary>
        /// Set by a trade-gone event and cleared only when the refresh command answers; while it is
        /// set, OnServerResponse skips both the success effect and onAction.
        /// </summary>
        private bool _isLastActionError = false;

        /// <summary>
        /// HUD gem and gold visibility as Start found it, before it forces both on; Shutdown puts
        /// these values back.
        /// </summary>
        private bool _wasShowingGems;
        private bool _wasShowingGold;

        /**
		 * Class Methods
		 */

        protected override void Awake()
        {
            base.Awake();
            // The price labels on the buy buttons stay hidden until OnUpdateUI fills them in Offer
            // mode.
            this.goldButton.buttonText.gameObject.SetActive(false);
            this.gemsButton.buttonText.gameObject.SetActive(false);
        }

        protected override void Start()
        {
            base.Start();
            this.exitButton.onClick.AddListener(this.OnExit);
            this.gemsButton.onClick.AddListener(this.OnGems);
            this.goldButton.onClick.AddListener(this.OnGold);
            // The gems and gold fulfill buttons share the OnGems and OnGold handlers with the buy
            // buttons, and those handlers branch on tradeMode.
            this.gemsFulfillButton.onClick.AddListener(this.OnGems);
            this.goldFulfillButton.onClick.AddListener(this.OnGold);
            this.fulfillButton.onClick.AddListener(this.OnCityFulfill);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);

            // Unlike the item listener, this one does not depend on data and stays registered from
            // Start until Shutdown.
            Game.instance.serverEventDispatcher.AddListener<TradeAlreadyGoneEvent>(this.OnTradeAlreadyGone, NetworkEventDispatcher.Priority.Normal);

            this.itemValue.text = Game.instance.text.GetText("value");
            this.inventoryQuantityText.text = Game.instance.text.GetText("trade_in_stock_title");
            // Any mode other than Offer, including City, gets the "requested" label.
            this.tradeQuantityText.text = this.tradeMode == TradeControl.Mode.Offer ? Game.instance.text.GetText("trade_offered") : Game.instance.text.GetText("trade_requested");
            this.gemsButton.title = this.goldButton.title = Game.instance.text.GetText("trade_purchase");

            // Captured before the two lines below change them, otherwise Shutdown would restore
            // the forced values.
            _wasShowingGems = Game.instance.playerHud.isShowingGems;
            _wasShowingGold = Game.instance.playerHud.isShowingGold;

            Game.instance.playerHud.showGems = true;
            Game.instance.playerHud.showGold = true;

            // With no trade data, draw the blank state straight away.
            if (this.data == null) this.UpdateUI();
        }

        protected override void Shutdown()
        {
            this.exitButton.onClick.RemoveListener(this.OnExit);
            this.gemsButton.onClick.RemoveListener(this.OnGems);
            this.goldButton.onClick.RemoveListener(this.OnGold);
            this.gemsFulfillButton.onClick.RemoveListener(this.OnGems);
            this.goldFulfillButton.onClick.RemoveListener(this.OnGold);
            this.fulfillButton.onClick.RemoveListener(this.OnCityFulfill);

            // OnExit sets onExit to null after firing it, so a popup closed through the exit
            // button does not hand its listener this result a second time here.
            Utils.Fire(this.onExit, _hasDataChanged);

            Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(this.OnGetItem);
            Game.instance.serverEventDispatcher.RemoveListener<TradeAlreadyGoneEvent>(this.OnTradeAlreadyGone);

            Game.instance.playerHud.showGems = _wasShowingGems;
            Game.instance.playerHud.showGold = _wasShowingGold;

            // Callbacks still waiting on an action command are dropped once the popup is gone.
            this._command.ClearCallbacks();

            base.Shutdown();
        }

        private void OnTradeAlreadyGone(object sender, NetworkEventDispatcher.EventArgs args)
        {
            // The flag makes the next OnServerResponse skip the success path, and the refresh
            // brings the listing up to date.
            _isLastActionError = true;

            this.RefreshItem();
        }

        protected override void OnUpdateUI()
        {
            this.inBetweenText.text = Game.instance.text.GetText("or");

            if (this.tData != null)
            {
                // Kept in a field because OnGems and OnGold check the item type and uid.
                this._iData = Game.instance.data.FindItem(this.tData.ItemUid);

                if (this.itemControl == null)
                {
                    // Cloned once and reused on every later redraw; only its quality and data
                    // change.
                    this.itemControl = Control.Clone<ItemControl>(this.itemPrefab, true);
                    this.itemControl.SetParent(this.itemContent);
                }
                this.itemControl.quality = Convert.ToInt32(this.tData.Quality);
                this.itemControl.data = Game.instance.data.FindItem(this.tData.ItemUid);

                this.itemLevel.text = this._iData.level.ToString();

                // Items of type "ch" or "si" show no price at all.
                if (this._iData.type == "ch" || this._iData.type == "si")
                {
                    this.itemPrice.text = string.Empty;
                }
                else
                {
                    this.itemPrice.text = string.Format("{0}", Utils.abreviateNumber(InventoryItem.FindItemPriceByQuality(this._iData, this.tData.Quality)));
                }

                this.itemType.LoadAsync("itemtype_" + this._iData.type);
                this.itemName.text = Utils.FormatTitle(this._iData.name);
                this.qualityText.text = Game.instance.data.GetText(string.Format("item_quality_{0}", this.tData.Quality));
                this.tradeQuantityLeft.text = this.tData.Count.ToString();

                // A null proxy means the player holds none of this item at this quality. It turns
                // the stock count red and leaves the request and city fulfill buttons disabled.
                InventoryItemProxy iip = Game.instance.user.FindInventoryItemProxy(this.tData.ItemUid, this.tData.Quality, 1);

                if (iip != null)
                {
                    this.inventoryQuantity.text = string.Format("{0}", iip.Quantity);
                    this.inventoryQuantity.fontSharedMaterial = this.defaultMat;
                }
                else
                {
                    this.inventoryQuantity.text = "0";
                    this.inventoryQuantity.fontSharedMaterial = this.redMat;
                }

                if (this.tradeMode == TradeControl.Mode.Offer)
                {
                    this.goldButton.text = this.tData.Gold > 0 ? Utils.abreviateNumber(this.tData.Gold) : string.Empty;
                    this.gemsButton.text = this.tData.Gems > 0 ? Utils.abreviateNumber(this.tData.Gems) : string.Empty;

                    this.goldButton.buttonText.gameObject.SetActive(true);
                    this.gemsButton.buttonText.gameObject.SetActive(true);

                    // check if player can't afford, disable, then show so they realize how to get gold/gems

                    this.goldButton.interactable = Game.instance.user.Gold >= this.tData.Gold && this.tData.Gold != 0;
                    // Gems are not checked against the balance here; OnGems shows the missing-gems
                    // popup instead. Gold is disabled when the player cannot afford it, so a
                    // 500-gold price with 300 gold in hand leaves the gold button off.
                    this.gemsButton.interactable = this.tData.Gems != 0;

                    // Below the configured level, a player who has never bought gems cannot trade
                    // with them; the required level is shown next to the button.
                    if ((Game.instance.user.Level < Game.instance.data.constants.tradeGemsMinLevel) && !(bool)Game.instance.user.HasBoughtGems)
                    {
                        this.gemsButton.interactable = false;
                        this.gemMinLevelOfferContent.gameObject.SetActive(true);
                        this.gemMinLevelOffer.text = Game.instance.data.constants.tradeGemsMinLevel.ToString();
                    }
                }
                else if (this.tradeMode == TradeControl.Mode.Request)
                {
                    // Fulfilling with a currency needs a held item and a positive price in that
                    // currency; a zero price shows "-" below.
                    this.goldFulfillButton.interactable = iip != null && this.tData.Gold > 0;
                    this.gemsFulfillButton.interactable = iip != null && this.tData.Gems > 0;
                    this.goldFulfillButton.text = Game.instance.text.GetText("fulfill");
                    this.gemsFulfillButton.text = Game.instance.text.GetText("fulfill");
                    this.goldAmount.text = this.tData.Gold > 0 ? Utils.abreviateNumber(this.tData.Gold) : "-";
                    this.gemsAmount.text = this.tData.Gems > 0 ? Utils.abreviateNumber(this.tData.Gems) : "-";

                    if ((Game.instance.user.Level < Game.instance.data.constants.tradeGemsMinLevel) && !(bool)Game.instance.user.HasBoughtGems)
                    {
                        this.gemsFulfillButton.interactable = false;
                        this.gemMinLevelRequestContent.gameObject.SetActive(true);
                        this.gemMinLevelRequest.text = Game.instance.data.constants.tradeGemsMinLevel.ToString();
                    }
                }
                else if (this.tradeMode == TradeControl.Mode.City)
                {
                    // City trades are fulfilled only through fulfillButton, so the gold and gems
                    // buy buttons and the separator text are hidden.
                    this.cityTradeContent.gameObject.SetActive(true);
                    this.goldButton.gameObject.SetActive(false);
                    this.gemsButton.gameObject.SetActive(false);
                    this.inBetweenText.text = string.Empty;
                    this.fulfillButton.text = Game.instance.text.GetText("fulfill");
                    this.fulfillHearts.text = "+1";
                    this.requesterTitle.text = Game.instance.text.GetText("requested_by");

                    // SingleOrDefault gives null when no member has this id and throws if more
                    // than one does.
                    CityMember requester = Game.instance.user.City.members.Where(x => x.id == this.tData.UserId).SingleOrDefault();
                    long requesterRank = 0;

                    if (requester != null)
                    {
                        // The requester's rank comes from the player's own stats when the
                        // requester is the player, otherwise from the member record; it stays 0
                        // when no member matched.
                        requesterRank = requester.isUser ? Game.instance.user.AchievementStats.pvpSeasonRank.value : requester.achievementStats.pvpSeasonRank.value;
                    }

                    this.requesterName.text = requester != null ? requester.name : string.Empty;
                    // The epic material prefix is used only for ranks greater than
                    // pvpNoIconRanking and no greater than pvpEpicRanking; any other rank gets the
                    // normal level material.
                    this.requesterLevel.text = requester != null ? string.Format("{0}{1}",
                        (requesterRank > Game.instance.data.Constants.pvpNoIconRanking && requesterRank <= Game.instance.data.Constants.pvpEpicRanking ? StylesUtils.MATERIAL_LEVEL_EPIC : StylesUtils.MATERIAL_LEVEL_NORMAL),
                        Utils.FormatNumber(requester.level)) : string.Empty;

                    this.requesterLevelIcon.LoadAsync(Game.instance.data.GetLevelIconName(requesterRank));

                    // Enabled only while the trade still has a count and the player holds at least
                    // one matching item.
                    this.fulfillButton.interactable = this.tData.Count > 0 && iip != null && iip.Quantity > 0;
                }
            }
            else
            {
                // No trade data: every text is blanked and every action button disabled, whatever
                // the mode.
                this.itemLevel.text =
                this.itemPrice.text = string.Empty;
                this.itemType.LoadAsync("invisible");
                this.itemName.text =
                this.tradeQuantityLeft.text =
                this.inventoryQuantity.text =
                this.goldButton.text =
                this.gemsButton.text =
                this.gemMinLevelOffer.text =
                this.gemMinLevelRequest.text = string.Empty;

                this.goldButton.interactable = false;
                this.gemsButton.interactable = false;

                this.goldButton.buttonText.gameObject.SetActive(false);
                this.gemsButton.buttonText.gameObject.SetActive(false);

                this.fulfillHearts.text =
                this.fulfillButton.text = string.Empty;
                this.fulfillButton.interactable = false;

                this.goldFulfillButton.interactable = false;
                this.goldFulfillButton.text = string.Empty;

                this.gemsFulfillButton.interactable = false;
                this.gemsFulfillButton.text = string.Empty;

                this.inBetweenText.text =
                this.requesterTitle.text =
                this.requesterName.text =
                this.requesterLevel.text = string.Empty;
            }
        }

        private void OnGems()
        {
            // Nothing happens until OnUpdateUI has found the item definition.
            if (_iData == null) return;
            if (this.tradeMode == TradeControl.Mode.Offer)
            {
                InventoryItem item = Game.instance.user.FindInventoryItemByUid(_iData.uid);

                long storage = Game.instance.user.StorageCapacity;
                long free = storage - Game.instance.user.InventoryCount;

                long itemUseCost = this.tData.Gems;

                // Space rule: a type other than "si" needs at least one free inventory slot; "si"
                // needs no held stack or a stack smaller than storage capacity; "ch" always
                // passes. With a capacity of 50 and 50 items held, free is 0, so only "si" and
                // "ch" items can still be bought.
                if ((_iData.type != "si" && free > 0) || (_iData.type == "si" && (item == null || (long)item.Q < storage)) || _iData.type == "ch")
                {
                    // The cost is the trade's gem price; if the balance is short, the missing-gems
                    // popup opens instead of the confirm dialog.
                    if (Game.instance.user.Gems >= itemUseCost)
                    {
                        this.confirmControl.gameObject.SetActive(true);
                        // The purchase is sent only when the dialog returns Confirm; any other
                        // result leaves the trade untouched.
                        this.confirmControl.Init((result) =>
                        {
                            if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
                                this.TradePurchase(true);
                        });
                    }
                    else
                    {
                        PopupUtils.MissingGemsShow();
                    }
                }
                else if (_iData.type == "si")
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_trade_si_full"), InfoPanel.MessageType.Error);
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_inventory_full"), InfoPanel.MessageType.Error);
                }
            }
            else if (this.tradeMode == TradeControl.Mode.Request)
            {
                // In Request mode gems go straight to TradeFulfill; the button was enabled only
                // when a held item and a gem price exist.
                this.TradeFulfill(true);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
            }
        }

        private void OnGold()
        {
            if (_iData == null) return;
            if (this.tradeMode == TradeControl.Mode.Offer)
            {
                InventoryItem item = Game.instance.user.FindInventoryItemByUid(_iData.uid);

                long storage = Game.instance.user.StorageCapacity;
                long free = storage - Game.instance.user.InventoryCount;

                // Same space rule as OnGems. The gold balance is not rechecked here, because
                // OnUpdateUI already disabled the gold button when gold was short.
                if ((_iData.type != "si" && free > 0) || (_iData.type == "si" && (item == null || (long)item.Q < storage)) || _iData.type == "ch")
                {
                    this.TradePurchase(false);
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectCoins);
                }
                else if (_iData.type == "si")
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_trade_si_full"), InfoPanel.MessageType.Error);
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_inventory_full"), InfoPanel.MessageType.Error);
                }
            }
            else if (this.tradeMode == TradeControl.Mode.Request)
            {
                // Gold requests are capped at a rounded share of the player's net worth. With a
                // share of 0.1 and net worth 20000, the cap is about 2000 after roundToNiceNumber,
                // so a 2500-gold request is refused with a warning.
                if (this.tData.Gold <= Utils.roundToNiceNumber(Game.instance.data.Constants.tradeMaxGoldNetworthPercent * Game.instance.user.AchievementStats.nw))
                {
                    this.TradeFulfill(false);
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectCoins);
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_trade_networth"), InfoPanel.MessageType.Error);
                }
            }
        }

        private void OnCityFulfill()
        {
            // City fulfill always passes false; the CityTradeFulfill command sends no currency or
            // cost.
            this.TradeFulfill(false);
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectCoins);
        }

        private void TradePurchase(bool useGems)
        {
            // Subscribed before sending so the reply is caught; OnServerResponse unsubscribes
            // itself, so each send adds exactly one handler.
            this._command.onServerResponseEvent += this.OnServerResponse;
            // Static flag that tells the trade-gone event whether the failed action was a
            // purchase; fulfill paths set it to false.
            TradeAlreadyGoneEvent.isLastActionPurchase = true;
            this._command.Send("command", "TradePurchase",
                "itemUid", this.tData.ItemUid,
                "itemQuality", this.tData.Quality,
                "useGems", useGems,
                "cost", useGems ? this.tData.Gems : this.tData.Gold);
            // Set at send time rather than on reply, so onExit reports a change even if the popup
            // closes before the server answers.
            _hasDataChanged = true;
        }

        private void TradeFulfill(bool useGems)
        {
            // Without a held item nothing is sent and no flag changes.
            InventoryItemProxy iip = Game.instance.user.FindInventoryItemProxy(this.tData.ItemUid, this.tData.Quality, 1);

            if (iip != null)
            {
                // The local traded count goes up as soon as a held item is found, before the
                // confirm popup or any server reply.
                iip.InventoryItem.TradedCount.Set(iip.InventoryItem.TradedCount + 1);

                // When the held item found is better than the trade asks for, for example quality
                // 3 against a requested quality 1, the player must confirm before the command is
                // sent.
                if (iip.Quality > this.tData.Quality)
                {
                    AlertPopupControl apc = PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("using_higher_quality_top"),
                        string.Empty,
                        Game.instance.text.GetText("confirm"),
                        string.Empty, () =>
                        {
                            if (useGems)
                            {
                                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
                            }
                            else
                            {
                                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectCoins);
                            }

                            // Everything below runs only from the popup's confirm callback, so
                            // closing the popup another way sends nothing.
                            this._command.onServerResponseEvent += this.OnServerResponse;
                            TradeAlreadyGoneEvent.isLastActionPurchase = false;

                            // Player trades send the currency, cost and quality of the item used.
                            // City trades send the trade key and the uid of the held item, and
                            // only the city fulfill button is disabled.
                            if (this.tradeMode != TradeControl.Mode.City)
                            {
                                this._command.Send("command", "TradeFulfill",
                                    "itemUid", this.tData.ItemUid,
                                    "itemQuality", this.tData.Quality,
                                    "useGems", useGems,
                                    "cost", useGems ? this.tData.Gems : this.tData.Gold,
                                    "usedItemQuality", iip.Quality);
                                this.goldButton.interactable = false;
                                this.gemsButton.interactable = false;
                            }
                            else
                            {
                                this._command.Send("command", "CityTradeFulfill",
                                    "tradeKey", this.tData.TradeKey,
                                    "usedItemQuality", iip.Quality,
                                    "itemUid", iip.Uid);
                                this.fulfillButton.interactable = false;
                            }

                            _hasDataChanged = true;
                        });
                    // The popup's body texts and material are set after it is created; they show
                    // the quality of the item about to be used.
                    apc.config.topBody = Game.instance.text.GetText("using_higher_quality_fulfill");
                    apc.config.bottomBody = Utils.FormatTitle(Game.instance.text.GetText(string.Format("{0}{1}",
                    "item_quality_",
                    iip.Quality)));
                    // The popup's material array is indexed directly by quality value, so it needs
                    // an entry for every quality a held item can have.
                    apc.config.bottomBodyMat = apc.qualitiesMat[iip.Quality];
                }
                else
                {
                    // Same sends as the confirm callback above, but without the sound, which
                    // OnGems, OnGold or OnCityFulfill already played.
                    this._command.onServerResponseEvent += this.OnServerResponse;
                    TradeAlreadyGoneEvent.isLastActionPurchase = false;

                    if (this.tradeMode != TradeControl.Mode.City)
                    {
                        this._command.Send("command", "TradeFulfill",
                            "itemUid", this.tData.ItemUid,
                            "itemQuality", this.tData.Quality,
                            "useGems", useGems,
                            "cost", useGems ? this.tData.Gems : this.tData.Gold,
                            "usedItemQuality", iip.Quality);
                        this.goldButton.interactable = false;
                        this.gemsButton.interactable = false;
                    }
                    else
                    {
                        this._command.Send("command", "CityTradeFulfill",
                            "tradeKey", this.tData.TradeKey,
                            "usedItemQuality", iip.Quality,
                            "itemUid", iip.Uid);
                        this.fulfillButton.interactable = false;
                    }

                    _hasDataChanged = true;
                }
            }
        }

        private void OnServerResponse()
        {
            // Unsubscribing first keeps the handler count at zero between actions, matching the
            // one subscription per send.
            this._command.onServerResponseEvent -= this.OnServerResponse;

            if (!_isLastActionError)
            {
                // A caller-supplied onAction replaces both the effect and the refresh, so that
                // caller must refresh the listing itself.
                if (this.onAction != null)
                {
                    Utils.Fire(this.onAction);
                }
                else
                {
                    // Offer purchases animate the item into storage, while Request and City
                    // fulfills animate it toward itemTarget; both use the sprite currently shown
                    // on itemControl.
                    if (this.tradeMode == TradeControl.Mode.Offer)
                    {
                        Game.instance.fxManager.StoreItem(this.itemControl.rectTransform, this.itemControl.spriteItemImage.GetTargetSprite());
                    }
                    else if (this.tradeMode == TradeControl.Mode.Request || this.tradeMode == TradeControl.Mode.City)
                    {
                        Game.instance.fxManager.FullfillRequestItem(this.itemTarget, this.itemControl.spriteItemImage.GetTargetSprite());
                    }

                    this.RefreshItem();
                }
            }
            else
            {
                // After a trade-gone event only the refresh runs, and _isLastActionError stays set
                // until the refresh answers.
                this.RefreshItem();
            }
        }

        private void RefreshItem()
        {
            // Skips the call while a refresh is still waiting, so several triggers in a row send
            // only one request.
            if (!this._refreshCommand.isInCall)
            {
                this._refreshCommand.onServerResponseEvent += this.OnRefreshCommandServerResponse;

                if (this.tradeMode != TradeControl.Mode.City)
                {
                    // tradeType is the lower-cased mode name, so Offer sends "offer" and Request
                    // sends "request"; City trades are looked up by their trade key instead.
                    this._refreshCommand.Send("command", "GetTradeItem",
                            "itemUid", this.tData.ItemUid,
                            "itemQuality", this.tData.Quality,
                            "tradeType", this.tradeMode.ToString().ToLower());
                }
                else
                {
                    this._refreshCommand.Send("command", "GetCityTradeItem",
                            "tradeKey", this.tData.TradeKey);
                }
            }
        }

        private void OnRefreshCommandServerResponse()
        {
            this._refreshCommand.onServerResponseEvent -= this.OnRefreshCommandServerResponse;

            // Only a refresh reply clears the error, so a later successful action shows its effect
            // again.
            _isLastActionError = false;
        }

        private void OnExit()
        {
            Utils.Fire(this.onExit, _hasDataChanged);
            // Cleared so the Shutdown that follows does not pass the same result to the same
            // listener again.
            this.onExit = null;
            WindowManager.instance.RemovePopupWindow(null);
        }

        private void OnGetItem(object sender, NetworkEventDispatcher.EventArgs args)
        {
            GetTradeItemEvent e = args.evt as GetTradeItemEvent;
            Dictionary<string, object> data = e.item;

            // The event payload is merged into the current trade data, handed unchanged to
            // onTradeItemDataChange, and then the whole popup is redrawn from the merged data.
            this.tData.UpdateFrom(data);

            Utils.Fire(this.onTradeItemDataChange, data);

            this.UpdateUI();
        }

        /**
		 * Instance Serialized Fields
		 */

        public ButtonController exitButton;

        public TextMeshProUGUI itemName;

        public TextMeshProUGUI qualityText;

        public RectTransform itemContent;

        public ItemControl itemPrefab;
        /// <summary>
        /// Created from itemPrefab on the first redraw that has data, and reused after that;
        /// OnServerResponse reads its sprite for the effects.
        /// </summary>
        private ItemControl itemControl;

        public TextMeshProUGUI itemLevel;

        public TextMeshProUGUI itemValue;

        public TextMeshProUGUI itemPrice;

        public TextMeshProUGUI tradeQuantityText;

        public TextMeshProUGUI tradeQuantityLeft;

        public TextMeshProUGUI inventoryQuantityText;

        public TextMeshProUGUI inventoryQuantity;

        public ImageLoader itemType;

        public Material[] qualitiesMaterials;

        /// <summary>
        /// Material for the stock count when the player holds the item; redMat is used when the
        /// count is 0.
        /// </summary>
        public Material defaultMat;

        public Material redMat;

        /// <summary>
        /// Destination of the fulfill effect in Request and City modes.
        /// </summary>
        public FxTarget itemTarget;


        public RectTransform offerContent;

        public ButtonController gemsButton;

        public ButtonController goldButton;

        /// <summary>
        /// Shown with the required level when the gem option is locked by level in Offer mode;
        /// gemMinLevelRequestContent does the same in Request mode.
        /// </summary>
        public RectTransform gemMinLevelOfferContent;

        public TextMeshProUGUI gemMinLevelOffer;

        public RectTransform gemMinLevelRequestContent;

        public TextMeshProUGUI gemMinLevelRequest;

        public TextMeshProUGUI inBetweenText;


        public RectTransform requestContent;

        public RectTransform goldContent;

        public RectTransform gemContent;

        public TextMeshProUGUI goldAmount;

        public TextMeshProUGUI gemsAmount;

        public ButtonController goldFulfillButton;

        public ButtonController gemsFulfillButton;


        public RectTransform cityTradeContent;

        public ButtonController fulfillButton;

        public TextMeshProUGUI fulfillHearts;

        public TextMeshProUGUI requesterTitle;

        public TextMeshProUGUI requesterName;

        public TextMeshProUGUI requesterLevel;

        public ImageLoader requesterLevelIcon;


        /// <summary>
        /// Confirm dialog opened by OnGems before a gem purchase; the purchase is sent only on
        /// Confirm.
        /// </summary>
        public ConfirmGemsPurchaseControl confirmControl;
    }
}
