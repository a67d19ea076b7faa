/*
 * Shows one trade slot and handles clicks on it. It subscribes to its Trade's change callbacks and
 * redraws on each change. OnUpdateUI resets every panel and then shows exactly one state: locked,
 * cooling down, ready to collect, active, or empty. A per-frame Update counts the cooldown down.
 * When it runs out, Update sets the trade's cooldown to zero. Clicks either open a popup to buy
 * the next slot, or collect pending goods by sending a TradeProcess server command. Otherwise the
 * click is passed on to the parent list through onTradeSelected or onCityTradeSelected.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Linq;

namespace Bellanor
{
    public class TradingSlotControl : ObjectControl
    {
        /// <summary>
        /// An enum auto-property, so it defaults to User unless the owner sets City.
        /// </summary>
        public TradingSlotsControl.Mode mode { get; set; }

        /// <summary>
        /// Null when data is unset or is not a Trade, and every method checks for that.
        /// </summary>
        Trade trade 
        {
            get { return data as Trade; }
        }

        public RectTransform activePanel;
        public RectTransform gatherPanel;
        
        public RectTransform cooldownPanel;
        public Image tradeIcon;

        public ItemControl itemPrefab;
        ItemControl itemControl;
        public RectTransform itemContent;

        public Image lockImage;

        public ButtonToggleController button;
        public ButtonController lockedButton;
        public TextMeshProUGUI kindText;
        public TextMeshPro quantityText;
        
        public RectTransform offerGatherPanel;
        public SpriteRenderer goldIcon;
        public SpriteRenderer gemIcon;

        public RectTransform requestGatherPanel;
        public RectTransform requestItemContent;
        ItemControl requestItemControl;

        public TextMeshProUGUI cooldownTitle;
        public TextMeshProUGUI cooldownText;

        public Action<Trade> onTradeSelected;
        public Action<Trade, bool> onCityTradeSelected;

        public Material normalCollectMat;
        public Material premiumCollectMat;
        public Material normalMat;
        public Material premiumMat;
        public Sprite buttonNormalSpriteUp;
        public Sprite buttonNormalSpriteDown;
        public Sprite buttonPremiumSpriteUp;
        public Sprite buttonPremiumSpriteDown;
        public Image premiumDecoration;

        /// <summary>
        /// Font material used for the "collect" label. It is chosen by premium state in OnUpdateUI
        /// before the collect branch reads it.
        /// </summary>
        Material _collectMat;
        SpriteState _normalSS;
        SpriteState _premiumSS;

        /// <summary>
        /// A glow effect created once in Awake and parented to this slot. It is shown only while
        /// goods are waiting to be collected.
        /// </summary>
        GameObject _slotDoneFx;

        public override object data 
        {
            get
            {
                return base.data;
            }
            // The setter unsubscribes from the old trade before replacing it, then subscribes to
            // the new one. Setting data to null therefore drops the subscription without adding
            // another.
            set
            {
                if (trade != null)
                {
                    trade.callbackContext.onChanges -= OnTradeChanges;
                }

                base.data = value;

                if (trade != null)
                {
                    trade.callbackContext.onChanges += OnTradeChanges;
                }
            }
        }

        ServerCommand _command;
        /// <summary>
        /// The command object is created here, so TriggerTrade, which can send commands, depends on
        /// Start having run.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            _command = new ServerCommand();

            button.onClick.AddListener(TriggerTrade);
            lockedButton.onClick.AddListener(TriggerTrade);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            button.onClick.RemoveListener(TriggerTrade);
            lockedButton.onClick.RemoveListener(TriggerTrade);
            // Goes through the data setter so that the trade's change callback no longer points at
            // this destroyed control.
            data = null;
        }

        protected override void OnEnable()
        {
            if(trade != null)
            {
                // Removing before adding keeps one handler, even when the setter already
                // subscribed while the object was enabled.
                trade.callbackContext.onChanges -= OnTradeChanges;
                trade.callbackContext.onChanges += OnTradeChanges;
            }
            UpdateUI();
        }

        protected override void OnDisable()
        {
            if (trade != null) trade.callbackContext.onChanges -= OnTradeChanges;
            // Clears the toggle so that a hidden slot does not stay selected when it is shown
            // again.
            button.isToggled = false;
        }

        /// <summary>
        /// Only the pressed sprites go into the sprite states. The up and down sprites are set
        /// directly on the button in OnUpdateUI.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            _normalSS = new SpriteState
            {
                pressedSprite = buttonNormalSpriteDown
            };

            _premiumSS = new SpriteState
            {
                pressedSprite = buttonPremiumSpriteDown
            };

            _slotDoneFx = Game.instance.assets.CloneGameObject("craftingSlotGlow");
            _slotDoneFx.transform.SetParent(transform, false);
        }

        private void OnTradeChanges(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        protected override void OnUpdateUI()
        {
            // The item view is created lazily on the first redraw and reused on every later one.
            if(itemControl == null)
            {
                itemControl = Clone<ItemControl>(itemPrefab, true);
                itemControl.SetParent(itemContent);
                itemControl.isMaskable = true;
            }

            if (trade != null)
            {
                button.gameObject.SetActive(true);
                kindText.gameObject.SetActive(true);
                // Texts and panels are reset first, so each branch below only turns on what its
                // state needs.
                kindText.text = string.Empty;
                quantityText.gameObject.SetActive(true);
                quantityText.text = string.Empty;

                cooldownTitle.text = Game.instance.text.GetText("trade_slot_cooldown");

                // The item is shown only once the trade has been created, meaning Creation is
                // above zero.
                itemControl.data = trade.Creation > 0 ? trade.Data : null;
                itemControl.size = ItemControl.Size.Small;

                activePanel.gameObject.SetActive(true);
                gatherPanel.gameObject.SetActive(false);
                cooldownPanel.gameObject.SetActive(false);
                lockImage.gameObject.SetActive(false);
                lockedButton.gameObject.SetActive(false);
                tradeIcon.gameObject.SetActive(false);
                _slotDoneFx.SetActive(false);

                if (!trade.Locked)
                {
                    button.button.enabled = true;
                    // Picks the current sprite from two choices, pressed or not and premium or
                    // normal, so the look stays right when premium changes while the button is
                    // toggled.
                    button.sprite = button.isToggled ? trade.Premium ? buttonPremiumSpriteDown : buttonNormalSpriteDown : trade.Premium ? buttonPremiumSpriteUp : buttonNormalSpriteUp;
                    button.spriteState = trade.Premium ? _premiumSS : _normalSS;

                    kindText.fontSharedMaterial = trade.Premium ? premiumMat : normalMat;
                    quantityText.fontSharedMaterial = trade.Premium ? premiumMat : normalMat;

                    _collectMat = trade.Premium ? premiumCollectMat : normalCollectMat;

                    button.spriteUp = trade.Premium ? buttonPremiumSpriteUp : buttonNormalSpriteUp;
                    button.spriteDown = trade.Premium ? buttonPremiumSpriteDown : buttonNormalSpriteDown;
                    premiumDecoration.gameObject.SetActive(trade.Premium);

                    // The cooldown panel shows for user slots, and for city slots with no active
                    // trade, while the local completion time is still in the future.
                    if ((!trade.IsCity || trade.Creation <= 0) && trade.Cooldown > 0 && trade.CooldownLocalCompleteAt > System.DateTime.Now)
                    {
                        cooldownPanel.gameObject.SetActive(true);
                        // A cooling-down user slot stays clickable and toggled. A cooling-down
                        // city slot is neither.
                        button.interactable = !trade.IsCity;
                        button.isToggled = !trade.IsCity;
                    }
                    else if(trade.Creation > 0)
                    {
                        if(trade.Incoming > 0)
                        {
                            _slotDoneFx.SetActive(true);

                            gatherPanel.gameObject.SetActive(true);
                            // The active panel stays visible while collecting an offer, for the
                            // currency display. A request instead uses requestGatherPanel with its
                            // own item view.
                            activePanel.gameObject.SetActive(trade.Data.Type == "offer");
                            kindText.text = Game.instance.text.GetText("collect");
                            kindText.fontSharedMaterial = _collectMat;
                            quantityText.fontSharedMaterial = _collectMat;

                            requestGatherPanel.gameObject.SetActive(trade.Data.Type == "request");
                            offerGatherPanel.gameObject.SetActive(trade.Data.Type == "offer");

                            if (trade.Data.Type == "offer")
                            {
                                // Drawing an offer with goods waiting marks that the trade has
                                // sold something.
                                trade.hasSoldAny.Set(true);
                                if (trade.Data.Gold > 0)
                                {
                                    goldIcon.gameObject.SetActive(true);
                                    gemIcon.gameObject.SetActive(false);
                                    // The amount per unit is the gold price times the tax rate,
                                    // floored, with a minimum of 1. For example, gold times rate
                                    // of 0.4 still counts as 1, so 3 incoming shows "x3".
                                    quantityText.text = string.Format("x{0}", Utils.abreviateNumber(trade.Incoming * Mathf.FloorToInt(Mathf.Max(1, trade.Data.Gold * Trade.GoldTaxRate))));
                                }
                                else
                                {
                                    goldIcon.gameObject.SetActive(false);
                                    gemIcon.gameObject.SetActive(true);
                                    // Same rule as gold, using the gem price and the gem tax rate.
                                    quantityText.text = string.Format("x{0}", Utils.abreviateNumber(trade.Incoming * Mathf.FloorToInt(Mathf.Max(1, trade.Data.Gems * Trade.GemsTaxRate))));
                                }

                                // Hides the item, because an offer being collected shows currency
                                // and not the item.
                                itemControl.gameObject.SetActive(false);
                            }
                            else
                            {
                                // The request item view is created on the first request collection
                                // and then reused.
                                if (requestItemControl == null)
                                {
                                    requestItemControl = Clone<ItemControl>(itemPrefab, true);
                                    requestItemControl.SetParent(requestItemContent);
                                }

                                requestItemControl.data = trade.Data;
                                if (requestItemControl.data != null)
                                {
                                    requestItemControl.UpdateUI();
                                }
                                quantityText.text = string.Format("x{0}", Utils.abreviateNumber(trade.Incoming));
                            }
                        }
                        else
                        {
                            itemControl.gameObject.SetActive(true);
                            kindText.text = trade.Data.Type == "offer" ? Game.instance.text.GetText("trade_create_top_offer") : Game.instance.text.GetText("trade_create_top_request");
                            // With nothing to collect, the slot shows the item and the quantity
                            // still listed in the trade.
                            quantityText.text = string.Format("x{0}", trade.Data.Quantity);
                        }
                    }
                    else
                    {
                        // Unlocked slot with no trade: an empty slot that invites creating one.
                        kindText.text = Game.instance.text.GetText("call_to_action_trade");
                        tradeIcon.gameObject.SetActive(true);
                    }
                }
                else
                {
                    // A locked slot hides the normal button's image and disables it. Clicks reach
                    // TriggerTrade through lockedButton instead.
                    quantityText.gameObject.SetActive(false);
                    kindText.gameObject.SetActive(false);
                    lockImage.gameObject.SetActive(true);
                    lockedButton.gameObject.SetActive(true);
                    button.sprite = Game.instance.assets.GetInvisibleTexture();
                    button.button.enabled = false;
                }
            }
        }

        /// <summary>
        /// Runs every frame to refresh the countdown text. Once the completion time has passed, it
        /// sets Cooldown to 0 a single time, because of the Cooldown check. The cooldown branch in
        /// OnUpdateUI then stops matching.
        /// </summary>
        void Update()
        {
            if(trade != null)
            {
                TimeSpan ts = trade.CooldownLocalCompleteAt - System.DateTime.Now;
                if(ts.TotalMilliseconds > 0)
                {
                    cooldownText.text = Utils.FormatTimeSpan(ts, true);
                }
                else if(trade.Cooldown > 0)
                {
                    trade.Cooldown.Set(0);
                }
            }
        }

        void TriggerTrade()
        {
            if(trade != null)
            {
                // Only user slots open the unlock popup. A locked city slot falls through to the
                // normal click handling.
                if(mode == TradingSlotsControl.Mode.User && trade.Locked.value)
                {
                    // The next slot to unlock is the one after the unlocked ones. For example,
                    // with 2 unlocked trades, index is 2 and the title shows slot 3.
                    int index = Game.instance.user.Trades.Count(x => !x.Locked);
                    SlotData data = Game.instance.data.FindTradeSlot(index);

                    // Turned off while the popup is open. The gold action, the gems action and
                    // onExit each turn it back on.
                    Game.instance.playerHud.forceShowInventory = false;

                    AlertPopupControl.Config config = new AlertPopupControl.Config();
                    config.isFullscreen = false;
                    config.ignoreBlur = true;
                    config.topImage = "icon_trade";
                    config.topImageShadow = true;
                    config.title = string.Format(Game.instance.text.GetText("slot_add_trade"), Utils.FormatNumber(index+1));
                    config.body = Game.instance.text.GetText("slot_add_trade_description");
                    config.buttonMiddleText = Game.instance.text.GetText("or");

                    config.button1 = new AlertPopupControl.Button();
                    config.button1.mode = AlertPopupControl.Button.Mode.GoldAdvanced;
                    config.button1.goldCost = data.gold;
                    config.button1.text = Utils.abreviateNumber(data.gold);
                    // The gold purchase is allowed only at or above the slot's player level. Below
                    // that level, the button shows the required level instead.
                    config.button1.interactable = Game.instance.user.Level >= data.level ? true : false;
                    config.button1.action = () =>
                    {
                        Game.instance.playerHud.forceShowInventory = true;

                        _command.Send(
                            "command", "UnlockNextSlot",
                            "useGems", false,
                            "gemsPrediction", 0,
                            "kind", "trades"
                        );
                    };
                    if(!config.button1.interactable)
                    {
                        config.button1.title = Game.instance.text.GetText("slot_unlock_at");
                        config.button1.customImage = "level_player_empty";
                        config.button1.customText = Utils.FormatNumber(data.level, ',');
                    }
                    else
                    {
                        config.button1.title =  Game.instance.text.GetText("slot_add");
                    }

                    config.button2 = new AlertPopupControl.Button();
                    config.button2.name = "BuyWithGemsButton";
                    config.button2.mode = AlertPopupControl.Button.Mode.GemsAdvanced;
                    config.button2.gemsCost = data.gems;
                    // Buying with gems is always possible. Its title changes to "add now" when the
                    // gold option is still locked by level.
                    config.button2.title = config.button1.interactable ? Game.instance.text.GetText("slot_add") : Game.instance.text.GetText("slot_add_now");
                    config.button2.text = Utils.FormatNumber(data.gems, ',');
                    config.button2.action = () =>
                    {
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
                        Game.instance.playerHud.forceShowInventory = true;

                        _command.Send(
                            "command", "UnlockNextSlot",
                            "useGems", true,
                            "gemsPrediction", data.gems,
                            "kind", "trades"
                        );
                    };

                    config.onExit = () => {
                        Game.instance.playerHud.forceShowInventory = true;
                    };

                    AlertPopupControl.Show(config);
                }
                else
                {
                    // Collecting needs goods waiting and trade data. Before sending anything, a
                    // request is checked against storage.
                    if (trade.Incoming > 0 && trade.Data != null)
                    {
                        string tradeType = trade.Data.Type;
                        bool canFitItem = true;
                        if (tradeType == "request")
                        {
                            var itemData = Game.instance.data.FindItem(trade.Data.Uid);
                            // Items of type "ch" are never checked. Type "si" is checked against
                            // its own stack size, and only when a stack already exists. Every
                            // other type needs the total inventory below capacity.
                            if (itemData.type != "ch" && itemData.type != "si")
                            {
                                canFitItem = Game.instance.user.InventoryCount < Game.instance.user.StorageCapacity;
                            }
                            else if (itemData.type == "si")
                            {
                                var item = Game.instance.user.FindInventoryItemProxyByUid(trade.Data.Uid, trade.Data.Quality);
                                if (item != null)
                                {
                                    canFitItem = item.Quantity < Game.instance.user.StorageCapacity;
                                }
                            }

                        }

                        if (!canFitItem)
                        {
                            Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_inventory_full"), InfoPanel.MessageType.Error);
                        }
                        else
                        {
                            // The server command is sent first. The local trade fields are then
                            // updated at once, so the slot redraws without waiting for a reply.
                            _command.Send(
                                "command", "TradeProcess",
                                "trade", trade.Index,
                                "isCity", trade.IsCity.value
                            );
                            if (tradeType == "offer")
                            {
                                if (trade.Data.Gems > 0)
                                {
                                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
                                }
                                else if (trade.Data.Gold > 0)
                                {
                                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectCoins);
                                }
                            }
                            else
                            {
                                Game.instance.soundManager.PlaySound(eSoundId.eSFX_StoreItem);
                                if (trade.IsCity)
                                {
                                    // For a city request, the toggle is flipped on collect.
                                    button.isToggled = !button.isToggled;
                                }
                            }

                            // Clears the waiting goods locally. When the trade's remaining
                            // quantity is used up, the slot is also reset to empty by setting
                            // Creation to 0 and clearing both item views.
                            trade.Incoming.Set(0);

                            if (trade.Data.Quantity <= 0)
                            {
                                itemControl.data = null;
                                trade.Creation.Set(0);
                                if (requestItemControl != null) { requestItemControl.data = null; }
                            }
                        }
                    }
                    else if(mode == TradingSlotsControl.Mode.City)
                    {
                        // The city listener gets the opposite of the toggle state the button has
                        // when this handler runs.
                        Utils.Fire(onCityTradeSelected, trade, !button.isToggled);
                    }

                    // User slots report every click that gets here, including clicks that just
                    // collected goods.
                    if (mode != TradingSlotsControl.Mode.City)
                    {
                        Utils.Fire(onTradeSelected, trade);
                    }
                }
            }
        }
    }
}
