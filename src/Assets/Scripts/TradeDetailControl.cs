/*
 * Runs the detail panel for one trade slot. On an empty slot it lets the player build an offer
 * from an owned item, a request for an item, or a city request, each with its own quality,
 * quantity, currency and price. On a slot that already holds a trade it shows that trade read-only
 * and can cancel it. State lives in backing fields whose property setters clamp values and set off
 * one another: choosing an item resets price, quantity and quality, a quality change re-derives
 * the price, a quantity change re-clamps the price, and each price change redraws the amounts
 * after tax. UpdateUI shows panels according to trade.Creation and mode, then UpdateInStock,
 * UpdateInTrade and UpdateTitles fill in the figures; UpdateInTrade asks the server for market
 * data, and OnGetTradeItem stores the reply. Warnings raised while the price is clamped are only
 * flagged, and Update shows them on later frames.
 */
namespace Bellanor
{
    using System;
    using UnityEngine;
    using UnityEngine.UI;
    using System.Collections.Generic;

    public class TradeDetailControl : Control
    {
        /// <summary>
        /// Chosen from trade.Creation and the trade's type in the trade setter, or by the picker
        /// callbacks. None shows the creation panel, Offer works on an owned inventory item, and
        /// Request and City work on a bare item definition.
        /// </summary>
        public enum Mode
        {
            None,

            Offer,
            Request,
            City,
        }

        /// <summary>
        /// Latest market figures (count, best gold, best gems) from the GetTradeItem reply. Written
        /// through the tradeItemData property so the labels refresh; OnCreate clears the field
        /// directly to drop the previous slot's figures.
        /// </summary>
        private TradeItemData _tradeItemData;
        /// <summary>
        /// Item picked for Request or City mode; Offer mode uses _inventoryItemProxy instead. The
        /// mode and trade setters clear both fields without running the property resets.
        /// </summary>
        private ItemData _itemData;
        private InventoryItemProxy _inventoryItemProxy;
        /// <summary>
        /// Kept in 0..16 by the quality setter.
        /// </summary>
        private long _quality;
        private long _quantity;
        /// <summary>
        /// One command object is reused for every create and cancel; OnCreate subscribes
        /// OnTradeCreated to its response, and that handler unsubscribes itself.
        /// </summary>
        private ServerCommand _command = new ServerCommand();

        /// <summary>
        /// The price setter runs inside setter chains, so it only raises these flags; Update later
        /// pushes one message per frame.
        /// </summary>
        private bool _showNetworthError;
        private bool _showMaxGoldError;
        private bool _showMinGoldError;
        /// <summary>
        /// Last gold price above the minimum. The price setter uses it so that a step up from the
        /// minimum returns to this price instead of adding a fresh step.
        /// </summary>
        private long _lastGoldStep;

        /// <summary>
        /// Assigning refreshes the best and on-trade labels through UpdateInTrade, unless
        /// UpdateInTrade decides a new server request is needed.
        /// </summary>
        private TradeItemData tradeItemData { get { return _tradeItemData; } set { _tradeItemData = value; UpdateInTrade(); } }
        private ItemData itemData
        {
            get { if (_itemData != null) return _itemData; return null; }
            set
            {
                // Order matters for a non-null item: quality is reset to 0 before OnCurrencyGold
                // reads it to pick the default price, and gold is toggled on first so the price
                // setter takes its gold branch. _lastGoldStep is zeroed so a step from the
                // previous item cannot be restored.
                _itemData = value;
                if (_itemData != null)
                {
                    _lastGoldStep = 0;
                    price = 0;
                    quantity = 1;
                    quality = 0;

                    currencyGems.isToggled = false;
                    currencyGold.isToggled = true;

                    OnCurrencyGold();
                }
                // Runs for null as well, so clearing the item still refreshes the server figures.
                UpdateInTrade();
            }
        }

        private InventoryItemProxy inventoryItemProxy
        {
            get { return _inventoryItemProxy; }
            set
            {
                _inventoryItemProxy = value;
                if (_inventoryItemProxy != null)
                {
                    _lastGoldStep = 0;
                    price = 0;
                    quantity = 1;
                    // In Offer mode the quality setter pins quality to the proxy's quality in any
                    // case; setting it here also refreshes the labels and the price.
                    quality = _inventoryItemProxy.Quality;

                    currencyGems.isToggled = false;
                    currencyGold.isToggled = true;

                    OnCurrencyGold();
                }

                UpdateInTrade();
            }
        }

