/*
 * Builds and runs an inventory screen from four prefab children: a cards list frame that hosts
 * item cards, filters and a banner. Initialize clones any missing children and parents them.
 * Attach wires listeners and pushes mode, visitor, restriction and slot into the children, and
 * Shutdown undoes that wiring in near-mirror order. Filter refreshes come back through
 * OnRefreshCallback, which takes the filters' mode and reloads the cards. Attach raises shared HUD
 * and game counters that Shutdown lowers, so the two calls must come in pairs.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Bellanor
{
    public class InventoryControl : Control
    {
        /// <summary>
        /// Passed to the filters and banner; the four trade values QuestTrade, TradeOffer,
        /// TradeRequest and TradeCity also change how the HUD shows currencies.
        /// </summary>
        public enum Mode
        {
            Invalid,
            Craft,
            Inventory,
            Quest,
            QuestTrade,
            TradeOffer,
            TradeRequest,
            TradeCity,
            Visitor,
            Trade,
            Fusion,
            Blueprint,
            Repair
        }

        public CardsListControl cardsListPrefab;
        private CardsListControl cardsList;

        public InventoryBannerControl inventoryBannerPrefab;
        private InventoryBannerControl inventoryBannerControl;

        public InventoryCardsControl inventoryCardsPrefab;
        public InventoryFiltersControl inventoryFiltersPrefab;
        
        /// <summary>
        /// Forwarded with whatever object the cards control reports for a selected card; it may
        /// stay null, which the forwarding handler checks.
        /// </summary>
        public System.Action<object> onInventoryItemCardSelected;
        
        /// <summary>
        /// Set when the inventory changes while this object is inactive, so the filter refresh
        /// waits until the next OnEnable.
        /// </summary>
        private bool willRefreshFilters;

        public Customer hero
        {
            get;
            set;
        }

        public Visitor visitor
        {
            get;
            set;
        }

        public string itemRestriction
        {
            get;
            set;
        }

        public int qualityMinimum
        {
            get;
            set;
        }

        public int qualityMaximum
        {
            get;
            set;
        }

        public bool showEquipped
        {
            get { return inventoryFilters.showEquipped; }
        }

        public InventoryCardsControl inventoryCards
        {
            get;
            set;
        }

        public InventoryFiltersControl inventoryFilters
        {
            get;
            set;
        }

        public Slot slot
        {
            get;
            set;
        }

        /// <summary>
        /// In the trade modes these hold the HUD's gems and gold visibility from before Attach, so
        /// Shutdown can put it back.
        /// </summary>
        private bool _wasShowingGold;
        private bool _wasShowingGems;

        private Mode _mode;

        public Mode mode
        {
            get { return _mode; }
            set
            {
                _mode = value;
               
                // The banner only exists after Initialize, so setting mode before then throws a
                // NullReferenceException.
                inventoryBannerControl.mode = mode;
            }
        }

        public override void Attach()
        {
            base.Attach();

            // Both exit buttons close the top window of the fullscreen stack.
            cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
            cardsList.exitButton.onClick.AddListener(OnCloseClick);
            
            cardsList.Attach();

            inventoryCards.inventoryControl = this;
            inventoryCards.onInventoryItemCardSelected += OnInventoryItemCardSelected;
            inventoryCards.Attach();

            inventoryFilters.RefreshCallback += OnRefreshCallback;
            // Mode, visitor and restriction are set before the filters' own Attach runs, so they
            // are already in place when it does.
            inventoryFilters.mode = mode;
            inventoryFilters.visitor = visitor;
            inventoryFilters.restriction = itemRestriction;
            inventoryFilters.Attach();

            inventoryBannerControl.inventoryFilters = inventoryFilters;
            inventoryBannerControl.data = slot;
            inventoryBannerControl.Attach();

            // With no user there is no inventory subscription, and Shutdown skips the unsubscribe
            // under the same check.
            if (Game.instance.user != null)
            {
                Game.instance.user.Inventory.onChildChange += OnInventoryChange;
            }

            if (Game.instance.playerHud != null)
            {
                Game.instance.playerHud.shortMenu++;
                // Outside the trade modes the shared show counters are raised; in the trade modes
                // gems and gold are forced visible after saving the previous state.
                if (mode != Mode.QuestTrade && 
                    mode != Mode.TradeOffer &&
                    mode != Mode.TradeRequest &&
                    mode != Mode.TradeCity)
                {
                    Game.instance.playerHud.showGemsMode++;
                    Game.instance.playerHud.showGoldMode++;
                }
                else
                {
                    _wasShowingGems = Game.instance.playerHud.isShowingGems;
                    _wasShowingGold = Game.instance.playerHud.isShowingGold;

                    Game.instance.playerHud.showGems = true;
                    Game.instance.playerHud.showGold = true;
                }

                // The initial filter refresh happens only when a HUD exists.
                inventoryFilters.RefreshFilters();
            }

            // Counter is paired with the decrement in Shutdown.
            Game.instance.disconnectMode++;

            if (mode == Mode.Visitor)
            {
                Game.instance.playerHud.forceShowEnergy = true;
            }
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Each child is created only if missing, so a repeated Initialize reuses the existing
            // ones.
            if (cardsList == null)
            {
                cardsList = Clone(cardsListPrefab);
                cardsList.SetParent(this);
            }

            if (inventoryCards == null)
            {
                inventoryCards = Clone(inventoryCardsPrefab);
                // Cards and filters go into panels of the cards list, so the list must be cloned
                // before them.
                inventoryCards.SetParent(cardsList.cardsPanel);
            }

            if (inventoryFilters == null)
            {
                inventoryFilters = Clone(inventoryFiltersPrefab);
                inventoryFilters.SetParent(cardsList.contextPanel);
            }

            if (inventoryBannerControl == null)
            {
                inventoryBannerControl = Clone(inventoryBannerPrefab);
                inventoryBannerControl.SetParent(cardsList);
            }
        }

        protected override void Shutdown()
        {
            cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
            cardsList.exitButton.onClick.RemoveListener(OnCloseClick);
            
            cardsList.Detach();

            inventoryCards.inventoryControl = null;
            inventoryCards.onInventoryItemCardSelected -= OnInventoryItemCardSelected;
            inventoryCards.Detach();

            inventoryFilters.RefreshCallback -= OnRefreshCallback;
            inventoryFilters.visitor = null;
            // The restriction is cleared here as well as on the filters, so a reused control
            // starts unrestricted unless it is set again before Attach.
            this.itemRestriction = string.Empty;
            inventoryFilters.restriction = string.Empty;
            inventoryFilters.Detach();

            inventoryBannerControl.inventoryFilters = null;
            inventoryBannerControl.Detach();

            if (Game.instance.user != null)
            {
                Game.instance.user.Inventory.onChildChange -= OnInventoryChange;
            }

            if (Game.instance.playerHud != null)
            {
                Game.instance.playerHud.shortMenu--;
                
                // Mirrors Attach: counters are lowered outside the trade modes, and the saved
                // visibility is restored inside them.
                if (mode != Mode.QuestTrade && 
                    mode != Mode.TradeOffer &&
                    mode != Mode.TradeRequest &&
                    mode != Mode.TradeCity)
                {
                    Game.instance.playerHud.showGemsMode--;
                    Game.instance.playerHud.showGoldMode--;
                }
                else
                {
                    Game.instance.playerHud.showGems = _wasShowingGems;
                    Game.instance.playerHud.showGold = _wasShowingGold;
                }
            }

            Game.instance.disconnectMode--;

            if (mode == Mode.Visitor)
            {
                Game.instance.playerHud.forceShowEnergy = false;
            }

            // Any open ViewInventory is closed along with this control.
            ViewInventory viewInventory = Game.instance.views.GetView<ViewInventory>();
            if (viewInventory != null)
            {
              viewInventory.ViewClose();
            }
            
            base.Shutdown();
        }

        protected override void OnEnable()
        {
            if (willRefreshFilters)
            {
                inventoryFilters.RefreshFilters();
                willRefreshFilters = false;
            }
        }

        private void OnCloseClick()
        {
            WindowManager.instance.stacksManager.fullscreenStack.RemoveWindow(true);
        }

        private void OnInventoryChange(object sender, CallbackArg e)
        {
            // Refresh at once only while the object is active in the hierarchy; otherwise the flag
            // defers it.
            if (gameObject.activeInHierarchy)
            {
                inventoryFilters.RefreshFilters();
            }
            else
            {
                willRefreshFilters = true;
            }
        }

        private void OnInventoryItemCardSelected(object iiCardData)
        {
            if (onInventoryItemCardSelected != null)
            {
                // Passes the selection on to outside listeners unchanged.
                onInventoryItemCardSelected.Fire(iiCardData);
            }
        }

        private void OnRefreshCallback()
        {
            // After a refresh the filters hold the current mode, so it is copied back here before
            // the cards reload.
            mode = inventoryFilters.mode;
            inventoryCards.RefreshItems();
            inventoryBannerControl.mode = mode;
        }

    }
}
