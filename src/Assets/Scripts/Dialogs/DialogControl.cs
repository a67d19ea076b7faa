/*
 * Runs the trading dialog for one shop visitor, who either buys an item from the player or sells
 * one to them. Start wires the buttons and subscribes to the visitor's and the user's energy
 * change events. Depending on a tutorial flag, it first shows a hero description or goes straight
 * to the opening dialog line. Each action changes visitor and user state locally and adds an entry
 * to _commandStack. Energy changes then re-run UpdateUI, which recomputes prices, labels and which
 * buttons are enabled. The queued actions go to the server as one VisitorDialog command when a
 * deal closes, the visitor is refused, an energy refill is confirmed, or the window is destroyed.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class DialogControl : Control
    {
        /// <summary>
        /// Prefab cloned twice in Start: once as the large view of the requested item and once as
        /// the small view of the suggested item.
        /// </summary>
        public ItemControl itemPrefab;
        public float complimentSwapTime = 2f;
        /// <summary>
        /// Seconds a dialog line stays up before Update plays the dialogIn clip backwards to hide
        /// it.
        /// </summary>
        public float dialogFadeTime = 5f;

        /// <summary>
        /// Parent for the prefab that _hd loads asynchronously; OnSplineLoadingResult instantiates
        /// it here.
        /// </summary>
        public GameObject hdSpineRoot;

        public TextMeshProUGUI visitorName;
        public TextMeshProUGUI visitorLevelText;
        public TextMeshProUGUI visitorClass;
        public TextMeshProUGUI visitorDialog;

        public Button exitButton;

        public RectTransform sellerItemContent;
        public RectTransform buyerItemContent;

        /// <summary>
        /// Large view of the requested item, placed under buyerItemContent or sellerItemContent
        /// according to visitor.Type.
        /// </summary>
        private ItemControl itemControl;

        public TextMeshProUGUI itemName;
        public TextMeshProUGUI goldText;

        public TextMeshProUGUI actionText;

        public TextMeshProUGUI energyText;
        /// <summary>
        /// The gold, refuse-energy and compliment labels are switched between these two materials
        /// to show whether a change went in the player's favour.
        /// </summary>
        public Material positiveMat;
        public Material negativeMat;

        public ButtonController sellButton;
        public TextMeshProUGUI sellEnergy;
        /// <summary>
        /// Shown whenever the live-ops visitor energy multiplier is not -1.
        /// </summary>
        public Image energyLiveOpsIndicator;

        public ButtonController surchargeButton;
        public TextMeshProUGUI surchargeEnergy;
        public Image surchargeLiveOpsIndicator;

        public ButtonController discountButton;
        public TextMeshProUGUI discountEnergy;

        public ButtonController suggestButton;
        public TextMeshPro suggestButtonText;
        /// <summary>
        /// A long press opens the inventory picker through OnHoldSuggest. UpdateSuggestButton
        /// enables it only when more than one item can be suggested.
        /// </summary>
        public LongPress suggestLongPress;

        public RectTransform suggestContent;
        /// <summary>
        /// Small view of _suggestItem. It is desaturated whenever the suggest button is not
        /// interactable.
        /// </summary>
        private ItemControl suggestControl;
        public TextMeshPro suggestEnergy;
        public TextMeshProUGUI suggestHoldToChange;
        public RectTransform suggestHoldToChangeBackground;

        public ButtonController buyerComplimentButton;
        public TextMeshProUGUI buyerComplimentEnergyGain;
        public TextMeshProUGUI buyerComplimentEnergySeparation;
        public TextMeshProUGUI buyerComplimentEnergyLoss;

        public ButtonController buyerRefuseButton;
        public TextMeshProUGUI buyerRefuseHeartEnergy;

        public ButtonController sellerComplimentButton;
        public TextMeshProUGUI sellerComplimentEnergyGain;
        public TextMeshProUGUI sellerComplimentEnergySeparation;
        public TextMeshProUGUI sellerComplimentEnergyLoss;

        public ButtonController buyButton;
        public TextMeshProUGUI buyEnergy;
        public Image buyEnergyLiveOpsIndicator;

        public ButtonController bargainButton;
        public TextMeshProUGUI bargainEnergy;

        public ButtonController sellerRefuseButton;
        public TextMeshProUGUI sellerRefuseHeartEnergy;

        /// <summary>
        /// Buyer and seller button groups; UpdateUI activates only the one matching visitor.Type.
        /// </summary>
        public RectTransform buyerButtons;
        public RectTransform sellerButton;

        public ButtonController infoButton;
        public ButtonController tradeButton;

        public TextMeshProUGUI howToExit;

        public Animation dialogAnimation;
        public AnimationClip dialogIn;

        public HeroDescriptionControl heroDescriptionPrefab;
        private HeroDescriptionControl _heroDescriptionControl;
        /// <summary>
        /// Starts true so Update cannot play the opening line before Start has decided whether a
        /// hero description covers the dialog. It becomes false in Start when no description is
        /// shown, or in OnClosing when the description closes.
        /// </summary>
        private bool _heroDescriptionIsOpen = true;
        public RectTransform heroDescriptionContent;
        public RectTransform actionPanel;
        public RectTransform itemPanel;

        public TextMeshProUGUI hurryTitle;
        public TextMeshProUGUI hurryTimer;

        /// <summary>
        /// While set, CanGoBack returns false, OnExit does not close the window, and most action
        /// handlers ignore input.
        /// </summary>
        private bool _tutorialHold = false;
        public bool tutorialHold
        {
            get
            {
                return _tutorialHold;
            }
            // Setting the hold in either direction also clears the exit hint text.
            set
            {
                _tutorialHold = value;
                this.howToExit.text = string.Empty;
            }
        }

        private Visitor _visitor = null;
        /// <summary>
        /// Must be assigned before Start runs, because Start subscribes to the visitor's fields and
        /// seeds _random from its Seed.
        /// </summary>
        public Visitor visitor
        {
            get
            {
                return this._visitor;
            }
            set
            {
                this._visitor = value;
            }
        }

        private ViewInventory _viewInventory;
        /// <summary>
        /// A single sender reused by FlushCommandStack for every VisitorDialog command from this
        /// window.
        /// </summary>
        private ServerCommand _command;
        /// <summary>
        /// Item a buyer would be offered by the suggest button. It is null when nothing can be
        /// suggested, and that hides the suggest group in UpdateUI.
        /// </summary>
        private InventoryItemProxy _suggestItem;
        /// <summary>
        /// Created once, seeded with the first price. Later refreshes tween the gold label to the
        /// new price over 0.25 seconds.
        /// </summary>
        private TextTweener _goldTweener;
        private LoadingReference _hd;
        private TradeConfirmation _tradeConfirm;

        /// <summary>
        /// Ensures the opening line plays only once, on the first Update after any hero description
        /// has closed.
        /// </summary>
        private bool _hasBeenInit = false;
        private bool _dialogVisible = false;
        private float _dialogFadeTimer = 0f;
        /// <summary>
        /// Outcome of the last compliment roll. It selects the success or failure dialog variant
        /// and sound.
        /// </summary>
        private bool _hasEnergyWentUp = false;

        /// <summary>
        /// Actions made in this dialog and not yet sent. Each entry has a "d" action name and, for
        /// some actions, an "o" argument; FlushCommandStack sends the whole list and empties it.
        /// </summary>
        private List<Dictionary<string, object>> _commandStack;
        /// <summary>
        /// Seeded from the visitor's seed, so the sequence of compliment rolls depends on that
        /// seed.
        /// </summary>
        private PRNG _random;

        protected override void Start()
        {
            base.Start();

            // The sender and the stack must exist before any listener below can fire and push or
            // flush actions.
            _command = new ServerCommand();
            _commandStack = new List<Dictionary<string, object>>();

            this.sellButton.onClick.AddListener(this.OnSell);
            this.sellButton.text = Game.instance.text.GetText("sell", true, true, false);

            this.buyerRefuseButton.onClick.AddListener(this.OnRefuse);
            this.buyerRefuseButton.text = Game.instance.text.GetText("refuse", true, true, false);
            this.sellerRefuseButton.onClick.AddListener(this.OnRefuse);
            this.sellerRefuseButton.text = Game.instance.text.GetText("refuse", true, true, false);

            this.buyButton.onClick.AddListener(this.OnBuy);
            this.buyButton.text = Game.instance.text.GetText("buy", true, true, false);

            this.surchargeButton.onClick.AddListener(this.OnSurcharge);
            this.surchargeButton.text = Game.instance.text.GetText("surcharge", true, true, false);

            this.discountButton.onClick.AddListener(this.OnDiscount);
            this.discountButton.text = Game.instance.text.GetText("discount", true, true, false);

            // A long press opens the inventory picker; a normal tap suggests the current
            // _suggestItem.
            this.suggestLongPress.onLongPressStart += OnHoldSuggest;
            this.suggestButton.onClick.AddListener(this.OnSuggest);
            this.suggestButtonText.text = Game.instance.text.GetText("suggest", true, true, false);

            this.buyerComplimentButton.onClick.AddListener(this.OnCompliment);
            this.buyerComplimentButton.text = Game.instance.text.GetText("compliment", true, true, false);
            this.sellerComplimentButton.onClick.AddListener(this.OnCompliment);
            this.sellerComplimentButton.text = Game.instance.text.GetText("compliment", true, true, false);

            this.bargainButton.onClick.AddListener(this.OnBargain);
            this.bargainButton.text = Game.instance.text.GetText("bargain", true, true, false);

            this.infoButton.onClick.AddListener(this.OnInfo);

            this.tradeButton.onClick.AddListener(this.OnTrade);
            this.tradeButton.text = Game.instance.text.GetText("dialog_trade_button", true, true, false);

            this.actionText.text = Game.instance.text.GetText("action", true, true, false);
            this.energyText.text = Game.instance.text.GetText("energy", true, true, false);

            // These visitor change events only pick the dialog line. When an action handler sets a
            // visitor field (discounted, surcharged, bargain count, change count), the matching
            // line is shown through these subscriptions.
            visitor.Uid.onChange += this.OnUidChange;
            visitor.HasBeenDiscounted.onChange += this.OnDiscount;
            visitor.HasBeenSurcharged.onChange += this.OnSurcharge;
            visitor.BargainCount.onChange += this.OnBargain;
            visitor.CountChange.onChange += this.OnSuggest;

            _random = new PRNG(visitor.Seed);

            // Every action handler changes energy through SetUserEnergy, so this subscription is
            // the main way the panel refreshes after an action.
            Game.instance.user.Energy.onChange += this.OnEnergyChange;

            this.itemControl = Control.Clone(this.itemPrefab, true) as ItemControl;
            // The requested item sits in a different panel for buyers and sellers.
            this.itemControl.SetParent((visitor.Type == "buyer") ? this.buyerItemContent : this.sellerItemContent);
            this.itemControl.size = ItemControl.Size.Large;

            this.suggestControl = Control.Clone(this.itemPrefab, true) as ItemControl;
            this.suggestControl.size = ItemControl.Size.Small;
            this.suggestControl.SetParent(this.suggestContent);

            this.howToExit.text = Game.instance.text.GetText("dialog_how_to_exit", true, true, false);

            // The panel is filled before the hero description check, so it is already up to date
            // when the description closes and the panels reappear.
            this.UpdateUI();

            // The description is shown only when the "sell_item" tutorial flag is set and the user
            // may open this customer's description. It hides the action and item panels until
            // OnClosing, and it marks the customer's flag both locally and on the server.
            var heroDescTuto = Game.instance.data.tutorials["sell_item"];
            bool heroDescVisible = Game.instance.user.Tutorials.HasFlag(heroDescTuto.index);
            if (heroDescVisible && Game.instance.user.CanOpenCustomerDescription(visitor.Customer.Uid))
            {
                _heroDescriptionControl = Control.Clone<HeroDescriptionControl>(heroDescriptionPrefab, false);
                _heroDescriptionControl.SetParent(heroDescriptionContent);
                _heroDescriptionControl.mode = HeroDescriptionControl.Mode.Dialog;
                _heroDescriptionControl.hero = visitor.Customer;
                actionPanel.gameObject.SetActive(false);
                itemPanel.gameObject.SetActive(false);

                _heroDescriptionControl.onClosing += OnClosing;

                Game.instance.user.Flags.SetFlag(visitor.Customer.data.flag, true);
                Game.instance.ServerSend(new object[] { "command", "SetFlag", "flag", visitor.Customer.data.flag, "value", true });

                Game.instance.soundManager.PlaySound(eSoundId.eSFX_AchievementUnlock);
            }
            else
            {
                // No description is shown, so the next Update plays the opening line immediately.
                _heroDescriptionIsOpen = false;
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
            }

            // The info button depends only on the tutorial flag, not on whether the description
            // could be opened.
            this.infoButton.interactable = heroDescVisible;

            this.exitButton.onClick.AddListener(this.OnExit);
        }

        /// <summary>
        /// Frees the loaded asset, removes the listeners, and sends any actions still queued. A
        /// dialog closed without selling, buying or refusing still reports its compliments,
        /// surcharges and other actions. The ViewDialog is then closed.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            // _hd is created on the first UpdateUI that passes its early return, so it can still
            // be null here.
            if (_hd != null)
            {
                _hd.OnAsyncResult -= this.OnSplineLoadingResult;
                _hd.Unload();
            }

            this.sellButton.onClick.RemoveListener(this.OnSell);

            this.buyerRefuseButton.onClick.RemoveListener(this.OnRefuse);
            this.sellerRefuseButton.onClick.RemoveListener(this.OnRefuse);

            this.buyButton.onClick.RemoveListener(this.OnBuy);

            this.surchargeButton.onClick.RemoveListener(this.OnSurcharge);

            this.discountButton.onClick.RemoveListener(this.OnDiscount);

            this.suggestLongPress.onLongPressStart -= OnHoldSuggest;
            this.suggestButton.onClick.RemoveListener(this.OnSuggest);

            this.buyerComplimentButton.onClick.RemoveListener(this.OnCompliment);
            this.sellerComplimentButton.onClick.RemoveListener(this.OnCompliment);

            this.bargainButton.onClick.RemoveListener(this.OnBargain);

            this.infoButton.onClick.RemoveListener(this.OnInfo);

            this.tradeButton.onClick.RemoveListener(this.OnTrade);

            this.Unregister();

            if (_commandStack.Count > 0)
            {
                FlushCommandStack();
            }

            this.exitButton.onClick.RemoveListener(this.OnExit);

            var dialog = Game.instance.views.GetView<ViewDialog>();

            if (dialog != null)
            {
                dialog.ViewClose();
            }
        }

        /// <summary>
        /// The visitor's uid changed while this dialog was open. Popup and fullscreen windows are
        /// removed so this dialog does not keep showing the old visitor.
        /// </summary>
        private void OnUidChange(object sender, CallbackArg e)
        {
            WindowManager.instance.RemoveAllFromLayer(WindowStacksManager.UILayer.Popup);
            WindowManager.instance.RemoveAllFromLayer(WindowStacksManager.UILayer.Fullscreen, 1);
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        /// <summary>
        /// Detaches the energy and visitor listeners. Sell, buy and refuse call this before they
        /// change energy and reset the visitor, so those changes do not run UpdateUI or dialog
        /// updates on a window that is closing.
        /// </summary>
        private void Unregister()
        {
            Game.instance.user.Energy.onChange -= this.OnEnergyChange;
            visitor.CountChange.onChange -= this.OnSuggest;
            visitor.Uid.onChange -= this.OnUidChange;
            visitor.HasBeenDiscounted.onChange -= this.OnDiscount;
            visitor.HasBeenSurcharged.onChange -= this.OnSurcharge;
            visitor.BargainCount.onChange -= this.OnBargain;
        }

        public override bool CanGoBack()
        {
            return !this.tutorialHold;
        }

        /// <summary>
        /// Handles the loading result once, because it unsubscribes first. On success the asset is
        /// instantiated under hdSpineRoot with local placement kept (worldPositionStays false). On
        /// any other result nothing is shown.
        /// </summary>
        private void OnSplineLoadingResult(LoadResult result)
        {
            _hd.OnAsyncResult -= this.OnSplineLoadingResult;

            if (result == LoadResult.Success)
            {
                var assetPrefab = _hd.GetAsset<GameObject>();
                var instance = GameObject.Instantiate(assetPrefab) as GameObject;

                if (instance != null)
                {
                    instance.transform.SetParent(this.hdSpineRoot.transform, false);
                }
            }
        }

        /// <summary>
        /// Each name is lower-cased into the dialog keys, for example Bargain becomes
        /// "on_bargain1".
        /// </summary>
        private enum DialogMode
        {
            Start,
            Compliment,
            Discount,
            Surcharge,
            Suggest,
            Bargain
        };

        private bool CanDialog
        {
            get
            {
                return Game.instance.user.CanDialog();
            }
        }

        private void UpdateUI()
        {
            // The visitor's uid can be cleared, for example after Reset, and then there is nothing
            // to display.
            if (visitor == null || visitor.Uid.value == null)
            {
                return;
            }

            // The "leaves in" title is shown only while the visitor has a leave time; Update fills
            // the countdown.
            hurryTitle.text = (visitor.LeaveAt > 0L) ? Game.instance.text.GetText("leaves_in", true, true, false) : string.Empty;

            ItemData itemData = Game.instance.data.FindItem(visitor.RequestedUid);
            // This is null when the user does not own the requested item at that quality. The item
            // view then falls back to the catalog data.
            InventoryItemProxy requestedItem = Game.instance.user.FindInventoryItemProxyByUid(visitor.RequestedUid, visitor.RequestedQuality);
            this.visitorLevelText.text = Utils.FormatNumber(visitor.Level, ',');
            this.visitorName.text = visitor.Customer.data.name;
            this.visitorClass.text = Game.instance.text.GetText("class_" + visitor.Customer.data.classtype, true, true, false);

            // The dialog asset is requested only once per window; later refreshes reuse _hd.
            if (_hd == null)
            {
                _hd = new LoadingReference();
                _hd.OnAsyncResult += this.OnSplineLoadingResult;
                _hd.LoadAsync(visitor.Customer.dialogAssetName, typeof(GameObject));
            }
            
            // A non-zero quality adds its text and a space before the item name. For example,
            // quality 2 uses the text for "item_quality_2"; quality 0 adds nothing.
            var qualityText = (visitor.RequestedQuality > 0) ? (Game.instance.data.GetText("item_quality_" + visitor.RequestedQuality) + " ") : string.Empty;
            this.itemName.text = Utils.FormatTitle(qualityText + itemData.name);

            this.itemControl.data = (requestedItem != null) ? (object)requestedItem : (object)itemData;

            this.buyerButtons.gameObject.SetActive(visitor.Type == "buyer");
            this.sellerButton.gameObject.SetActive(visitor.Type == "seller");

            this.UpdateRefuse();

            if (visitor.Type == "buyer")
            {
                long sellPrice = visitor.GetSellPrice(itemData, requestedItem);

                // A discount takes precedence over a surcharge when choosing the gold colour. The
                // discount and surcharge buttons are disabled once either one has been used.
                if (visitor.HasBeenDiscounted)
                {
                    this.goldText.fontSharedMaterial = this.negativeMat;
                }
                else if (visitor.HasBeenSurcharged)
                {
                    this.goldText.fontSharedMaterial = this.positiveMat;
                }

                if (_goldTweener == null)
                {
                    _goldTweener = new TextTweener(this.goldText, sellPrice);
                }

                _goldTweener.format = "{0}";
                // The tween runs on every refresh, including energy-only changes, and animates the
                // label only when the price has moved.
                _goldTweener.TweenTo(sellPrice, 0.25f, TweenerEasing.Linear);

                this.UpdateComplimentButton();

                this.UpdateSellButton(itemData, requestedItem);

                this.UpdateSurchargeButton(itemData, requestedItem);

                this.UpdateDiscountButton(itemData, requestedItem);

                this.UpdateSuggestButton(itemData, requestedItem);
            }
            else if (visitor.Type == "seller")
            {
                // The seller's price goes through GetBuyPrice; the bargain count only changes the
                // colour here.
                long buyPrice = visitor.GetBuyPrice(itemData);

                if (visitor.BargainCount > 0)
                {
                    this.goldText.fontSharedMaterial = this.positiveMat;
                }

                if (_goldTweener == null)
                {
                    _goldTweener = new TextTweener(this.goldText, buyPrice);
                }
                _goldTweener.TweenTo(buyPrice, 0.25f, TweenerEasing.Linear);

                this.UpdateComplimentButton();

                this.UpdateBargainButton(itemData);

                this.UpdateBuyButton(itemData);
            }

            var canDialog = CanDialog;

            // Refusing depends on a user-level unlock, independent of the visitor's type.
            buyerRefuseButton.transform.parent.gameObject.SetActive(Game.instance.user.CanRefuseVisitor());
            sellerRefuseButton.transform.parent.gameObject.SetActive(Game.instance.user.CanRefuseVisitor());

            discountButton.transform.parent.gameObject.SetActive(canDialog);
            surchargeButton.transform.parent.gameObject.SetActive(canDialog);
            sellerComplimentButton.transform.parent.gameObject.SetActive(canDialog);
            buyerComplimentButton.transform.parent.gameObject.SetActive(canDialog);

            // UpdateSuggestButton, run earlier in the buyer branch, has already set _suggestItem
            // for this refresh.
            suggestButton.transform.parent.gameObject.SetActive(canDialog && visitor.Type == "buyer" && _suggestItem != null);
        }

        /// <summary>
        /// Builds the energy label shown on the refuse buttons from the price changes made so far.
        /// The buyer label nets the surcharge against the discount: a surcharge of 5 shows "+5",
        /// and a discount of 3 shows "-3", because a negative number is formatted with its own
        /// sign. The seller label is bargain cost times bargain count: a cost of 4 with 2 bargains
        /// shows "+8". OnRefuse applies visitor.RefuseEnergyCost, not this figure.
        /// </summary>
        private void UpdateRefuse()
        {
            long refuseEnergyCost = 0;

            if (visitor.HasBeenSurcharged)
            {
                refuseEnergyCost += visitor.Surcharge;
            }

            if (visitor.HasBeenDiscounted)
            {
                refuseEnergyCost -= visitor.Discount;
            }

            if (visitor.Type == "buyer")
            {
                this.buyerRefuseHeartEnergy.text = string.Format((refuseEnergyCost > 0L) ? "+{0}" : "{0}", refuseEnergyCost);

                if ((bool)visitor.HasBeenSurcharged)
                {
                    this.buyerRefuseHeartEnergy.fontSharedMaterial = this.positiveMat;
                }

                this.buyerRefuseHeartEnergy.ForceMeshUpdate();
            }
            else
            {
                if (visitor.BargainCount > 0)
                {
                    this.sellerRefuseHeartEnergy.fontSharedMaterial = this.positiveMat;
                    refuseEnergyCost = visitor.BargainEnergyCost * visitor.BargainCount;
                }

                this.sellerRefuseHeartEnergy.text = string.Format((refuseEnergyCost > 0L) ? "+{0}" : "{0}", refuseEnergyCost);
                this.sellerRefuseHeartEnergy.ForceMeshUpdate();
            }
        }

        /// <summary>
        /// Buying needs enough gold for the buy price and at least one free storage slot. Capacity
        /// 50 with 50 items held disables the button.
        /// </summary>
        private void UpdateBuyButton(ItemData itemData)
        {
            this.buyButton.interactable = ((long)Game.instance.user.Gold >= visitor.GetBuyPrice(itemData)) && (Game.instance.user.StorageCapacity > Game.instance.user.InventoryCount);
            this.buyEnergy.text = string.Format("+{0}", visitor.BuyEnergyCost);
            this.buyEnergy.ForceMeshUpdate();

            this.buyEnergyLiveOpsIndicator.gameObject.SetActive(Game.instance.user.LiveOps.bonuses.visitorEnergyMultiplier.value != -1);
        }

        private void UpdateBargainButton(ItemData itemData)
        {
            var bargainCost = visitor.BargainEnergyCost;

            // With the refill prompt option on, the button stays usable without enough energy, and
            // OnBargain then offers a refill. It is disabled once sellerBargainMax bargains have
            // been made. A single space keeps the label's layout when there is no cost to show.
            this.bargainButton.interactable = (Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.RefillEnergyPrompt] || Game.instance.user.Energy >= bargainCost) && visitor.BargainCount < Game.instance.data.Constants.sellerBargainMax;
            this.bargainEnergy.text = (this.bargainButton.interactable) ? string.Format("-{0}", bargainCost) : " ";
        }

        private void UpdateSuggestButton(ItemData itemData, InventoryItemProxy requestedItem)
        {
            // Once the price has been changed or the visitor is leaving, no suggestion can be made
            // and the long press is switched off.
            if (visitor.HasBeenDiscounted || visitor.HasBeenSurcharged || visitor.LeaveAt > 0L)
            {
                _suggestItem = null;

                this.suggestLongPress.enabled = false;
                this.suggestHoldToChange.text = string.Empty;
                this.suggestHoldToChangeBackground.gameObject.SetActive(false);
            }
            else
            {
                var items = visitor.GetSuggestableItems();

                // The first suggestable item is the default for a tap; the long press exists only
                // to choose among several.
                _suggestItem = (items.Count > 0) ? items[0] : null;

                this.suggestLongPress.enabled = items.Count > 1;
                this.suggestHoldToChange.text = this.suggestLongPress.enabled ? Game.instance.text.GetText("hold_to_change", true, true, false) : string.Empty;
                this.suggestHoldToChangeBackground.gameObject.SetActive(this.suggestLongPress.enabled);
            }

            long suggestCost = 0;

            if (_suggestItem != null)
            {
                suggestCost = visitor.GetSuggestEnergyCost(_suggestItem.InventoryItem.itemData);
            }

            // Same energy rule as bargain: the refill prompt option lets the button be pressed
            // without enough energy, so the handler can offer a refill.
            this.suggestButton.interactable = (_suggestItem != null) && (Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.RefillEnergyPrompt] || Game.instance.user.Energy >= suggestCost);
            this.suggestEnergy.text = (_suggestItem != null) ? string.Format("-{0}", suggestCost) : " ";

            this.suggestControl.isDesaturated = !this.suggestButton.interactable;
            this.suggestControl.data = _suggestItem;
        }

        /// <summary>
        /// A discount gives energy instead of costing it, so unlike surcharge there is no energy
        /// check. The player must hold the requested item in stock, and no price change may have
        /// been made yet.
        /// </summary>
        private void UpdateDiscountButton(ItemData itemData, InventoryItemProxy requestedItem)
        {
            var discountCost = visitor.DiscountEnergyCost;

            var alreadyChanged = visitor.HasBeenSurcharged || visitor.HasBeenDiscounted;

            this.discountButton.interactable = !alreadyChanged && (requestedItem != null && requestedItem.Quantity > 0) && CanDialog;
            this.discountEnergy.text = (!alreadyChanged) ? string.Format("+{0}", discountCost) : " ";
        }

        /// <summary>
        /// A surcharge costs energy, and the player must hold the item in stock. Only one price
        /// change, either discount or surcharge, is allowed per visitor.
        /// </summary>
        private void UpdateSurchargeButton(ItemData itemData, InventoryItemProxy requestedItem)
        {
            var surchargeCost = visitor.SurchargeEnergyCost;

            var alreadyChanged = visitor.HasBeenSurcharged || visitor.HasBeenDiscounted;

            this.surchargeButton.interactable = (Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.RefillEnergyPrompt] || Game.instance.user.Energy >= surchargeCost) && !alreadyChanged && (requestedItem != null && requestedItem.Quantity > 0) && CanDialog;
            this.surchargeEnergy.text = (!alreadyChanged) ? string.Format("-{0}", surchargeCost) : " ";

            this.surchargeLiveOpsIndicator.gameObject.SetActive(Game.instance.user.LiveOps.bonuses.visitorSurchargeMultiplier.value != -1 && this.surchargeButton.interactable);
        }

        private void UpdateSellButton(ItemData itemData, InventoryItemProxy requestedItem)
        {
            // With the trade house unlocked, Sell is shown when the item is in stock, and Trade is
            // shown instead when it is missing or at zero quantity.
            if (Game.instance.user.CanGoInTradeHouse())
            {
                this.sellButton.gameObject.SetActive(requestedItem != null && requestedItem.Quantity > 0);
                this.tradeButton.gameObject.SetActive(requestedItem == null || requestedItem.Quantity == 0);
            }
            else
            {
                tradeButton.gameObject.SetActive(false);
            }

            this.sellButton.interactable = requestedItem != null && requestedItem.Quantity > 0;
            this.sellEnergy.text = string.Format("+{0}", visitor.SellEnergyCost);
            this.sellEnergy.ForceMeshUpdate();

            this.energyLiveOpsIndicator.gameObject.SetActive(Game.instance.user.LiveOps.bonuses.visitorEnergyMultiplier.value != -1);
        }

        /// <summary>
        /// One compliment is allowed per visitor. At least 1 energy is required because a failed
        /// compliment costs 1. The label reads as gain "/" loss, for example "3/-1", and is blank
        /// when the button is disabled.
        /// </summary>
        private void UpdateComplimentButton()
        {
            var complimentEnergyGain = visitor.ComplimentEnergyGain;

            if (visitor.Type == "buyer")
            {
                this.buyerComplimentButton.interactable = !visitor.HasBeenComplimented && Game.instance.user.Energy > 0 && complimentEnergyGain > 0 && CanDialog;
                this.buyerComplimentEnergyGain.text = (this.buyerComplimentButton.interactable) ? complimentEnergyGain.ToString() : string.Empty;
                this.buyerComplimentEnergySeparation.text = (this.buyerComplimentButton.interactable) ? "/" : string.Empty;
                this.buyerComplimentEnergyLoss.text = (this.buyerComplimentButton.interactable) ? "-1" : string.Empty;
            }
            else if (visitor.Type == "seller")
            {
                this.sellerComplimentButton.interactable = !visitor.HasBeenComplimented && Game.instance.user.Energy > 0 && complimentEnergyGain > 0 && CanDialog;
                this.sellerComplimentEnergyGain.text = (this.sellerComplimentButton.interactable) ? complimentEnergyGain.ToString() : string.Empty;
                this.sellerComplimentEnergySeparation.text = (this.sellerComplimentButton.interactable) ? "/" : string.Empty;
                this.sellerComplimentEnergyLoss.text = (this.sellerComplimentButton.interactable) ? "-1" : string.Empty;
            }
        }

        private void Update()
        {
            // The opening line waits until the hero description, if any, has been closed.
            if (!this._hasBeenInit && !this._heroDescriptionIsOpen)
            {
                _hasBeenInit = true;
                this.UpdateDialog(DialogMode.Start);
            }

            if (_dialogVisible)
            {
                _dialogFadeTimer += Time.deltaTime;

                // The clip is reversed by setting speed to -1 and starting from its end, which
                // plays the show animation backwards to hide the line.
                if (_dialogFadeTimer >= dialogFadeTime)
                {
                    _dialogVisible = false;

                    dialogAnimation[dialogIn.name].speed = -1;

                    dialogAnimation[dialogIn.name].time = dialogAnimation[dialogIn.name].length;
                    dialogAnimation.Play(dialogIn.name);
                }
            }

            if (visitor != null && visitor.Uid != null)
            {
                // The countdown is the visitor's leave time minus local now, refreshed every
                // frame.
                if (visitor.LeaveAt > 0L)
                {
                    hurryTimer.text = Utils.FormatTimeSpan(visitor.SecondsLeaveIn.Get() - DateTime.Now, true);
                }
                else
                {
                    hurryTimer.text = string.Empty;
                }
            }

        }

        /// <summary>
        /// On confirmation, queued dialog actions are flushed through the open ViewDialog first, so
        /// they are sent ahead of the RefillEnergy request. The request carries the current refill
        /// cost as the gem prediction.
        /// </summary>
        private void SetEnergyRefillPopup()
        {
            PopupUtils.EnergyRefillPopupShow(() => {
                var dialog = Game.instance.views.GetView<ViewDialog>();

                if (dialog != null)
                {
                    dialog.dialogControl.FlushCommandStack();
                }

                var command = new ServerCommand();
                var cost = Game.instance.user.RefillEnergyCost;
                command.Send(new object[] { "command", "RefillEnergy", "gemsPrediction", cost });
            });
        }

        /// <summary>
        /// This and the next three overloads are the visitor change-event handlers. They only show
        /// the matching dialog line, and the parameterless handlers of the same names make the
        /// actual change.
        /// </summary>
        private void OnSurcharge(System.Object sender, CallbackArg e)
        {
            this.UpdateDialog(DialogMode.Surcharge);
        }

        private void OnSuggest(System.Object sender, CallbackArg e)
        {
            this.UpdateDialog(DialogMode.Suggest);
        }

        private void OnDiscount(System.Object sender, CallbackArg e)
        {
            this.UpdateDialog(DialogMode.Discount);
        }

        private void OnBargain(System.Object sender, CallbackArg e)
        {
            this.UpdateDialog(DialogMode.Bargain);
        }

        /// <summary>
        /// Energy changes are the refresh trigger for the whole panel.
        /// </summary>
        private void OnEnergyChange(System.Object sender, CallbackArg e)
        {
            this.UpdateUI();
        }
        
        /// <summary>
        /// Shows a visitor-specific line and falls back to a generic one. A successful compliment
        /// on a visitor with uid "v1" looks up "v1_on_compliment_success1", and falls back to
        /// "on_compliment1". Suggest lines alternate on the parity of Seed + CountChange: seed 7
        /// with count 1 gives 8, which is even, so the key "v1_on_suggest1" is used. Resetting the
        /// timer keeps the new line visible for a full dialogFadeTime.
        /// </summary>
        private void UpdateDialog(DialogMode mode)
        {
            if (visitor != null)
            {
                _dialogFadeTimer = 0f;
                _dialogVisible = true;

                var variation = mode == DialogMode.Compliment
                    ? _hasEnergyWentUp ? "_success" : "_failure"
                    : string.Empty;

                string dialog;
                if(mode == DialogMode.Suggest)
                {
                    dialog = Game.instance.data.GetDialog(visitor.Uid + "_on_suggest" + (((visitor.Seed + visitor.CountChange) % 2) == 0 ? "1" : "2"));
                } 
                else
                {
                    dialog = Game.instance.data.GetDialog(visitor.Uid + "_on_" + mode.ToString().ToLower() + variation + "1");
                }
                
                if (dialog == null)
                {
                    dialog = Game.instance.data.GetDialog("on_" + mode.ToString().ToLower() + "1");
                }

                visitorDialog.text = dialog;

                this.visitorDialog.ForceMeshUpdate();

                // Speed is set back to forward after a possible reversed hide. PlayQueued lets a
                // hide animation that is still running finish first.
                dialogAnimation[dialogIn.name].speed = 1;
                dialogAnimation.PlayQueued(dialogIn.name);
            }
        }

        /// <summary>
        /// Clamps energy to between 0 and the user's energy capacity before storing it. With
        /// capacity 100, 95 + 10 stores 100, and 2 - 3 stores 0.
        /// </summary>
        private void SetUserEnergy(long energy)
        {
            var max = (long)Game.instance.user.Modifier.value["energy_capacity"];
            var safeEnergy = Convert.ToInt64(Mathf.Max(0f, Mathf.Min(max, energy)));

            // Storing the same maximum would not register as a change, so UpdateUI is called
            // directly instead of relying on OnEnergyChange.
            if (Game.instance.user.Energy == max && safeEnergy == max)
            {
                // Force update since it's the max anyway, so we need to refresh and avoid getting out of sync
                UpdateUI();
            }
            else
            {
                Game.instance.user.Energy.Set(safeEnergy);
            }
        }

        private void OnCompliment()
        {
            // The action is queued before any local effect, so the server receives it even if the
            // roll fails.
            _commandStack.Add(new Dictionary<string, object>() {
                {"d", "compliment"}
            });

            // Marking the visitor complimented disables the compliment button on the next
            // UpdateUI.
            visitor.HasBeenComplimented.Set(true);

            // Success chance is sociability / 10: with sociability 7, the roll succeeds when it is
            // below 0.7. Success adds ComplimentEnergyGain with an effect from the pressed button,
            // and failure costs 1 energy.
            if (_random.nextFloat() < (visitor.Customer.data.sociability / 10f))
            {
                var amount = visitor.ComplimentEnergyGain;

                SetUserEnergy((long)Game.instance.user.Energy + amount);

                var source = (visitor.Type == "buyer") ? this.buyerComplimentButton.transform.position : this.sellerComplimentButton.transform.position;
                Game.instance.fxManager.EnergyFxToTarget((int)amount, source, WindowManager.instance.stacksManager.fullscreenStack.baseCanvas.worldCamera);

                _hasEnergyWentUp = true;
            }
            else
            {
                SetUserEnergy((long)Game.instance.user.Energy - 1);

                _hasEnergyWentUp = false;
            }

            // No visitor change event covers compliments, so the dialog line is updated directly.
            // It reads _hasEnergyWentUp, set just above.
            this.UpdateDialog(DialogMode.Compliment);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_Compliment, _hasEnergyWentUp ? "SFX_Compliment_Success" : "SFX_Compliment_Fail");

            if (visitor.Type == "buyer")
            {
                buyerComplimentButton.buttonText.fontSharedMaterial = _hasEnergyWentUp ? positiveMat : negativeMat;
            }
            else if (visitor.Type == "seller")
            {
                sellerComplimentButton.buttonText.fontSharedMaterial = _hasEnergyWentUp ? positiveMat : negativeMat;
            }
        }

        /// <summary>
        /// Grants the discount energy and records the discount amount on the visitor; UpdateRefuse
        /// later shows that amount as a negative refuse value. Setting HasBeenDiscounted triggers
        /// the discount dialog line through its change event.
        /// </summary>
        private void OnDiscount()
        {
            if (!this.tutorialHold)
            {
                this._commandStack.Add(new Dictionary<string, object>() {
                    { "d", "discount" },
                    { "o", 20 }
                });

                visitor.Discount.Set(visitor.DiscountEnergyCost);
                visitor.HasBeenDiscounted.Set(true);

                SetUserEnergy((long)Game.instance.user.Energy + visitor.DiscountEnergyCost);

                Game.instance.fxManager.EnergyFxToTarget((int)visitor.DiscountEnergyCost, this.discountButton.transform.position, WindowManager.instance.stacksManager.fullscreenStack.baseCanvas.worldCamera);
            }
        }

        private void OnSurcharge()
        {
            if (!this.tutorialHold)
            {
                // A surcharge costs energy. Without enough energy, a refill is offered if one
                // could cover the cost. If the cost exceeds the energy capacity, refilling cannot
                // help, so an error is shown instead. Suggest and bargain follow the same pattern.
                if (Game.instance.user.Energy >= visitor.SurchargeEnergyCost)
                {
                    this._commandStack.Add(new Dictionary<string, object>() {
                        { "d", "surcharge" },
                        { "o", 20 }
                    });

                    visitor.Surcharge.Set(visitor.SurchargeEnergyCost);
                    visitor.HasBeenSurcharged.Set(true);

                    SetUserEnergy((long)Game.instance.user.Energy - visitor.SurchargeEnergyCost);
                }
                else
                {
                    if (visitor.SurchargeEnergyCost <= (long)Game.instance.user.Modifier.value["energy_capacity"])
                    {
                        SetEnergyRefillPopup();
                    }
                    else
                    {
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_energy_cost_max"), InfoPanel.MessageType.Error);
                    }
                }
            }
        }

        /// <summary>
        /// The deal is queued and flushed before local gold and inventory change, and the listeners
        /// are detached first so these changes do not refresh a closing dialog.
        /// </summary>
        private void OnSell()
        {
            if (!this.tutorialHold)
            {
                visitor.TransactionSucceed();

                this.Unregister();

                this._commandStack.Add(new Dictionary<string, object>() {
                    { "d", "sell" }
                });

                this.FlushCommandStack();

                this.SetUserEnergy((long)Game.instance.user.Energy + visitor.SellEnergyCost);

                InventoryItemProxy item = Game.instance.user.FindInventoryItemProxyByUid(visitor.RequestedUid, visitor.RequestedQuality);
                // The sell price is computed from the item before its quantity is lowered.
                Game.instance.user.Gold.Set((long)Game.instance.user.Gold + visitor.GetSellPrice(item.InventoryItem.itemData, item));
                // Quantity is stored under "q" plus the quality, for example "q2" for quality 2
                // and just "q" for quality 0. The new value is the old quantity minus one.
                item.InventoryItem.UpdateFrom(new Dictionary<string, object>() {
                    { "q" + ((item.Quality > 0) ? item.Quality.ToString() : string.Empty), item.Quantity - 1L }
                });

                //update player stat
                item.InventoryItem.SoldCount.Set((long)item.InventoryItem.SoldCount + 1);

                // The effects look up the shop's visitor view by uid, so they must run before
                // visitor.Reset.
                var shop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;

                Game.instance.fxManager.SellItem(shop.GetVisitor(visitor.Uid));
                Game.instance.fxManager.EnergyFxFromVisitor(shop.GetVisitor(visitor.Uid), (int)visitor.SellEnergyCost);
                
                visitor.Reset();

                this.OnExit();
			}
		}

        /// <summary>
        /// Opens the inventory as a picker, with the visitor as its context. The selection comes
        /// back through OnHoldSuggestItemSelected.
        /// </summary>
        private void OnHoldSuggest()
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);

            _viewInventory = Game.instance.views.ViewCreate<ViewInventory>();
            _viewInventory.contextObject = visitor;
            _viewInventory.onInventoryItemProxySelected += this.OnHoldSuggestItemSelected;
            _viewInventory.ViewShow();

            // Ends the press on the long-press component from code once the picker is open.
            this.suggestLongPress.OnPointerUp(null);
        }

        /// <summary>
        /// An affordable pick closes the picker and suggests that item at once, and OnSuggest
        /// checks the energy again. An unaffordable pick leaves the picker open and shows either
        /// the refill popup or the error.
        /// </summary>
        private void OnHoldSuggestItemSelected(InventoryItemProxy iip)
        {
            if (Game.instance.user.Energy >= visitor.GetSuggestEnergyCost(iip.InventoryItem.itemData))
            {
                _viewInventory.onInventoryItemProxySelected -= this.OnHoldSuggestItemSelected;
                WindowManager.instance.RemoveCurrentFullScreenWindow();

                _suggestItem = iip;

                this.OnSuggest();
            }
            else
            {
                if (visitor.GetSuggestEnergyCost(iip.InventoryItem.itemData) <= (long)Game.instance.user.Modifier.value["energy_capacity"])
                {
                    SetEnergyRefillPopup();
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_energy_cost_max"), InfoPanel.MessageType.Error);
                }
            }
        }

        /// <summary>
        /// A tap uses the default item chosen by UpdateSuggestButton; a long-press pick arrives
        /// here with _suggestItem already replaced.
        /// </summary>
        private void OnSuggest()
        {
            if (!this.tutorialHold)
            {
                if (Game.instance.user.Energy >= visitor.GetSuggestEnergyCost(_suggestItem.InventoryItem.itemData))
                {
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_DialogSuggest);
                    SuggestItem();
                }
                else
                {
                    if (visitor.GetSuggestEnergyCost(_suggestItem.InventoryItem.itemData) <= (long)Game.instance.user.Modifier.value["energy_capacity"])
                    {
                        SetEnergyRefillPopup();
                    }
                    else
                    {
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_energy_cost_max"), InfoPanel.MessageType.Error);
                    }
                }
            }
        }

        private void SuggestItem()
        {
            // The argument is the inventory uid and quality joined by a colon, for example
            // "abc:2".
            this._commandStack.Add(new Dictionary<string, object>() {
                {"d", "suggest"},
                {"o", _suggestItem.InventoryItem.Uid + ":" + _suggestItem.Quality.ToString()}
            });

            // The cost is read before the requested item is replaced.
            long suggestCost = visitor.GetSuggestEnergyCost(_suggestItem.InventoryItem.itemData);

            visitor.RequestedUid = _suggestItem.Uid;
            visitor.RequestedQuality = _suggestItem.Quality;
            // Incrementing CountChange triggers the suggest dialog line, and its parity selects
            // between the two suggest lines. The following energy change re-runs UpdateUI, which
            // shows the new requested item and its prices.
            visitor.CountChange.Set((long)visitor.CountChange + 1L);

            this.SetUserEnergy((long)Game.instance.user.Energy - suggestCost);
        }

        private void OnRefuse()
        {
            if (!this.tutorialHold)
            {
                // A positive refuse value sends energy from the visitor to the player, and a
                // negative one sends it the other way. The effects run before Reset because they
                // find the visitor by uid.
                if(visitor.RefuseEnergyCost > 0)
                {
                    // Visitor gives you extra energy
                    var shop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
                    Game.instance.fxManager.EnergyFxFromVisitor(shop.GetVisitor(visitor.Uid), (int)visitor.RefuseEnergyCost);
                }else if(visitor.RefuseEnergyCost < 0)
                {
                    var shop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
                    Game.instance.fxManager.EnergyFxToVisitor(shop.GetVisitor(visitor.Uid), (int)Math.Abs(visitor.RefuseEnergyCost));
                }

                this.Unregister();

                this._commandStack.Add(new Dictionary<string, object>() {
                    { "d", "refuse" }
                });

                this.FlushCommandStack();

                this.SetUserEnergy(Game.instance.user.Energy + visitor.RefuseEnergyCost);

                visitor.Reset();

                this.OnExit();

                // The refuse tutorial is queued only if it has not been done and the tutorial view
                // is idle or only in a time-delay tutorial.
                if(!Game.instance.user.HasDoneRefuseTutorial()){
                    var tutoView = Game.instance.views.GetLayoutView<ViewTutorial>();
                    if(tutoView != null){
                        if(tutoView.currentTutorial == null || tutoView.currentTutorial is TimeDelayTutorial){
                            Game.instance.user.triggerRefuseTutorial = true;
                        }
                    }
                }
			}
		}

        /// <summary>
        /// Sends every queued action for this visitor, identified by visitor.Index, in a single
        /// VisitorDialog command, then empties the queue so nothing is sent twice. It is public so
        /// the refill popup can flush through the ViewDialog.
        /// </summary>
        public void FlushCommandStack()
        {
            this._command.Send(new object[] {
                "command", "VisitorDialog",
                "visitor", visitor.Index,
                "dialogs", _commandStack
            });

            this._commandStack.Clear();
        }

        /// <summary>
        /// A seller deal. The order matches OnSell: detach, queue and flush, then apply local
        /// energy, gold and inventory changes, run the effects, reset and exit.
        /// </summary>
        private void OnBuy()
		{
            visitor.TransactionSucceed();

            this.Unregister();

            this._commandStack.Add(new Dictionary<string, object>() {
                { "d", "buy" }
            });

            this.FlushCommandStack();

            this.SetUserEnergy(Game.instance.user.Energy + visitor.BuyEnergyCost);

            ItemData itemData = Game.instance.data.FindItem(visitor.RequestedUid);
            InventoryItemProxy inventoryItem = Game.instance.user.FindInventoryItemProxyByUid(visitor.RequestedUid, visitor.RequestedQuality);

            Game.instance.user.Gold.Set((long)Game.instance.user.Gold - visitor.GetBuyPrice(itemData));

            // An owned item gains one unit under its quality key, using the same "q" plus quality
            // scheme as selling.
            if (inventoryItem != null)
            {
                inventoryItem.InventoryItem.UpdateFrom(new Dictionary<string, object>() {
                    { "q" + ((inventoryItem.Quality > 0) ? inventoryItem.Quality.ToString() : string.Empty), inventoryItem.Quantity + 1L }
                });
            }
            else
            {
                // An item the user does not own is created from the catalog price and uid, then
                // added to the inventory. Its single unit is added at the requested quality.
                InventoryItem userItem = new InventoryItem();

                userItem.UpdateFrom(new Dictionary<string, object>() { });

                userItem.Price.Set(itemData.price);
                userItem.Uid = itemData.uid;
                userItem.ModifiedResources.value = new Dictionary<string, object>();

                Game.instance.user.Inventory.Add(userItem);

                userItem.AddQuantityForQuality(1L, visitor.RequestedQuality);
            }

            var shop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
            Game.instance.fxManager.BuyItem(shop.GetVisitor(visitor.Uid));
            Game.instance.fxManager.EnergyFxFromVisitor(shop.GetVisitor(visitor.Uid), (int)visitor.BuyEnergyCost);

            visitor.Reset();

            this.OnExit();
        }

        /// <summary>
        /// Each bargain costs energy and increments BargainCount. That change shows the bargain
        /// line, and the later energy change refreshes the price and the refuse label.
        /// </summary>
        private void OnBargain()
        {
            if (Game.instance.user.Energy >= visitor.BargainEnergyCost)
            {
                this._commandStack.Add(new Dictionary<string, object>() {
                    { "d", "bargain" }
                });

                visitor.BargainCount.Set((long)visitor.BargainCount + 1);

                this.SetUserEnergy((long)Game.instance.user.Energy - visitor.BargainEnergyCost);
            }
            else
            {
                if (visitor.BargainEnergyCost <= (long)Game.instance.user.Modifier.value["energy_capacity"])
                {
                    SetEnergyRefillPopup();
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_energy_cost_max"), InfoPanel.MessageType.Error);
                }
            }
        }

        /// <summary>
        /// Opens a detail popup for the owned item if there is one, otherwise for the catalog item.
        /// Nothing opens if neither is found or item info is locked.
        /// </summary>
        private void OnInfo()
        {
            if (!Game.instance.user.CanViewItemInfo())
            {
                return;
            }

            InventoryItemProxy inventoryItem = Game.instance.user.FindInventoryItemProxyByUid(visitor.RequestedUid, visitor.RequestedQuality);

            if (inventoryItem != null)
            {
                ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
                viewDetail.isPopup = true;
                viewDetail.item = inventoryItem;

                viewDetail.ViewShow();
            }
            else
            {
                ItemData itemData = Game.instance.data.FindItem(visitor.RequestedUid);

                if (itemData != null)
                {
                    ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
                    viewDetail.isPopup = true;
                    viewDetail.item = itemData;

                    viewDetail.ViewShow();
                }
            }
        }

        private void OnTrade()
        {
            if (!Game.instance.user.CanGoInTradeHouse())
            {
                return;
            }

            if (!Game.instance.user.CanGoInTradeHouse())
            {
                return;
            }

            // The confirmation popup opens in Offer mode before the server reply. The listener is
            // added before the request is sent so the reply cannot be missed.
            _tradeConfirm = Control.Clone(WindowManager.instance.PopupsControls.tradeConfirmationPrefab, false) as TradeConfirmation;
            WindowManager.instance.SetPopupWindow(_tradeConfirm, true);

            _tradeConfirm.tradeMode = TradeControl.Mode.Offer;

            Game.instance.serverEventDispatcher.AddListener<GetTradeItemEvent>(this.OnGetTradeItem);
            Game.instance.ServerSend(new object[] {
                "command", "GetTradeItem",
                "itemUid", visitor.RequestedUid,
                "itemQuality", visitor.RequestedQuality,
                "tradeType", TradeControl.Mode.Offer.ToString().ToLower()
            });
        }

        private void OnTradePurchased()
        {
            WindowManager.instance.RemovePopupWindow();
        }

        /// <summary>
        /// Handles the reply once: the listener is removed on the first reply. A reply that arrives
        /// when no popup has been opened is ignored.
        /// </summary>
        private void OnGetTradeItem(System.Object sender, NetworkEventDispatcher.EventArgs args)
        {
            if (_tradeConfirm == null)
            {
                return;
            }

            Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(this.OnGetTradeItem);

            var item = (args.evt as GetTradeItemEvent).item;

            var data = new TradeItemData();
            data.UpdateFrom(item);

            _tradeConfirm.data = data;
            _tradeConfirm.onExit += this.OnTradeExit;
            _tradeConfirm.onAction += this.OnTradePurchased;
        }

        /// <summary>
        /// Refreshes the panel only when the popup reports a change, then detaches both popup
        /// callbacks.
        /// </summary>
        private void OnTradeExit(bool hasChanged)
        {
            if (hasChanged)
            {
                this.UpdateUI();
            }

            _tradeConfirm.onAction -= this.OnTradePurchased;
            _tradeConfirm.onExit -= this.OnTradeExit;
        }

        /// <summary>
        /// Shows the action and item panels again and clears the description flag, so the next
        /// Update plays the opening line.
        /// </summary>
        private void OnClosing()
        {
            this.actionPanel.gameObject.SetActive(true);
            this.itemPanel.gameObject.SetActive(true);
            this._heroDescriptionIsOpen = false;

            this._heroDescriptionControl.onClosing -= this.OnClosing;
        }

        /// <summary>
        /// Closes the current fullscreen window unless a tutorial is holding the dialog open.
        /// </summary>
        private void OnExit()
        {
            if (!this.tutorialHold)
            {
				WindowManager.instance.RemoveCurrentFullScreenWindow();
			}
		}
	}
}