        /// <summary>
        /// Besides storing the value, every assignment redraws the quality label and the step
        /// buttons, and on an empty slot it can re-derive the price. It also refreshes titles,
        /// server figures and stock.
        /// </summary>
        private long quality
        {
            get { return _quality; }
            set
            {
                _quality = value;
                // Clamped to 0..16, so stepping past either end has no effect: 17 becomes 16 and
                // -1 becomes 0.
                _quality = Math.Max(0, Math.Min(16, _quality));

                // Only materials 0..6 are indexed, so quality 9 uses the colour at index 6.
                qualityText.fontSharedMaterial = qualitiesColor[Math.Min(Convert.ToInt32(_quality), 6)];
                qualityText.text = Game.instance.text.GetText("item_quality_" + _quality);
                // Creation 0 means the slot holds no trade yet and the player is building one.
                // Every other value is an existing trade shown read-only.
                if (this.trade.Creation == 0)
                {
                    if (this.mode == Mode.Request || (this.mode == Mode.City))
                    {
                        qualityPlus.gameObject.SetActive(_quality < 16);
                        qualityMinus.gameObject.SetActive(_quality > 0);

                        // itemData is dereferenced here without a null check, so Request and City
                        // modes expect an item to be chosen before quality is set.
                        if(this.itemData.type == "ch")
                        {
                            qualityText.text = "-";
                        }
                        // "si" and "ch" items have no quality. A positive value re-enters this
                        // setter with 0, and that second pass stops the recursion because it no
                        // longer sees a positive value.
                        if(this.itemData.type == "si" || this.itemData.type == "ch")
                        {
                            if(_quality > 0)
                            {
                                quality = 0;
                            }
                            qualityPlus.gameObject.SetActive(false);
                            qualityMinus.gameObject.SetActive(false);
                        }
                        itemControl.quality = Convert.ToInt32(_quality);
                    }
                    else if (this.mode == Mode.Offer)
                    {
                        qualityPlus.gameObject.SetActive(false);
                        qualityMinus.gameObject.SetActive(false);

                        if (this.inventoryItemProxy.ItemData.type == "ch")
                        {
                            qualityText.text = "-";
                        }
                        // Offer quality is locked to the owned item. Any other value re-enters the
                        // setter with the proxy's quality, which then passes this check.
                        if (quality != this.inventoryItemProxy.Quality)
                        {
                            quality = this.inventoryItemProxy.Quality;
                        }
                    }
                    // City mode keeps its price untouched. In other modes the price returns to the
                    // item's default for the new quality. _lastGoldStep is zeroed first so the
                    // price setter cannot jump back to a step remembered at the old quality.
                    if (this.itemData != null && (mode != Mode.City))
                    {
                        _lastGoldStep = 0;
                        price = InventoryItem.FindItemPriceByQuality(itemData, quality);
                    }
                }
                else
                {
                    // Shown for an existing trade, but UpdateUI makes them non-interactive there.
                    qualityPlus.gameObject.SetActive(true);
                    qualityMinus.gameObject.SetActive(true);
                    // Only the "ch" dash is needed here; the lookup is guarded because the trade
                    // data or its item may be missing.
                    if (this.trade.Data != null && !string.IsNullOrEmpty(this.trade.Data.Uid) && Game.instance.data.Items.ContainsKey(this.trade.Data.Uid))
                    {
                        var tmpData = Game.instance.data.FindItem(this.trade.Data.Uid);
                        if (tmpData.type == "ch")
                        {
                            qualityText.text = "-";
                        }
                    }
                }
                // A changed quality in Request or City mode makes UpdateInTrade send a fresh
                // GetTradeItem, because it compares against _lastGetTradeItemQuality.
                this.UpdateTitles();
                this.UpdateInTrade();
                this.UpdateInStock();
            }
        }
        private long quantity
        {
            get { return _quantity; }
            set
            {
                // Stored first, then clamped by mode. City mode does no clamping here:
                // UpdateCityTradeQuantity clamps before it assigns.
                _quantity = value;

                if((this.mode != Mode.City))
                {
                    if (this.trade.Creation == 0)
                    {
                        if (this.mode == Mode.Offer)
                        {
                            // Offer quantity is clamped to 1..min(owned quantity, offer cap), with
                            // the cap taken from the premium or normal constant. Example: owning
                            // 30 with a cap of 20, typing 50 gives 20 and typing 0 gives 1.
                            _quantity = Math.Max(1, Math.Min(Math.Min(this.inventoryItemProxy.Quantity, this.trade.Premium ? Game.instance.data.Constants.tradeMaxQuantityOfferPremium : Game.instance.data.Constants.tradeMaxQuantityOffer), _quantity));

                            quantityPlus.gameObject.SetActive(_quantity < Math.Min(this.inventoryItemProxy.Quantity, this.trade.Premium ? Game.instance.data.Constants.tradeMaxQuantityOfferPremium : Game.instance.data.Constants.tradeMaxQuantityOffer));
                            quantityMinus.gameObject.SetActive(_quantity > 1);
                        }
                        else if (this.mode == Mode.Request)
                        {
                            // Request quantity is limited only by the request cap (premium or
                            // normal), since the items are not owned yet.
                            _quantity = Math.Max(1, Math.Min(this.trade.Premium ? Game.instance.data.Constants.tradeMaxQuantityRequestPremium : Game.instance.data.Constants.tradeMaxQuantityRequest, _quantity));

                            quantityPlus.gameObject.SetActive(_quantity < (this.trade.Premium ? Game.instance.data.Constants.tradeMaxQuantityRequestPremium : Game.instance.data.Constants.tradeMaxQuantityRequest));
                            quantityMinus.gameObject.SetActive(_quantity > 1);
                        }

                        // Re-assigning runs the price clamps again. In Request mode the price is
                        // capped at the balance divided by quantity, so a larger quantity can
                        // lower it.
                        price = price;
                    }
                    else
                    {
                        quantityPlus.gameObject.SetActive(true);
                        quantityMinus.gameObject.SetActive(true);
                    }
                }
                else 
                {
                    // Plus is hidden once the city cap for the current type and quality is
                    // reached.
                    quantityPlus.gameObject.SetActive(_quantity < GetCityTradeCap());
                    quantityMinus.gameObject.SetActive(_quantity > 1);
                }

                quantityText.text = Utils.FormatNumber(_quantity, ',');
            }
        }
        /// <summary>
        /// Every assignment goes through minimum, maximum and balance clamps when the slot is
        /// empty, then redraws amount and amountOther. The final value can differ from the one
        /// assigned, which is why callers read price back after writing it.
        /// </summary>
        private long price
        {
            get { return _price; }
            set
            {
                // Default price
                long minPrice = 2;
                // Floor is the item's base price, taken from the owned item first, then from the
                // picked item, else 2. Existing trades keep the floor of 2.
                if (this.trade.Creation == 0)
                {
                    minPrice = this.inventoryItemProxy != null ? this.inventoryItemProxy.ItemData.price : (this.itemData != null ? this.itemData.price : 2);
                    string tmpType = this.inventoryItemProxy != null ? this.inventoryItemProxy.ItemData.type : (this.itemData != null ? this.itemData.type : string.Empty);
                    if (tmpType == "si")
                    {
                        // "si" items use a fifth of the base price, never below 2. Example: base
                        // 23 gives 23 / 5 = 4 in integer division; base 7 gives 1, which is raised
                        // to 2.
                        minPrice = Math.Max(2, Convert.ToInt64(Utils.RealRound(minPrice / 5)));
                    }
                }
                // Before the value changes, the old gold price is remembered as a step unless it
                // sat exactly at the floor, so _lastGoldStep tracks the last price above the
                // minimum.
                if (this.currencyGold.isToggled && value != _price && _price != minPrice)
                {
                    _lastGoldStep = _price;
                }

                // True when the price is moving up from the floor and a remembered step at or
                // above the floor exists. Example: floor 45 and price 50; minus gives 40, which
                // clamps to 45 while 50 is remembered; plus then gives 45 + 10 = 55, but this flag
                // restores 50.
                bool lastStepPrice = _price == minPrice && value > _price && _lastGoldStep > minPrice - 1;

                _price = value;

                if (this.trade.Creation == 0)
                {
                    // Make sure last step price are considered at the moment to calculate min price
                    if(lastStepPrice && this.currencyGold.isToggled)
                    {
                        // The restored step still passes through the maximum and balance clamps
                        // below.
                        _price = _lastGoldStep;
                    }

                    // Gems are clamped to at most item level × 25 × the quality multiplier, but
                    // never below tradeMinGems, because the outer Max applies last. Example: level
                    // 4 with multiplier 1 caps at 100, so 500 becomes 100.
                    if (currencyGems.isToggled)
                    {
                        long minGemsPrice = 0;
                        if (this.inventoryItemProxy != null)
                        {
                            minGemsPrice = Convert.ToInt64(Mathf.Floor(this.inventoryItemProxy.ItemData.level * 25 * InventoryItem.GetQualityMultiplier(this.inventoryItemProxy.Quality)));
                        }
                        else if (this.itemData != null)
                        {
                            minGemsPrice = Convert.ToInt64(Mathf.Floor(this.itemData.level * 25 * InventoryItem.GetQualityMultiplier(Convert.ToInt32(quality))));
                        }
                        _price = Math.Max(Game.instance.data.Constants.tradeMinGems, Math.Min(minGemsPrice, _price));
                    }
                    else
                    {
                        // The gold maximum is a base value times a multiplier for the item type.
                        // The base is the base price times the quality multiplier, or for "ch"
                        // items a fixed entry from StaticData.CH_PRICES keyed by uid.
                        long maxPrice = 0;
                        if (this.inventoryItemProxy != null)
                        {
                            long absMinPrice = 0;
                            if (this.inventoryItemProxy.ItemData.type == "ch")
                            {
                                absMinPrice = StaticData.CH_PRICES[this.inventoryItemProxy.Uid];
                            }
                            else
                            {
                                absMinPrice = Convert.ToInt64(Math.Floor(this.inventoryItemProxy.ItemData.price * InventoryItem.GetQualityMultiplier(this.inventoryItemProxy.Quality)));
                            }
                            int multiplier = this.inventoryItemProxy.ItemData.type == "si" ? Game.instance.data.Constants.tradeSiMaxMultiplier : Game.instance.data.Constants.tradeItemMaxMultiplier;
                            maxPrice = absMinPrice * multiplier;
                        }
                        else if (this.itemData != null)
                        {
                            long absMinPrice = 0;
                            if (this.itemData.type == "ch")
                            {
                                absMinPrice = StaticData.CH_PRICES[this.itemData.uid];
                            }
                            else
                            {
                                absMinPrice = Convert.ToInt64(Math.Floor(this.itemData.price * InventoryItem.GetQualityMultiplier(Convert.ToInt32(quality))));
                            }
                            int multiplier = this.itemData.type == "si" ? Game.instance.data.Constants.tradeSiMaxMultiplier : Game.instance.data.Constants.tradeItemMaxMultiplier;
                            maxPrice = absMinPrice * multiplier;
                        }

                        // The maximum is also limited to tradeMaxGoldNetworthPercent of the
                        // player's AchievementStats.nw, rounded, whichever of the two is smaller.
                        long maxNetworth = (long)Utils.RealRound((Game.instance.data.Constants.tradeMaxGoldNetworthPercent * Game.instance.user.AchievementStats.nw));
                        maxPrice = Math.Min(maxNetworth, maxPrice);

                        // Warnings are raised only for non-city slots. Each sets a flag for Update
                        // to show instead of pushing a message during the setter chain.
                        if(!this.trade.IsCity)
                        {
                            // Both checks compare the price before clamping. When the net-worth
                            // limit is the one that binds, the net-worth warning takes the place
                            // of the max-gold one.
                            if (maxPrice == maxNetworth && _price > maxNetworth)
                            {
                                this._showNetworthError = true;
                            }
                            else if (_price > maxPrice)
                            {
                                this._showMaxGoldError = true;
                            }

                            // Raised when even the minimum price for a request is more gold than
                            // the player holds.
                            if (this.mode == Mode.Request && minPrice > Game.instance.user.Gold)
                            {
                                this._showMinGoldError = true;
                            }
                        }

                        // Applied in order: the item maximum, then tradeMaxGold, then raised to
                        // minPrice, so the minimum wins when a cap is below it. Example: minPrice
                        // 100 and maxPrice 80 give 100.
                        _price = Math.Max(minPrice, Math.Min(Game.instance.data.Constants.tradeMaxGold, Math.Min(maxPrice, _price)));
                    }
                    // A request's price may not exceed the player's balance divided by quantity,
                    // and is at least 1. Example: 1000 gold and quantity 3 give 1000 / 3 = 333.33,
                    // rounded by Utils.RealRound, as the ceiling.
                    if (this.mode == Mode.Request)
                    {
                        // A quantity of 0 divides by 1 instead.
                        float factor = quantity > 0 ? quantity : 1;
                        if (currencyGold.isToggled)
                        {
                            _price = Convert.ToInt64(Math.Max(1f, Math.Min(Utils.RealRound(Game.instance.user.Gold / factor), _price)));
                        }
                        else
                        {
                            _price = Math.Max(1, Math.Min(Mathf.FloorToInt(Utils.RealRound(Game.instance.user.Gems / factor)), _price));
                        }
                    }
                }

                // Runs in every mode, existing trades included, so amountOther always matches the
                // shown price.
                if (this.mode == Mode.Request)
                {
                    if (currencyGold.isToggled)
                    {
                        // price − price × (1 − rate) equals price × rate. Example: with a gold
                        // rate of 0.9 and a price of 1000, 1000 − 100 shows 900.
                        float diff = (Trade.GoldTaxRate - 1);
                        float moneyPaidInTax = _price * (diff * -1);
                        float paidWithTax = price - moneyPaidInTax;
                        double formatWithTax = Math.Floor(paidWithTax);

                        amountOther.text = Utils.FormatNumber(formatWithTax, ',');
                    }
                    else
                    {
                        float diff = (Trade.GemsTaxRate - 1);
                        float diffOriginal = _price * (diff * -1);
                        float paidWithTax = price - diffOriginal;
                        double formatWithTax = Math.Floor(paidWithTax);

                        amountOther.text = Utils.FormatNumber(formatWithTax, ',');
                    }
                }
                else
                {
                    // Offers and city trades show price × rate rounded down. Example: with a rate
                    // of 0.95, a price of 333 gives 316.35, shown as 316.
                    if (currencyGold.isToggled)
                    {
                        float taxOriginal = Trade.GoldTaxRate;
                        float moneyPaidInTax = _price * taxOriginal;
                        double formatReceivedAfterTax = Math.Floor(moneyPaidInTax);

                        amountOther.text = Utils.FormatNumber(formatReceivedAfterTax, ',');
                    }
                    else
                    {
                        float taxOriginal = Trade.GemsTaxRate;
                        float moneyPaidInTax = _price * taxOriginal;
                        double formatReceivedAfterTax = Math.Floor(moneyPaidInTax);

                        amountOther.text = Utils.FormatNumber(formatReceivedAfterTax, ',');
                    }
                }
                
                // Shows the clamped value, not the value that was assigned.
                amount.text = Utils.FormatNumber(_price, ',');
            }
        }

