/*
 * Builds and keeps the lists of trade slots, one for the user's trades and one for city trades,
 * and shows only the list for the current mode. UpdateSlots creates the first slots: user trades
 * in Index order up to the first locked one, and every city trade. OnSlotsUpdate adds more slots
 * when the trade collections change. The slot selection events are forwarded to this control's own
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
    public class TradingSlotsControl : Control
    {
        public enum Mode
        {
            User,
            City
        }

        public TradingSlotControl tradingSlotPrefab;
        public RectTransform userContent;
        public RectTransform cityContent;
        public ButtonsToggleController togglesController;

        public Action<Trade> onTradeSelected;
        public Action<Trade, bool> onCityTradeSelected;

        /// <summary>
        /// Created in UpdateSlots. CityTradeUnselect and OnSlotsUpdate need Start to have run
        /// first.
        /// </summary>
        List<TradingSlotControl> cityTradingSlots;

        List<ButtonToggleController> _togglesList = new List<ButtonToggleController>();

        Mode _mode;
        public Mode mode
        {
            get
            {
                return _mode;
            }
            // The setter only runs its body when the mode changes. Because _mode starts as User,
            // setting User first does nothing, so UpdateSlots applies the visibility itself.
            set
            {
                if(_mode != value)
                {
                    _mode = value;
                    userContent.gameObject.SetActive(_mode == Mode.User);
                    cityContent.gameObject.SetActive(_mode == Mode.City);
                }
            }
        }

        protected override void Start()
        {
            base.Start();

            UpdateSlots();
            // Slots are built before subscribing, so the handlers only see changes made after the
            // first build.
            Game.instance.user.Trades.onChildChange += OnSlotsUpdate;
            Game.instance.user.CityTrades.onChildChange += OnSlotsUpdate;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The slots are found through the children, because the user slots are not kept in a
            // list.
            var tradingSlots = userContent.GetComponentsInChildren<TradingSlotControl>();
            foreach (var tradingSlot in tradingSlots)
            {
                tradingSlot.onTradeSelected -= OnTradeSelection;
            }

            tradingSlots = cityContent.GetComponentsInChildren<TradingSlotControl>();
            foreach (var tradingSlot in tradingSlots)
            {
                tradingSlot.onCityTradeSelected -= OnCityTradeSelection;
            }

            Game.instance.user.Trades.onChildChange -= OnSlotsUpdate;
            Game.instance.user.CityTrades.onChildChange -= OnSlotsUpdate;
        }

        public void UpdateSlots()
        {
            // Normal Trade

            var trades = Game.instance.user.Trades.OrderBy(x => x.Index);

            // The loop adds unlocked slots and stops after the first locked one, so at most one
            // locked slot is shown, as the buy button. For example, with trades 0 and 1 unlocked
            // and 2 locked, three slots are created.
            foreach (var trade in trades)
            {
                TradingSlotControl slot = Control.Clone<TradingSlotControl>(tradingSlotPrefab, false);
                slot.data = trade;
                slot.mode = Mode.User;
                slot.onTradeSelected += OnTradeSelection;
                slot.SetParent(userContent);

                _togglesList.Add(slot.button);

                if (trade.Locked)
                {
                    break;
                }
                else
                {
                    // The first unlocked slot with no active trade becomes selected by default,
                    // unless a selection already exists.
                    if (togglesController.selected == null && trade.Creation == 0)
                    {
                        togglesController.selected = slot.button;
                    }
                }
            }

            togglesController.toggles = _togglesList.ToArray();
            togglesController.Init();

            // City Trade
            cityTradingSlots = new List<TradingSlotControl>();

            var cityTrades = Game.instance.user.CityTrades;

            foreach (var ct in cityTrades)
            {
                TradingSlotControl slot = Control.Clone<TradingSlotControl>(tradingSlotPrefab, false);
                slot.data = ct;
                slot.mode = Mode.City;
                slot.onCityTradeSelected += OnCityTradeSelection;
                slot.SetParent(cityContent);
                // A city slot button can be toggled on its own, apart from the other city slots.
                slot.button.isSingleToggle = true;
                cityTradingSlots.Add(slot);
            }

            userContent.gameObject.SetActive(_mode == Mode.User);
            cityContent.gameObject.SetActive(_mode == Mode.City);
        }

        void OnSlotsUpdate(object sender, CallbackArg e)
        {
            var trades = Game.instance.user.Trades;
            int userItemCount = trades.Count(x => !x.Locked);
            // Adds user slots only when the number of unlocked trades has reached the number of
            // slots shown. The loop bound of count + 1 adds the next locked slot too. For example,
            // after unlocking a third trade with 3 slots shown, it adds trades[3]. Both loops are
            // also limited by the current shop user's slot count.
            if(userItemCount >= userContent.childCount)
            {
                for (int i = userContent.childCount; i < userItemCount + 1 && i < Game.instance.currentShopUser.Slots.Count; i++)
                {
                    Trade trade = trades[i];
                    TradingSlotControl slot = Control.Clone<TradingSlotControl>(tradingSlotPrefab, false);
                    slot.data = trade;
                    // No mode is set here, so the slot keeps the default User mode.
                    slot.onTradeSelected += OnTradeSelection;
                    slot.SetParent(userContent);
                    togglesController.AddToggle(slot.button);
                }
            }

            var cityTrades = Game.instance.user.CityTrades;
            int cityItemCount = cityTrades.Count;
            // City slots are only ever added here, from the current child count up to the number
            // of city trades.
            if(cityItemCount >= cityContent.childCount)
            {
                for (int i = cityContent.childCount; i < cityItemCount && i < Game.instance.currentShopUser.Slots.Count; i++)
                {
                    Trade trade = cityTrades[i];
                    TradingSlotControl slot = Control.Clone<TradingSlotControl>(tradingSlotPrefab, false);
                    slot.data = trade;
                    slot.mode = Mode.City;
                    slot.onCityTradeSelected += OnCityTradeSelection;
                    slot.SetParent(cityContent);
                    cityTradingSlots.Add(slot);
                }
            }
        }

        /// <summary>
        /// Clears the toggle on every city slot without firing any selection event.
        /// </summary>
        public void CityTradeUnselect()
        {
            foreach (var slot in cityTradingSlots)
            {
                slot.button.isToggled = false;
            }
        }

        void OnTradeSelection(Trade trade)
        {
            Utils.Fire(onTradeSelected, trade);
        }

        void OnCityTradeSelection(Trade trade, bool isSelected)
        {
            Utils.Fire(onCityTradeSelected, trade, isSelected);
        }
    }
}
