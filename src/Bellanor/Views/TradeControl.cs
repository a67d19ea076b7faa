/*
 * Runs a full-screen trading window. Start clones four child controls from their prefabs into the
 * main and context areas, wires their events and the tab buttons, and subscribes to the user's
 * trade and city trade collections. The mode property then decides which children are shown. Trade
 * changes, filter refreshes and item list updates all end in UpdateBanner, which rewrites the
 * quantities line for the current mode. OnDestroy undoes the subscriptions and reverses the HUD
 * and disconnect counters that Start raised, so the two must stay paired.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class TradeControl : Control
    {
        /// <summary>
        /// MyStuff is the first member, so it is the default value of _mode. Setting mode to
        /// MyStuff before any other tab has been chosen therefore skips the switch below.
        /// </summary>
        public enum Mode
        {
            MyStuff,
            City,
            Offer,
            Request
        }

        Mode _mode;
        public Mode mode
        {
            get { return _mode; }
            set
            {
                // Choosing the tab that is already active does nothing here. Click handlers such
                // as OnMyStuff still run their own steps after the assignment.
                if (_mode != value)
                {
                    _mode = value;
                    // Every case touches the child controls created in Start, so mode must not be
                    // set before Start has run.
                    switch (_mode)
                    {
                        case Mode.Offer:
                        case Mode.Request:
                            tradeItems.gameObject.SetActive(true);
                            tradeFilters.gameObject.SetActive(true);
                            tradeSlots.gameObject.SetActive(false);
                            tradeDetail.gameObject.SetActive(false);
                            // Offer and Request share one filter panel. The first visit to either
                            // tab initializes its toggle group and loads the filters. Later visits
                            // only reload the items.
                            if (!_hasFiltersBeenInit)
                            {
                                _hasFiltersBeenInit = true;
                                tradeFilters.toggleGroup.Init();
                                tradeFilters.RefreshFilters();
                            }
                            else
                            {
                                tradeItems.RefreshItems();
                            }
                            break;

                        case Mode.MyStuff:
                            tradeItems.gameObject.SetActive(false);
                            tradeFilters.gameObject.SetActive(false);
                            tradeSlots.gameObject.SetActive(true);
                            tradeDetail.gameObject.SetActive(true);
                            tradeSlots.mode = TradingSlotsControl.Mode.User;
                            tradeDetail.mode = TradeDetailControl.Mode.None;
                            break;

                        // In City mode the detail panel stays hidden until a city slot is
                        // selected; OnCityTradeSelected then swaps it with the item list.
                        case Mode.City:
                            tradeSlots.gameObject.SetActive(true);
                            tradeDetail.gameObject.SetActive(false);
                            tradeFilters.gameObject.SetActive(false);
                            tradeItems.gameObject.SetActive(true);
                            tradeItems.GetCityTradeItems();                            
                            tradeSlots.mode = TradingSlotsControl.Mode.City;
                            break;
                    }
                    UpdateBanner();
                }
            }
        }

        /// <summary>
        /// These four controls are null until Start clones them from the prefab fields below.
        /// </summary>
        public TradeItemsControl tradeItems { get; set; }
        public InventoryFiltersControl tradeFilters { get; set; }

        TradeDetailControl tradeDetail { get; set; }
        TradingSlotsControl tradeSlots { get; set; }

        public TradeItemsControl tradeItemsPrefab;
        public InventoryFiltersControl tradeFiltersPrefab;
        public TradeDetailControl tradeDetailPrefab;
        public TradingSlotsControl tradeSlotsPrefab;
        public RectTransform mainContent;
        public RectTransform contextContent;

        public ButtonToggleController offerButton;
        public ButtonToggleController requestButton;
        public ButtonToggleController myStuffButton;
        public ButtonToggleController cityButton;
        public Image myStuffNotification;
        public Image cityNotification;

        public TextMeshProUGUI titleText;
        public TextMeshProUGUI titleQuantitiesText;
        public Button exitButton;

        /// <summary>
        /// Set once, on the first entry to Offer or Request, so the filter toggle group is
        /// initialized only once.
        /// </summary>
        bool _hasFiltersBeenInit = false;

        protected override void Start()
        {
            base.Start();
            // The items control gets a back reference to this window. Its list-updated event keeps
            // the banner in step in City mode, where the banner shows its item count.
            this.tradeItems = TradeItemsControl.Clone(this.tradeItemsPrefab);
            this.tradeItems.SetParent(mainContent);
            this.tradeItems.tradeControl = this;
            tradeItems.gameObject.SetActive(false);
            this.tradeItems.onTradeListUpdated += OnTradeListUpdated;

            this.tradeFilters = InventoryFiltersControl.Clone(this.tradeFiltersPrefab);
            this.tradeFilters.SetParent(this.contextContent);
            this.tradeFilters.mode = InventoryControl.Mode.Trade;
            this.tradeFilters.RefreshCallback += OnRefreshCallback;
            this.tradeFilters.gameObject.SetActive(false);
            // The filters are attached here and detached in OnDestroy, so the two calls stay
            // paired.
            this.tradeFilters.Attach();

            this.tradeSlots = TradingSlotsControl.Clone(tradeSlotsPrefab);            
            this.tradeSlots.SetParent(this.contextContent);            
            this.tradeSlots.onTradeSelected += this.OnTradeSelected;
            this.tradeSlots.onCityTradeSelected += this.OnCityTradeSelected;

            this.tradeDetail = TradeDetailControl.Clone(this.tradeDetailPrefab);
            this.tradeDetail.SetParent(this.mainContent);
            // The detail starts on a free trade, matching the MyStuff tab that is toggled on
            // below.
            this.tradeDetail.trade = GetFreeTrade(false);
            this.tradeDetail.onCityCancel += OnCityTradeCancelled;

            this.offerButton.onClick.AddListener(OnOffer);
            this.requestButton.onClick.AddListener(OnRequest);
            this.myStuffButton.onClick.AddListener(OnMyStuff);
            this.cityButton.onClick.AddListener(OnCity);
            this.exitButton.onClick.AddListener(OnCloseClick);

            // One handler serves both collections and refreshes both notification badges whenever
            // either changes.
            Game.instance.user.Trades.onChildChange += OnTradeChange;
            Game.instance.user.CityTrades.onChildChange += OnTradeChange;
            
            this.offerButton.text = Game.instance.text.GetText("trade_offer_title");
            this.requestButton.text = Game.instance.text.GetText("trade_request_title");
            this.myStuffButton.text = Game.instance.text.GetText("trade_mystuff_title");
            this.cityButton.text = Game.instance.text.GetText("trade_mycity_title");
            this.titleText.text = Game.instance.text.GetText("trade_house");
            // Only the button's look is toggled. _mode already equals MyStuff, so the mode setter
            // does not run.
            this.myStuffButton.isToggled = true;

            // A badge is shown when any trade has a positive Incoming value. On this first pass,
            // trades flagged IsCity are left out of the MyStuff badge.
            myStuffNotification.gameObject.SetActive(Game.instance.user.Trades.Count(x => (long)x.Incoming > 0L && !(bool)x.IsCity) > 0);
            cityNotification.gameObject.SetActive(Game.instance.user.CityTrades.Count(x => (long)x.Incoming > 0L) > 0);

            // Counters rather than flags are used here. OnDestroy decrements each one, so every
            // opened window must be balanced by one destroy.
            Game.instance.playerHud.shortMenu++;
            Game.instance.playerHud.forceShowInventory = true;
            Game.instance.disconnectMode++;

            UpdateBanner();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            this.offerButton.onClick.RemoveListener(OnOffer);
            this.requestButton.onClick.RemoveListener(OnRequest);
            this.myStuffButton.onClick.RemoveListener(OnMyStuff);
            this.exitButton.onClick.RemoveListener(OnCloseClick);
            this.cityButton.onClick.RemoveListener(OnCity);
            
            this.tradeSlots.onTradeSelected -= this.OnTradeSelected;
            this.tradeSlots.onCityTradeSelected -= this.OnCityTradeSelected;

            this.tradeFilters.RefreshCallback -= OnRefreshCallback;
            this.tradeFilters.Detach();

            Game.instance.user.Trades.onChildChange -= OnTradeChange;
            Game.instance.user.CityTrades.onChildChange -= OnTradeChange;            

            //Close trade related views if the window is closed.
            ViewTrade view = Game.instance.views.GetView<ViewTrade>();
            if (view != null)
                view.ViewClose();

            Game.instance.playerHud.forceShowInventory = false;
            Game.instance.playerHud.shortMenu--;
            Game.instance.disconnectMode--;
        }

        void OnTradeChange(object sender, CallbackArg e)
        {
            // Unlike Start, this count includes every trade in Trades, with no IsCity check.
            myStuffNotification.gameObject.SetActive(Game.instance.user.Trades.Count(x => (long)x.Incoming > 0L) > 0);
            cityNotification.gameObject.SetActive(Game.instance.user.CityTrades.Count(x => (long)x.Incoming > 0L) > 0);

            // The Offer and Request banners depend only on the current filter, so trade changes
            // leave them alone.
            if (mode == Mode.MyStuff || mode == Mode.City)
            {
                UpdateBanner();
            }
        }

        void OnTradeSelected(Trade trade)
        {
            this.tradeDetail.trade = trade;
        }

        /// <summary>
        /// A trade with Creation equal to 0 is treated as new. Selecting it shows the detail panel
        /// and asks the detail control for city data. Selecting an existing trade just shows it.
        /// Deselecting switches back to the item list.
        /// </summary>
        void OnCityTradeSelected(Trade trade, bool isSelected)
        {
            this.tradeDetail.trade = trade;

            //If the city trade slot is selected and the city trade is new, ask for the city data
            if (isSelected && (long)trade.Creation == 0L)
            {
                this.tradeDetail.gameObject.SetActive(true);
                tradeItems.gameObject.SetActive(false);
                tradeDetail.OnCreationCityRequest();
            } //If the city trade is selected and the city trade already set, show it
            else if (isSelected)
            {
                this.tradeDetail.gameObject.SetActive(true);
                tradeItems.gameObject.SetActive(false);
            } //Unselected, show items and hide city trade
            else
            {
                this.tradeDetail.gameObject.SetActive(false);
                tradeItems.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Raised by the detail control; it restores the item list and clears the slot selection,
        /// so the view matches the unselected case above.
        /// </summary>
        void OnCityTradeCancelled()
        {
            this.tradeDetail.gameObject.SetActive(false);
            tradeItems.gameObject.SetActive(true);
            tradeSlots.CityTradeUnselect();
        }

        /// <summary>
        /// Filter changes reload the items and update the banner, because the Offer and Request
        /// banners name the current filter.
        /// </summary>
        void OnRefreshCallback()
        {
            tradeItems.RefreshItems();
            UpdateBanner();
        }

        void OnTradeListUpdated()
        {
            UpdateBanner();
        }

        void OnCloseClick()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        void OnRequest()
        {
            mode = Mode.Request;
        }

        void OnOffer()
        {
            mode = Mode.Offer;
        }

        /// <summary>
        /// The mode is set first, then the detail is pointed at a free regular trade and the badge
        /// is cleared, since the tab is now being viewed.
        /// </summary>
        void OnMyStuff()
        {
            mode = Mode.MyStuff;
            this.tradeDetail.trade = GetFreeTrade(false);
            myStuffNotification.gameObject.SetActive(false);
        }

        /// <summary>
        /// The same pattern for the city tab, using the first city trade.
        /// </summary>
        void OnCity()
        {
            mode = Mode.City;
            this.tradeDetail.trade = GetFreeTrade(true);
            cityNotification.gameObject.SetActive(false);
        }

        /// <summary>
        /// For regular trades, FindFreeTrade is tried first and the first trade is used when it
        /// returns null. The city path always takes the first city trade. Both paths index element
        /// 0, so they need at least one entry in the collection.
        /// </summary>
        Trade GetFreeTrade(bool isCity)
        {
            if (!isCity)
            {
                Trade trade = Game.instance.user.FindFreeTrade();
                return trade != null ? trade : Game.instance.user.Trades[0];
            }
            else
            {
                return Game.instance.user.CityTrades[0];
            }
        }        

        /// <summary>
        /// MyStuff counts trades that have Data and a positive Creation. For example, three such
        /// trades out of five give "3 " followed by the offers and requests labels joined by a
        /// slash. City shows the items control's count with the requests label.
        /// </summary>
        void UpdateBanner()
        {
            switch (mode)
            {
                case Mode.MyStuff:
                    long totalTrees = 0;
                    foreach (Trade trade in Game.instance.user.Trades)
                    {
                        if(trade.Data != null && (long)trade.Creation > 0L)
                            totalTrees++;
                    }
                    this.titleQuantitiesText.text = string.Format("{0} {1}/{2}", totalTrees, Game.instance.text.GetText("trades_quantities_offers"),
                        Game.instance.text.GetText("trades_quantities_requests"));
                    break;
                case Mode.City:
                    this.titleQuantitiesText.text = string.Format("{0} {1}", tradeItems.itemsCount, Game.instance.text.GetText("trades_quantities_requests"));
                    break;
                // This case covers Offer and Request. The filter "all" shows the "recent" text and
                // "fav" shows the "ch" text. Any other filter name is used directly as the text
                // key.
                default:
                    this.titleQuantitiesText.text = tradeFilters.currentFilter == "all" ? Game.instance.text.GetText("recent") :
                                      tradeFilters.currentFilter == "fav" ? Game.instance.text.GetText("ch") : Game.instance.text.GetText(tradeFilters.currentFilter);
                    break;
            }
        }
    }
}