        private long _price;
        private Mode _mode;
        /// <summary>
        /// Assigning a different mode clears both item fields through their backing fields,
        /// skipping the resets, then rebuilds the UI; assigning the same mode does nothing. The
        /// picker callbacks write _mode directly so the item they set next is not wiped.
        /// </summary>
        public Mode mode { 
            get { return _mode; }  
            set 
            { 
                if (_mode != value)
                {
                    _itemData = null;
                    _inventoryItemProxy = null;
                    _mode = value;

                    this.UpdateUI();
                }
            }
        }

        private Trade _trade;
        /// <summary>
        /// Moves the onChanges subscription from the old trade to the new one, clears mode and
        /// items, then derives the mode. An existing trade becomes City, Request or Offer from
        /// IsCity and Data.Type; an empty city slot becomes City; an empty normal slot stays None
        /// and shows the creation panel.
        /// </summary>
        public Trade trade { 
            get { return _trade; } 
            set 
            {
                if(_trade != null)
                {
                    // Unsubscribing first also means re-assigning the same trade, as
                    // OnTradeChanges does, leaves a single subscription.
                    _trade.callbackContext.onChanges -= OnTradeChanges;
                }

                _mode = Mode.None;
                _itemData = null;
                _inventoryItemProxy = null;
                _trade = value;

                if (_trade != null)
                {
                    _trade.callbackContext.onChanges += OnTradeChanges;

                    if (_trade.Creation > 0)
                    {
                        _mode = trade.IsCity ? Mode.City : (_trade.Data.Type == "request" ? Mode.Request : Mode.Offer);
                    }
                    else if (trade.IsCity)
                    {
                        _mode = Mode.City;
                    }
                }

                this.UpdateUI(); 
            }
        }

        public RectTransform creationPanel;
        public TMPro.TextMeshProUGUI creationTitle;
        public ButtonController creationOfferButton;
        public ButtonController creationRequestButton;
        public ButtonController upgradeSlotButton;
        public RectTransform detailPanel;
        public TMPro.TextMeshProUGUI title;
		public Material[] qualitiesColor;
		public Material titleNormal;
		public RectTransform itemContent;
        public ItemControl itemPrefab;
        /// <summary>
        /// Built once from itemPrefab on the first UpdateUI and reused for every later item shown.
        /// </summary>
        private ItemControl itemControl;
        public ButtonController infoButton;
        public TMPro.TextMeshProUGUI itemName;
        public LayoutElement rightLayout;
        public TMPro.TextMeshProUGUI qualityTitle;
        public TMPro.TextMeshProUGUI qualityText;
        public ButtonLongPressController qualityPlus;
        public ButtonLongPressController qualityMinus;
        public RectTransform amountPanel;
        public TMPro.TextMeshProUGUI amountTitle;
        public TMPro.TextMeshProUGUI amount;
        public ButtonLongPressController amountPlus;
        public ButtonLongPressController amountMinus;
        public InputField amountInput;
        public Text amountText;
        public TMPro.TextMeshProUGUI quantityTitle;
        public TMPro.TextMeshProUGUI quantityText;
        public ButtonLongPressController quantityPlus;
        public ButtonLongPressController quantityMinus;
        public InputField quantityInput;
        public Text quantityInputText;
        public RectTransform currencyPanel;
        public TMPro.TextMeshProUGUI currencyTitle;
        public ButtonToggleController currencyGems;
        public ButtonToggleController currencyGold;
        public TMPro.TextMeshProUGUI amountOtherTitle;
        public TMPro.TextMeshProUGUI amountOther;
        public TMPro.TextMeshProUGUI inStockTitle;
        public TMPro.TextMeshProUGUI inStock;
        public RectTransform bestPanel;
        public TMPro.TextMeshProUGUI bestTitle;
        public TMPro.TextMeshProUGUI best;
        public RectTransform onTradePanel;
        public TMPro.TextMeshProUGUI onTradeTitle;
        public TMPro.TextMeshProUGUI onTrade;
        public ButtonController createButton;
        public ButtonController cityCreateButton;
        public ButtonController cancelButton;
        public ButtonController cityCancelButton;
        public RectTransform gemsMinLevelContent;
        public TMPro.TextMeshProUGUI gemsMinLevel;
        public ImageLoader[] currencyIcons;
        /// <summary>
        /// Fired when a city trade is cancelled, or when the city picker closes in City mode with
        /// no item chosen.
        /// </summary>
        public Action onCityCancel;

        /// <summary>
        /// Wires every button and input to its handler and fills the fixed labels. Both create
        /// buttons share OnCreate and both cancel buttons share OnCancel, so the mode decides what
        /// is sent.
        /// </summary>
        protected override void Start ()
	    {
		    base.Start();

            infoButton.onClick.AddListener(OnInfo);

	        this.creationOfferButton.onClick.AddListener(OnCreationOffer);
	        this.creationRequestButton.onClick.AddListener(OnCreationRequest);
            this.upgradeSlotButton.onClick.AddListener(OnUpgradeSlot);

	        this.createButton.onClick.AddListener(OnCreate);
	        this.cityCreateButton.onClick.AddListener(OnCreate);
	        this.cancelButton.onClick.AddListener(OnCancel);
	        this.cityCancelButton.onClick.AddListener(OnCancel);

	        this.currencyGems.onToggled += this.OnCurrencyGems;
	        this.currencyGold.onToggled += this.OnCurrencyGold;

	        this.quantityMinus.onTick += this.OnQuantityMinus;
	        this.quantityPlus.onTick += this.OnQuantityPlus;
	        this.quantityInput.onEndEdit.AddListener(this.OnEndQuantityEdit);

	        this.qualityMinus.onTick += this.OnQualityMinus;
	        this.qualityPlus.onTick += this.OnQualityPlus;

	        this.amountMinus.onTick += this.OnAmountMinus;
	        this.amountPlus.onTick += this.OnAmountPlus;
	        this.amountInput.onEndEdit.AddListener(this.OnEndEdit);

            // Changes to the inventory count refresh the in-stock figure.
            Game.instance.user.InventoryCount.onChange += this.OnInventoryChange;

	        this.qualityTitle.text = Game.instance.text.GetText("trade_quality_title");
	        this.quantityTitle.text = Game.instance.text.GetText("trade_quantity_title");
	        this.currencyTitle.text = Game.instance.text.GetText("currency");
	        this.inStockTitle.text = Game.instance.text.GetText("trade_in_stock_title");
	        this.onTradeTitle.text = Game.instance.text.GetText("trade_on_trade_title");

	        var resultText = Game.instance.text.GetText("create");
            this.cityCreateButton.text = this.createButton.text = resultText;
	        resultText = Game.instance.text.GetText("trade_cancel_title");
            this.cityCancelButton.text = cancelButton.text = resultText;

            this.creationOfferButton.text = Game.instance.text.GetText("offer");
            this.creationRequestButton.text = Game.instance.text.GetText("request");
            this.upgradeSlotButton.text = Game.instance.text.GetText("upgrade");
	    }

        /// <summary>
        /// Detaches the handlers attached in Start and the server listener. Setting trade to null
        /// drops the onChanges subscription; UpdateUI returns early for a null trade.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            infoButton.onClick.RemoveListener(OnInfo);
            this.creationOfferButton.onClick.RemoveListener(OnCreationOffer);
            this.creationRequestButton.onClick.RemoveListener(OnCreationRequest);
            this.createButton.onClick.RemoveListener(OnCreate);
            this.cityCreateButton.onClick.RemoveListener(OnCreate);
            this.cancelButton.onClick.RemoveListener(OnCancel);

            this.currencyGems.onToggled -= this.OnCurrencyGems;
            this.currencyGold.onToggled -= this.OnCurrencyGold;

            this.quantityMinus.onTick -= this.OnQuantityMinus;
            this.quantityPlus.onTick -= this.OnQuantityPlus;
            this.quantityInput.onEndEdit.RemoveListener(this.OnEndQuantityEdit);

            this.qualityMinus.onTick -= this.OnQualityMinus;
            this.qualityPlus.onTick -= this.OnQualityPlus;

            this.amountMinus.onTick -= this.OnAmountMinus;
            this.amountPlus.onTick -= this.OnAmountPlus;
            this.amountInput.onEndEdit.RemoveListener(this.OnEndEdit);

            Game.instance.user.InventoryCount.onChange -= this.OnInventoryChange;

            this.UnregisterGetTradeItem();

            this.trade = null;
        }

        /// <summary>
        /// The server listener is dropped while the control is disabled; UpdateInTrade registers it
        /// again the next time it sends a request.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();

            this.UnregisterGetTradeItem();
        }

        /// <summary>
        /// The flag keeps at most one GetTradeItem listener attached, however many requests are
        /// sent.
        /// </summary>
        private void RegisterGetTradeItem()
        {
            if (!_isGetTradeItemRegistered)
            {
                _isGetTradeItemRegistered = true;
                Game.instance.serverEventDispatcher.AddListener<GetTradeItemEvent>(OnGetTradeItem);
            }
        }

        private void UnregisterGetTradeItem()
        {
            if (_isGetTradeItemRegistered)
            {
                _isGetTradeItemRegistered = false;
                Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(OnGetTradeItem);
            }
        }

        /// <summary>
        /// Step size for the gold plus and minus buttons, chosen by price band. Example: 45 gives
        /// 10, 2,400 gives 500 and 120,000 gives 2,500; anything from 50,000,000 up gives 250,000.
        /// </summary>
        private long NiceGoldAmount(float amount)
	    {
		    if (amount < 100)
			    return 10;
		    if (amount < 1000)
			    return 100;
		    if (amount < 10000)
			    return 500;
		    if (amount < 100000)
			    return 1000;
		    if (amount < 250000)
			    return 2500;
		    if (amount < 500000)
			    return 5000;
		    if (amount < 1000000)
			    return 10000;
		    if (amount < 5000000)
			    return 25000;
		    if (amount < 10000000)
			    return 50000;
		    if (amount < 50000000)
			    return 100000;
		
		    return 250000;
	    }

	    /// <summary>
	    /// Step size for gems: 1 below 50,000, 2 below 500,000, otherwise 3.
	    /// </summary>
	    private long NiceGemsAmount(float amount)
	    {
		    if (amount < 50000.0f)
			    return 1;
		    if (amount < 500000.0f)
			    return 2;

		    return 3;
		}
	
	    /// <summary>
	    /// Sets the panel title, the item name and the amount labels from the slot state and mode.
	    /// It does nothing when no trade is set.
	    /// </summary>
	    private void UpdateTitles()
        {
            if (this.trade != null)
            {
                if (this.trade.Creation == 0)
                {
                    // While the slot is cooling down, the slot number appears only for normal
                    // slots, and their creation buttons are hidden.
                    if (trade.CooldownLocalCompleteAt > DateTime.Now)
                    {
                        this.creationTitle.text = string.Format(Game.instance.text.GetText("trade_slot_cooldown_title"), !trade.IsCity ? (trade.Index + 1).ToString() : string.Empty);
                        if (!trade.IsCity)
                        {
                            this.creationOfferButton.gameObject.SetActive(false);
                            this.creationRequestButton.gameObject.SetActive(false);
                        }
                    }
                    else if (!trade.IsCity)
                    {
                        this.creationTitle.text = string.Format(Game.instance.text.GetText("premium_trades"), (trade.Index + 1));
                        this.creationOfferButton.gameObject.SetActive(true);
                        this.creationRequestButton.gameObject.SetActive(true);
					}

                    // The name comes from the picked item first, then the owned item. A quality
                    // above 0 adds a prefix material, with the index capped at 6.
                    string tmpUid = string.Empty;
                    long tmpQuality = 0;
                    if (itemData != null)
                    {
                        tmpUid = itemData.uid;
                        tmpQuality = quality;
                    }
                    else if (inventoryItemProxy != null)
                    {
                        tmpUid = inventoryItemProxy.Uid;
                        tmpQuality = inventoryItemProxy.Quality;
                    }

                    if (!string.IsNullOrEmpty(tmpUid))
                    {
                        this.itemName.text = string.Format("{0}{1}", tmpQuality > 0 ? StylesUtils.MATERIAL_NOTIF_ITEM_QUALITIES[Convert.ToInt32(Math.Min(tmpQuality, 6))] : string.Empty, InventoryItem.GetItemName(Game.instance.data.FindItem(tmpUid), tmpQuality));
                    }
                    else
                    {
                        this.itemName.text = string.Empty;
                    }
                    // Any mode other than Offer or Request, None included, falls through to the
                    // city title.
                    this.title.text = this.mode == Mode.Offer ? Game.instance.text.GetText("watch_create_offer") : this.mode == Mode.Request ? Game.instance.text.GetText("create_request") : Game.instance.text.GetText("create_city_request");
                }
                else if (mode != Mode.City)
                {
                    this.title.text = this.mode == Mode.Offer ? Game.instance.text.GetText("offer") : Game.instance.text.GetText("request");
                    this.itemName.text = string.Format("{0}{1}", trade.Data.Quality > 0 ? StylesUtils.MATERIAL_NOTIF_ITEM_QUALITIES[Convert.ToInt32(Math.Min(trade.Data.Quality, 6))] : string.Empty, InventoryItem.GetItemName(Game.instance.data.FindItem(trade.Data.Uid), trade.Data.Quality));
                }

                // City mode sets no amount title and always shows 1 as the other amount; None
                // clears the labels.
                if (this.mode == Mode.Offer)
                {
                    this.amountTitle.text = Game.instance.text.GetText("watch_price");
                    this.amountOtherTitle.text = Game.instance.text.GetText("trade_you_get");
                    this.bestTitle.text = Game.instance.text.GetText("trade_offer_best_title");
                }
                else if (this.mode == Mode.Request)
                {
                    this.amountTitle.text = Game.instance.text.GetText("trade_you_pay");
                    this.amountOtherTitle.text = Game.instance.text.GetText("trade_request_other_title");
                    this.bestTitle.text = Game.instance.text.GetText("trade_request_best_title");
                }
                else if (this.mode == Mode.City)
                {
                    this.amountOtherTitle.text = Game.instance.text.GetText("trade_request_other_title");
                    this.amountOther.text = "1";
                }
                else
                {
                    this.amountTitle.text = string.Empty;
                    this.amountOtherTitle.text = string.Empty;
                    this.bestTitle.text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Opens the inventory picker for offers. On selection, _mode is written directly so the
        /// mode setter does not clear items, and the inventoryItemProxy property then resets price,
        /// quantity and quality before the UI is rebuilt.
        /// </summary>
        private void OnCreationOffer()
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen, null, eSoundId.eInvalidSoundId, 1f, 1f);
            var controller = Game.instance.views.ViewCreate<ViewInventory>();
            controller.contextObject = "offer";
		    controller.onInventoryItemProxySelected += (iip => {
                this._mode = Mode.Offer;
                this.inventoryItemProxy = iip;

                this.UpdateUI();
                WindowManager.instance.RemoveCurrentFullScreenWindow();
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick, null, eSoundId.eInvalidSoundId, 1f, 1f);
            });
            controller.ViewShow();
        }

        /// <summary>
        /// Same flow as OnCreationOffer, but the picker returns an item definition, which goes into
        /// itemData in Request mode.
        /// </summary>
        private void OnCreationRequest()
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen, null, eSoundId.eInvalidSoundId, 1f, 1f);
            var controller = Game.instance.views.ViewCreate<ViewInventory>();
            controller.contextObject = "request";
		    controller.onItemDataSelected += (iData => {
                this._mode = Mode.Request;
                this.itemData = iData;

                this.UpdateUI();
                WindowManager.instance.RemoveCurrentFullScreenWindow();
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick, null, eSoundId.eInvalidSoundId, 1f, 1f);
            });
            controller.ViewShow();
	    }

	    /// <summary>
	    /// Opens the picker in city context. The close hook is added only when the control is
	    /// already in City mode; closing with no item chosen then fires onCityCancel.
	    /// </summary>
	    public void OnCreationCityRequest()
	    {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen, null, eSoundId.eInvalidSoundId, 1f, 1f);
		    var controller = Game.instance.views.ViewCreate<ViewInventory>();
		    controller.contextObject = "city";
		    controller.onItemDataSelected += (iData => {
                this._mode = Mode.City;
                this.itemData = iData;

                this.UpdateUI();

                WindowManager.instance.RemoveCurrentFullScreenWindow();
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick, null, eSoundId.eInvalidSoundId, 1f, 1f);
            });
            if (_mode == Mode.City)
            {
                controller.onClose += () => {
                    
                    this.UpdateUI();

                    if (itemData == null)
                    {
                        Utils.Fire(onCityCancel);
                    }
                };
            }

            controller.ViewShow();
	    }

        /// <summary>
        /// Opens the premium slot popup for this trade and rebuilds the UI after a purchase, since
        /// the upgrade button and quantity caps depend on trade.Premium.
        /// </summary>
        private void OnUpgradeSlot()
        {
            var prefabName = string.Format("PremiumSlot_{0}", "trades");
            var obj = Game.instance.assets.CloneGameObject(prefabName);
            if (obj != null)
            {
                var premiumSlotsControl = obj.GetComponent<PremiumSlotsPopupControl>();
                if (premiumSlotsControl != null)
                {
                    premiumSlotsControl.data = this.trade;
					premiumSlotsControl.OnBuyNow += () => {
                        this.UpdateUI();
					};

					WindowManager.instance.SetPopupWindow(premiumSlotsControl);
                }
            }
        }

        /// <summary>
        /// Acts only on an empty slot. A request is refused with an error message when price
        /// exceeds the selected balance. Each branch sends its own command with the current
        /// quantity, quality and price; the unused currency is sent as 0.
        /// </summary>
        private void OnCreate()
        {
            if (this.trade != null && this.trade.Creation == 0)
            {
                bool tmpSendCommand = false;
                if (mode == Mode.Request)
                {
                    if (this.currencyGems.isToggled && this.price > Game.instance.user.Gems)
                    {
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("missing_gems"), InfoPanel.MessageType.Error);
                    }
                    else if (this.currencyGold.isToggled && this.price > Game.instance.user.Gold)
                    {
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("missing_gold"), InfoPanel.MessageType.Error);
                    }
                    else
                    {
                        this._command.Send("command", "TradeCreateRequest", "trade", this.trade.Index, "itemQuantity", this.quantity, "itemUid", this.itemData.uid, "itemQuality", this.quality, "gold", this.currencyGold.isToggled ? this.price : 0, "gems", this.currencyGems.isToggled ? this.price : 0);
                        tmpSendCommand = true;

                        // Subscribed after Send; OnTradeCreated removes itself when it runs. The
                        // city branch does not subscribe.
                        this._command.onServerResponseEvent += OnTradeCreated;
                    }
                }
                else if (this.mode == Mode.Offer)
                {
                    this._command.Send("command", "TradeCreateOffer", "trade", this.trade.Index, "itemQuantity", this.quantity, "itemUid", this.inventoryItemProxy.Uid, "itemQuality", this.inventoryItemProxy.Quality, "gold", this.currencyGold.isToggled ? this.price : 0, "gems", this.currencyGems.isToggled ? this.price : 0);
                    tmpSendCommand = true;

                    this._command.onServerResponseEvent += OnTradeCreated;
                }
                else if (this.mode == Mode.City)
                {
                    this._command.Send("command", "CityTradeCreateRequest", "trade", this.trade.Index, "itemUid", this.itemData.uid, "itemQuantity", this.quantity, "itemQuality", this.quality);
                    tmpSendCommand = true;
                }

                // Drops the cached market figures so the next UpdateInTrade cannot show data from
                // the previous item.
                if (tmpSendCommand)
                {
                    _tradeItemData = null;
                }
            }
        }

        /// <summary>
        /// After a creation response, moves the control to the next free slot, or stays on the
        /// current one if FindFreeTrade returns null.
        /// </summary>
        private void OnTradeCreated()
        {
            this._command.onServerResponseEvent -= OnTradeCreated;

            this.trade = Game.instance.user.FindFreeTrade() ?? this.trade;
        }

        /// <summary>
        /// Builds a confirmation message, adding a warning when cancelling an "si" offer would push
        /// the owned amount plus the returned amount past StorageCapacity. Confirming clears the
        /// item fields, sends TradeCancel and, for city trades, fires onCityCancel.
        /// </summary>
        private void OnCancel()
        {
            if (this.trade != null && this.trade.Creation > 0)
            {
                string tmpUid = this.trade.Data.Uid;
                var tmpItem = Game.instance.user.FindInventoryItemProxyByUid(tmpUid, 0);

                string cancelMsg = string.Empty;
                if (tmpItem != null && this.mode == Mode.Offer && tmpItem.ItemData.type == "si" && tmpItem.Quantity + this.trade.Data.Quantity > Game.instance.user.StorageCapacity)
                {
                    cancelMsg = string.Format("{0} {1}", Game.instance.text.GetText("trade_cancel_si_overload"), Game.instance.text.GetText("trade_cancel"));
                }
                else
                {
                    cancelMsg = Game.instance.text.GetText("trade_cancel");
                }

                if (this.trade.IsCity && this.trade.willBeInCooldown)
                {
                    // Remaining cooldown is the Unix time converted to local time minus now,
                    // formatted as a short span.
                    TimeSpan cooldown = Utils.FromUnixTime(trade.Cooldown).ToLocalTime() - DateTime.Now;
                    cancelMsg = cancelMsg + "\n" + string.Format(Game.instance.text.GetText("trade_city_in_cooldown"), Utils.FormatTimeSpanShort(cooldown));
                }
                else if (!this.trade.IsCity && this.trade.willBeInCooldown)
                {
                    cancelMsg = cancelMsg + "\n" + Game.instance.text.GetText("trade_will_be_in_cooldown");
                }

                PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("trade_cancel_title"), cancelMsg, Game.instance.text.GetText("yes"), Game.instance.text.GetText("no"),
                    () => {
                        _inventoryItemProxy = null;
                        _itemData = null;

                        this._command.Send("command", "TradeCancel", "trade", this.trade.Index, "isCity", this.trade.IsCity.value);
                        if (this.trade.IsCity)
                        {
                            Utils.Fire(onCityCancel);
                        }
                    }, null);
            }
        }

        /// <summary>
        /// Switches the icons to gems and assigns 1, which the price setter raises to at least
        /// tradeMinGems on an empty slot. It then redraws the cached figures and the gem level
        /// check.
        /// </summary>
        private void OnCurrencyGems()
        {
            foreach (ImageLoader il in currencyIcons)
            {
                il.LoadAsync("icon_gem");
            }

            this.price = 1;

            if (tradeItemData != null)
            {
                this.onTrade.text = Utils.FormatNumber(tradeItemData.Count, ',');
                if (this.currencyGems.isToggled) {
                    this.best.text = Utils.FormatNumber(tradeItemData.Gems, ',');
                } else {
                    this.best.text = Utils.FormatNumber(tradeItemData.Gold, ',');
                }
            }

            UpdateMinGems();
        }
    
	    /// <summary>
	    /// Switches the icons to gold and resets the price to the item's default: the price for the
	    /// current quality for a picked item, or DefaultPrice for an owned one. The item setters
	    /// call this as part of their reset.
	    /// </summary>
	    private void OnCurrencyGold()
        {
            foreach (ImageLoader il in currencyIcons)
            {
                il.LoadAsync("icon_coin");
            }

            if (this.itemData != null)
            {
                this.price = InventoryItem.FindItemPriceByQuality(this.itemData, this.quality);
            }
            else if (this.inventoryItemProxy != null)
            {
                this.price = inventoryItemProxy.DefaultPrice;
            }

            if (tradeItemData != null)
            {
                this.onTrade.text = Utils.FormatNumber(tradeItemData.Count, ',');
                if (this.currencyGems.isToggled) {
                    this.best.text = Utils.FormatNumber(tradeItemData.Gems, ',');
                } else {
                    this.best.text = Utils.FormatNumber(tradeItemData.Gold, ',');
                }
            }

            this.UpdateMinGems();
        }

        /// <summary>
        /// City quantity goes through UpdateCityTradeQuantity because the quantity setter does not
        /// clamp in City mode; other modes rely on the setter's clamp.
        /// </summary>
        private void OnQuantityMinus()
        {
            if (this.mode == Mode.City)
            {
                UpdateCityTradeQuantity(this.quantity - 1);
            }
            else 
            {
                this.quantity--;
            }
        }

        private void OnQuantityPlus()
        {
            if (this.mode == Mode.City)
            {
                UpdateCityTradeQuantity(this.quantity + 1);
            }
            else 
            {
                this.quantity++;
            }
        }

        /// <summary>
        /// The city cap depends on quality, so the current quantity is re-clamped after each
        /// quality step.
        /// </summary>
        private void OnQualityMinus()
        {
            this.quality--;

            if(this.mode == Mode.City) 
            {
                UpdateCityTradeQuantity(this.quantity);
            }
        }

        private void OnQualityPlus()
        {
            this.quality++;

            if(this.mode == Mode.City) 
            {
                UpdateCityTradeQuantity(this.quantity);
            }
        }

        /// <summary>
        /// The step is sized from the current price. Example: from 1,000 gold the step is 500, so
        /// minus gives 500 and plus gives 1,500.
        /// </summary>
        private void OnAmountMinus()
        {
            if (currencyGems.isToggled)
            {
                price -= NiceGemsAmount(price);
            }
            else
            {
                price -= NiceGoldAmount(price);
            }
        }

        private void OnAmountPlus()
        {
            if (currencyGems.isToggled)
            {
                price += NiceGemsAmount(price);
            }
            else
            {
                price += NiceGoldAmount(price);
            }
        }

        /// <summary>
        /// Empty input becomes 0, which the price setter raises to the minimum. The remembered step
        /// is then set to the step size for the new price.
        /// </summary>
        private void OnEndEdit(string arg0)
        {
            price = string.IsNullOrEmpty(arg0) ? 0 : Convert.ToInt64(arg0);
            this._lastGoldStep = NiceGoldAmount(price);
            // Clearing the input lets the formatted amount label show through again.
            amountInput.text = string.Empty;
        }

        private void OnEndQuantityEdit(string arg0)
        {
            // Empty input becomes 0, which either path clamps up to 1.
            long tmpQuantity = string.IsNullOrEmpty(arg0) ? 0 :Convert.ToInt64(arg0);
            if (this.mode == Mode.City)
            {
                UpdateCityTradeQuantity(tmpQuantity);
            }
            else
            {
                quantity = tmpQuantity;
            }

            quantityInput.text = string.Empty;
        }

        private void OnInventoryChange(object sender, CallbackArg e)
        {
            this.UpdateInStock();
        }

        /// <summary>
        /// _lastGetTradeItemObject and _lastGetTradeItemQuality record the last GetTradeItem
        /// request so identical requests are not repeated; the quality starts at -1 so the first
        /// comparison always differs.
        /// </summary>
        private bool _isGetTradeItemRegistered;
        private object _lastGetTradeItemObject;
        private long _lastGetTradeItemQuality = -1;

        /// <summary>
        /// Rebuilds the whole panel from trade, mode and the item fields; it does nothing without a
        /// trade. Both panels are hidden first, and at most one is switched back on below.
        /// </summary>
        private void UpdateUI()
        {
            if (trade == null)
            {
                return;
            }

            if (itemControl == null)
            {
				itemControl = Control.Clone(itemPrefab, willDestroyLoader: true);
                itemControl.SetParent(itemContent);
                itemControl.size = ItemControl.Size.Large;
            }

            this.creationPanel.gameObject.SetActive(false);
            this.detailPanel.gameObject.SetActive(false);
            // City mode has no price or currency, so those panels are hidden and the icons show
            // energy.
            this.amountPanel.gameObject.SetActive(this.mode != Mode.City);
            this.currencyPanel.gameObject.SetActive(this.mode != Mode.City);
            this.bestPanel.gameObject.SetActive(this.mode != Mode.City);
            this.onTradePanel.gameObject.SetActive(this.mode != Mode.City);

            if (this.mode == Mode.City)
            {
                this.rightLayout.minWidth = 600;
                foreach (ImageLoader il in currencyIcons)
                {
                    il.LoadAsync("icon_energy");
                }
            }
            else 
            {
                this.rightLayout.minWidth = 870;
            }

            this.infoButton.gameObject.SetActive(false);
            gemsMinLevelContent.gameObject.SetActive(false);
            
            this.upgradeSlotButton.gameObject.SetActive(!trade.Premium);

            if (this.trade.Creation == 0)
            {
                this.createButton.gameObject.SetActive(this.mode != Mode.City);
                this.cityCreateButton.gameObject.SetActive(this.mode == Mode.City);
                this.cancelButton.gameObject.SetActive(false);
                this.cityCancelButton.gameObject.SetActive(false);
                this.createButton.interactable = true;
                this.cityCreateButton.interactable = true;
                this.currencyGems.interactable = true;
                this.currencyGold.interactable = true;
                this.quantityMinus.interactable = true;
                this.quantityPlus.interactable = true;
                this.qualityMinus.interactable = true;
                this.qualityPlus.interactable = true;
                this.amountMinus.interactable = true;
                this.amountPlus.interactable = true;
                this.amountInput.interactable = true;
                this.quantityInput.interactable = true;

                if (this.mode == Mode.None)
                {
                    this.creationPanel.gameObject.SetActive(true);
                }
                else if (!trade.IsCity || (trade.IsCity && itemData != null))
                {
                    this.detailPanel.gameObject.SetActive(true);
                    if (this.mode == Mode.Offer)
                    {
                        this.itemControl.data = this.inventoryItemProxy;
                        // The info button appears only for items other than "ch" and "si".
                        this.infoButton.gameObject.SetActive(inventoryItemProxy.ItemData != null && !(inventoryItemProxy.ItemData.type == "ch" || inventoryItemProxy.ItemData.type == "si"));
                    }
                    else
                    {
                        this.itemControl.data = this.itemData;
                        this.infoButton.gameObject.SetActive(itemData != null && !(itemData.type == "ch" || itemData.type == "si"));
                        // Only the non-offer path checks the gem level requirement.
                        this.UpdateMinGems();
                    }
                }
            }
            else
            {
                // Existing trade: the detail panel is shown when a mode was derived, and the
                // create buttons are swapped for the cancel button that matches the mode.
                this.detailPanel.gameObject.SetActive(this.mode != Mode.None);
                this.creationPanel.gameObject.SetActive(this.mode == Mode.None);
                this.createButton.gameObject.SetActive(false);
                this.cityCreateButton.gameObject.SetActive(false);
                this.cancelButton.gameObject.SetActive(mode != Mode.City);
                this.cityCancelButton.gameObject.SetActive(mode == Mode.City);

                if (this.trade != null && this.trade.Data != null)
                {
                    this.itemName.text = string.Format("{0}{1}", trade.Data.Quality > 0 ? StylesUtils.MATERIAL_NOTIF_ITEM_QUALITIES[Convert.ToInt32(Math.Min(trade.Data.Quality, 6))] : string.Empty, InventoryItem.GetItemName(Game.instance.data.FindItem(trade.Data.Uid), trade.Data.Quality));
                    // For the info button the item is looked up in turn as an owned item at this
                    // quality, then as any inventory item with the uid, then as a static item
                    // definition.
                    var tmpItem = Game.instance.user.FindInventoryItemProxyByUid(trade.Data.Uid, trade.Data.Quality);
                    if (tmpItem != null && !(tmpItem.ItemData.type == "ch" || tmpItem.ItemData.type == "si"))
                    {
                        this.infoButton.gameObject.SetActive(true);
                    }
                    else
                    {
                        var tmpItem2 = Game.instance.user.FindInventoryItemByUid(trade.Data.Uid);
                        if (tmpItem2 != null && !(tmpItem2.itemData.type == "ch" || tmpItem2.itemData.type == "si"))
                        {
                            this.infoButton.gameObject.SetActive(true);
                        }
                        else
                        {
                            var tmpItem3 = Game.instance.data.FindItem(trade.Data.Uid);
                            this.infoButton.gameObject.SetActive(tmpItem3 != null && !(tmpItem3.type == "ch" || tmpItem3.type == "si"));
                        }
                    }
                }

                // Existing trades are read-only, so every editing control is disabled.
                this.currencyGems.interactable = false;
                this.currencyGold.interactable = false;
                this.quantityMinus.interactable = false;
                this.quantityPlus.interactable = false;
                this.qualityMinus.interactable = false;
                this.qualityPlus.interactable = false;
                this.amountMinus.interactable = false;
                this.amountPlus.interactable = false;
                this.amountInput.interactable = false;
                this.quantityInput.interactable = false;

                // The trade's values are loaded through the setters; with Creation above 0 those
                // skip the clamps and only redraw.
                currencyGold.isToggled = trade.Data.Gold > 0;
			    currencyGems.isToggled = trade.Data.Gems > 0;
	            quantity = trade.Data.Quantity;
			    quality = trade.Data.Quality;

			    foreach (ImageLoader il in currencyIcons)
			    {
				    if (trade.Data.Gold > 0) {
                        il.LoadAsync("icon_coin");
				    } else if (trade.Data.Gems > 0) {
					    il.LoadAsync("icon_gem");
				    }
                    else if (trade.IsCity)
                    {
                        il.LoadAsync("icon_energy");
				    }
			        else {
				        il.LoadAsync("invisible");
			        }
			    }

                if (trade.Data.Gold > 0) {
				    // Requests show OriginalGold or OriginalGems when positive, otherwise the
				    // current amount.
				    if (trade.Data.Type == "request") {
                        this.price = trade.Data.OriginalGold > 0 ? trade.Data.OriginalGold : trade.Data.Gold;
				    } else {
                        this.price = trade.Data.Gold;
				    }
			    } else {
				    if (trade.Data.Type == "request") {
                        this.price = trade.Data.OriginalGems > 0 ? trade.Data.OriginalGems : trade.Data.Gems;
				    } else {
                        this.price = trade.Data.Gems;
				    }
			    }

				// Quality is reset on the preview before binding trade.Data.
				itemControl.quality = 0;
                this.itemControl.data = trade.Data;
            }

            // The figures are refreshed after the panels are set so they match the current item
            // and mode.
            this.UpdateInStock();
            this.UpdateInTrade();
            this.UpdateTitles();
        }

        /// <summary>
        /// Shows how many of the current item the player owns. A picked item is matched by uid and
        /// quality, an owned item uses its own quantity, and an existing trade uses its data;
        /// nothing found shows 0, styled negative on an empty slot.
        /// </summary>
        private void UpdateInStock()
        {
            if (this.trade != null)
            {
                if (this.trade.Creation == 0)
                {
                    if (this.itemData != null)
                    {
                        var item = Game.instance.user.FindInventoryItemProxyByUid(this.itemData.uid, this.quality);
                        if (item != null)
                        {
                            this.inStock.text = Utils.FormatNumber(item.Quantity, ',');
                        }
                        else
                        {
                            this.inStock.text = string.Format("{0}0", StylesUtils.MATERIAL_NEGATIVE);
                        }
                    }
                    else if (this.inventoryItemProxy != null)
                    {
                        this.inStock.text = Utils.FormatNumber(inventoryItemProxy.Quantity, ',');
                    }
                    else
                    {
                        this.inStock.text = string.Format("{0}0", StylesUtils.MATERIAL_NEGATIVE);
                    }
                }
                else 
                {
                    var item = Game.instance.user.FindInventoryItemProxyByUid(this.trade.Data.Uid, this.trade.Data.Quality);
                    this.inStock.text = item != null ? Utils.FormatNumber(item.Quantity, ',') : "0";
                }
            }
        }

        /// <summary>
        /// Sends GetTradeItem when the item, or for a picked item its quality, differs from the
        /// last request; otherwise it draws the cached figures. Example: moving a picked item from
        /// quality 2 to 3 sends a new request, while re-entering with the same item and quality
        /// only redraws.
        /// </summary>
        private void UpdateInTrade()
        {
            bool tmpSendCommand = false;
            if (this.trade != null)
            {
                if (this.trade.Creation == 0)
                {
                    if (this.itemData != null)
                    {
                        if ((tradeItemData == null && _lastGetTradeItemObject == null) || (_lastGetTradeItemObject != itemData || _lastGetTradeItemQuality != quality))
                        {
                            tmpSendCommand = true;
                            this._lastGetTradeItemObject = itemData;
                            this._lastGetTradeItemQuality = quality;
                            // tradeType is the mode name in lower case, such as "request" or
                            // "city".
                            Game.instance.ServerSend("command", "GetTradeItem", "itemUid", itemData.uid, "itemQuality", quality, "tradeType", mode.ToString().ToLower());
                        }
                    }
                    else if (this.inventoryItemProxy != null)
                    {
                        if ((tradeItemData == null && _lastGetTradeItemObject == null) || _lastGetTradeItemObject != inventoryItemProxy)
                        {
                            tmpSendCommand = true;
                            this._lastGetTradeItemObject = inventoryItemProxy;
                            Game.instance.ServerSend("command", "GetTradeItem", "itemUid", inventoryItemProxy.Uid, "itemQuality", inventoryItemProxy.Quality, "tradeType", mode.ToString().ToLower());
                        }
                    }
                }
                else
                {
                    if ((tradeItemData == null && _lastGetTradeItemObject == null) || _lastGetTradeItemObject != trade.Data)
                    {
                        tmpSendCommand = true;
                        this._lastGetTradeItemObject = trade.Data;
                        Game.instance.ServerSend("command", "GetTradeItem", "itemUid", trade.Data.Uid, "itemQuality", trade.Data.Quality, "tradeType", trade.Data.Type.ToLower());
                    }
                }
            }

            // The listener is attached only when a request goes out, so a disabled control stops
            // receiving replies until it sends again.
            if (tmpSendCommand)
            {
                this.RegisterGetTradeItem();
            }
            else if (tradeItemData != null)
            {
                this.onTrade.text = Utils.FormatNumber(tradeItemData.Count, ',');
                if (this.currencyGems.isToggled)
                {
                    this.best.text = Utils.FormatNumber(tradeItemData.Gems, ',');
                }
                else
                {
                    this.best.text = Utils.FormatNumber(tradeItemData.Gold, ',');
                }
            }
        }

        /// <summary>
        /// Re-assigning the trade re-derives the mode from the changed data, then rebuilds. The
        /// setter itself already calls UpdateUI, so the UI is rebuilt twice.
        /// </summary>
        private void OnTradeChanges(object sender, CallbackArgs e)
        {
            this.trade = this.trade;
            this.UpdateUI();
        }

        /// <summary>
        /// Any GetTradeItem reply is stored while a trade is set, without checking which request it
        /// answers. Assigning the property then redraws the labels through UpdateInTrade.
        /// </summary>
        private void OnGetTradeItem(object sender, NetworkEventDispatcher.EventArgs e)
        {
            var tmpEvent = e.evt as GetTradeItemEvent;
            if (tmpEvent != null && this.trade != null)
            {
                Dictionary<string, object> tmpItem = tmpEvent.item;
                TradeItemData tmpData = new TradeItemData();
                tmpData.UpdateFrom(tmpItem);

                this.tradeItemData = tmpData;
            }
        }

        /// <summary>
        /// Opens the detail view with the most specific object available: the owned inventory item,
        /// else the picked item definition, else the owned proxy. For existing trades it uses the
        /// same proxy, inventory item, static item order as UpdateUI.
        /// </summary>
        private void OnInfo()
        {
            var detail = Game.instance.views.ViewCreate<ViewDetail>();
            if (this.itemData != null || this.inventoryItemProxy != null) {
				if (this.itemData != null) {
					var inventoryItem = Game.instance.user.FindInventoryItemByUid(this.itemData.uid);
					detail.item = (object)inventoryItem ?? this.itemData;
				} else {
					detail.item = this.inventoryItemProxy;
				}
			} else {
				var item = Game.instance.user.FindInventoryItemProxyByUid(this.trade.Data.Uid, this.trade.Data.Quality);
				if (item != null) {
					detail.item = item;
				} else {
					var inventoryItem = Game.instance.user.FindInventoryItemByUid(this.trade.Data.Uid);
					if (inventoryItem != null) {
						detail.item = inventoryItem;
					} else {
						detail.item = Game.instance.data.FindItem(this.trade.Data.Uid);
					}
				}
			}
            detail.ViewShow();
        }

        /// <summary>
        /// Clears the amount label while the field is editable, so it does not sit under the typed
        /// text.
        /// </summary>
        public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            if (this.amountInput.interactable)
            {
                this.amount.text = string.Empty;
            }
        }

        public void OnSelectQuantity(UnityEngine.EventSystems.BaseEventData eventData)
        {
            if (this.quantityInput.interactable)
            {
                this.quantityText.text = string.Empty;
            }
        }

        /// <summary>
        /// On an empty slot, creating a gems request is blocked for players below tradeGemsMinLevel
        /// who have not bought gems, and the required level is shown. Only createButton is
        /// affected; cityCreateButton is not.
        /// </summary>
        private void UpdateMinGems()
        {
            if (trade == null) 
            {
                gemsMinLevelContent.gameObject.SetActive(false);
                return;
            }

            if (this.trade.Creation == 0 && this.mode == Mode.Request && this.currencyGems.isToggled &&
                Game.instance.user.Level < Game.instance.data.constants.tradeGemsMinLevel && !Game.instance.user.HasBoughtGems)
            {
                this.createButton.interactable = false;
                gemsMinLevelContent.gameObject.SetActive(true);
                gemsMinLevel.text = Game.instance.data.constants.tradeGemsMinLevel.ToString();
            }
            else 
            {
                this.createButton.interactable = true;
                gemsMinLevelContent.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Clamps to 1..cap. A cap of 0 for an unmatched quality still yields 1, because Max is
        /// applied last.
        /// </summary>
        private void UpdateCityTradeQuantity(long q)
        {
            this.quantity = Math.Max(1, Math.Min(q, GetCityTradeCap()));
        }

        /// <summary>
        /// Cap is chosen by type first ("si", "ch"), then by quality 0..16 from the matching
        /// constant; any other combination gives 0.
        /// </summary>
        private long GetCityTradeCap()
        {
            string tmpType = string.Empty;
            long tmpQuality = 0;
            if(itemData != null)
            {
                tmpType = itemData.type;
                tmpQuality = this.quality;
            }
            else if(inventoryItemProxy != null)
            {
                tmpType = inventoryItemProxy.ItemData.type;
                tmpQuality = inventoryItemProxy.Quality;
            }
            
            long cityTradeCap = tmpType == "si" ? Game.instance.data.Constants.cityTradeMaxSi :
                                tmpType == "ch" ? Game.instance.data.Constants.cityTradeMaxCh :
                                tmpQuality == 0 ? Game.instance.data.Constants.cityTradeMaxQuality0 :
                                tmpQuality == 1 ? Game.instance.data.Constants.cityTradeMaxQuality1 :
                                tmpQuality == 2 ? Game.instance.data.Constants.cityTradeMaxQuality2 :
                                tmpQuality == 3 ? Game.instance.data.Constants.cityTradeMaxQuality3 :
                                tmpQuality == 4 ? Game.instance.data.Constants.cityTradeMaxQuality4 :
                                tmpQuality == 5 ? Game.instance.data.Constants.cityTradeMaxQuality5 :
                                tmpQuality == 6 ? Game.instance.data.Constants.cityTradeMaxQuality6 :
                                tmpQuality == 7 ? Game.instance.data.Constants.cityTradeMaxQuality7 :
                                tmpQuality == 8 ? Game.instance.data.Constants.cityTradeMaxQuality8 :
                                tmpQuality == 9 ? Game.instance.data.Constants.cityTradeMaxQuality9 :
                                tmpQuality == 10 ? Game.instance.data.Constants.cityTradeMaxQuality10 :
                                tmpQuality == 11 ? Game.instance.data.Constants.cityTradeMaxQuality11 :
                                tmpQuality == 12 ? Game.instance.data.Constants.cityTradeMaxQuality12 :
                                tmpQuality == 13 ? Game.instance.data.Constants.cityTradeMaxQuality13 :
                                tmpQuality == 14 ? Game.instance.data.Constants.cityTradeMaxQuality14 :
                                tmpQuality == 15 ? Game.instance.data.Constants.cityTradeMaxQuality15 :
                                tmpQuality == 16 ? Game.instance.data.Constants.cityTradeMaxQuality16 : 0;
            return cityTradeCap;
        }

        /// <summary>
        /// Shows at most one pending warning per frame, in the order net worth, max gold, min gold;
        /// the others stay flagged for later frames.
        /// </summary>
        private void Update()
        {
            if (_showNetworthError)
            {
                _showNetworthError = false;
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_trade_networth"), InfoPanel.MessageType.Error);
            }
            else if (_showMaxGoldError)
            {
                _showMaxGoldError = false;
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_trade_max_gold"), InfoPanel.MessageType.Error);
            }
            else if (_showMinGoldError)
            {
                _showMinGoldError = false;
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_trade_min_gold"), InfoPanel.MessageType.Error);
            }
        }
    }
}
