/*
 * Builds and runs the store screen for gem and starter packages. Start clones a list shell, places
 * a banner, a cards panel and a filter bar inside it, and wires the close buttons, card selection,
 * filter refresh and the payment consume, cancel and error events. It also increments the HUD
 * shortMenu and disconnectMode counters and logs an analytics event. OnDestroy decrements those
 * counters, drops the filter and payment subscriptions, and closes the ViewGemPackages view if
 * there is one. A filter change maps to a Mode and reloads the cards, while a selected card starts
 * a purchase, a confirmation, a tutorial claim or a notice.
 */
using UnityEngine;
using UnityEngine.Events;


namespace Bellanor
{
    public class GemPackagesControl :Control
    {
        public enum Mode
        {
            All,
            Gems,
            Packs,
            Featured,
        }


        public CardsListHalfControl cardsListPrefab;
        private CardsListHalfControl cardsList;

        public GemPackagesBannerControl bannerPrefab;
        public GemPackageCardsControl gemPackageCardsPrefab;
        public GemPackageFiltersControl gemPackageFiltersPrefab;

		/// <summary>
		/// Set by FocusToGemIndex; a value above zero makes every filter refresh scroll the cards
		/// to that index, and zero means no focus.
		/// </summary>
		private int _focusToIndex = 0;


        public Mode mode { get; set; }

        public GemPackagesBannerControl bannerControl { get; set; }
        public GemPackageCardsControl gemPackageCards { get; set; }
        public GemPackageFiltersControl gemPackageFilters { get; set; }

        protected override void Start()
        {
            base.Start();

            // The list shell is created first because the banner, cards and filters are all
            // parented into it or its panels.
            cardsList = Control.Clone(cardsListPrefab,false);
            cardsList.SetParent(this);

            cardsList.backgroundExitButton.onClick.AddListener( OnCloseClick );
            cardsList.exitButton.onClick.AddListener( OnCloseClick );

            bannerControl = Control.Clone(bannerPrefab,false);
            bannerControl.SetParent(cardsList);

            gemPackageCards = Control.Clone(gemPackageCardsPrefab,false);
            gemPackageCards.SetParent (cardsList.cardsPanel);
            gemPackageCards.onObjectSelected += OnObjectSelected;

            gemPackageFilters = Control.Clone(gemPackageFiltersPrefab,false);
            gemPackageFilters.SetParent(cardsList.contextPanel);
            // The filter bar fires this callback on each change, which is how a filter selection
            // reaches the cards.
            gemPackageFilters.RefreshCallback += this.OnRefreshCallback;


            
            // These are counters: each open store adds one here and OnDestroy subtracts one, so
            // the two must stay paired.
            Game.instance.playerHud.shortMenu++;  

            Game.instance.paymentsManager.onConsume += OnConsumePurchase;
            Game.instance.paymentsManager.onCancel += OnCancelPurchase;
            Game.instance.paymentsManager.onError += OnErrorPurchase;

            Game.instance.disconnectMode++;

            Analytics.LogEventServer("openstore",1);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Closing the view here means that destroying the control by any route also closes its
            // view.
            var view = Game.instance.views.GetView<ViewGemPackages>();
            if(view != null)
            {
                view.ViewClose();
            }

            Game.instance.playerHud.shortMenu--;

            gemPackageFilters.RefreshCallback -= this.OnRefreshCallback;

            Game.instance.paymentsManager.onConsume -= OnConsumePurchase;
            Game.instance.paymentsManager.onCancel -= OnCancelPurchase;
            Game.instance.paymentsManager.onError -= OnErrorPurchase;

            Game.instance.disconnectMode--;
        }


        private void OnRefreshCallback()
        {
            if(gemPackageCards != null)
            {
                // Any filter other than featured or packs, including gems or an unknown value,
                // maps to Mode.Gems; Mode.All is never chosen here.
                mode = gemPackageFilters.currentFilter == GemPackageFiltersControl.FEATURED ? Mode.Featured : gemPackageFilters.currentFilter == GemPackageFiltersControl.PACKS ? Mode.Packs : Mode.Gems;
                gemPackageCards.RefreshItems(mode);

				if (_focusToIndex > 0) {
					gemPackageCards.FocusToIndex (_focusToIndex);
				}
            }
        }

        private void OnCloseClick()
        {

            var view = Game.instance.views.GetView<ViewGemPackages>();
            // Without an open ViewGemPackages there is no window to remove, so the transaction
            // flag is also left unchanged.
            if(view == null )
            {
                return;
            }

            // The store can be shown as a popup or full screen, and the window is removed from the
            // matching stack.
            if(view.isPopup)
            {
                WindowManager.instance.stacksManager.popupStack.RemoveWindow(true);
            }
            else 
            {
                WindowManager.instance.stacksManager.fullscreenStack.RemoveWindow (true);
            }

            // Clearing isInTransaction lets card taps work again, since OnObjectSelected ignores
            // them while a transaction is running.
            Game.instance.paymentsManager.isInTransaction = false;
        }

        private void OnConsumePurchase(string id)
        {
            // A consumed purchase closes the store the same way the close buttons do.
            OnCloseClick();
        }

        private void OnCancelPurchase()
        {
            
        }

        private void OnErrorPurchase(int code, string message)
        {
            // The error code and message fill the two placeholders of the localized body text.
            PopupUtils.OkPopupShow(
                Game.instance.text.GetText("purchase_error"),
                string.Format(Game.instance.text.GetText("purchase_error_body"), code.ToString(), message)
                , null
                , false
                , true
                , true );
        }

        private void OnObjectSelected(object data)
        {
            // Taps are ignored while a purchase is running, so a second purchase cannot start on
            // top of it.
            if(Game.instance.paymentsManager.isInTransaction)
            {
                return;
            }

            if(data is GemPackageData)
            {
                var packageData = (GemPackageData)data;
    
                // For offer0, when dailyGems is above zero, the player confirms first; the count
                // shown is dailyGems / 100 in integer division, e.g. 250 shows 2.
                if(packageData.uid == "offer0" && Game.instance.user.dailyGems > 0)
                {
                    PopupUtils.ConfirmPopupShow(
                        
                        Game.instance.text.GetText("confirm_gems_fountain_title"),
                        string.Format(Game.instance.text.GetText("confirm_gems_fountain_description"),(Game.instance.user.dailyGems / 100).ToString()),
                        Game.instance.text.GetText("confirm"),
                        string.Empty,
                        delegate{ Game.instance.paymentsManager.Purchase(packageData.uid); },
                        null,
                        false,
                        true,
                        false
                    );
                }
                else 
                {
                    Game.instance.paymentsManager.Purchase(packageData.uid);
                }
            }
            else if(data is StarterPackageData)
            {
                var packageData = (StarterPackageData)data;

                bool carpenterUnlocked = Game.instance.user.HasUnlockedCarpenter();

                // The tutorial package is claimed rather than bought: its card is removed from the
                // list and a claim command goes to the server without the payments manager.
                if( packageData.uid == "tutorial")
                {
                    gemPackageCards.listView.DeleteItem(packageData);
                    Game.instance.ServerSend("command","ClaimTutorialPackage");
                }
                else if(carpenterUnlocked)
                {
                    Game.instance.paymentsManager.Purchase(packageData.uid);
                }
                else 
                {
                    // Other starter packages need the carpenter unlocked; without it a notice
                    // tells the player to finish the tutorial.
                    PopupUtils.OkPopupShow(
                        Game.instance.text.GetText("missing_tutorial"),
                        
                        Game.instance.text.GetText("complete_tutorial_unlock_worker"),
                        
                        null , 
                        false
                        ,false
                        ,true
                        ,true
                    );
                }
            }
        }

        /// <summary>
        /// Treats the last list item as the one to drop when offers may not be shown.
        /// </summary>
        private void OnCanShowOffers(bool canShowOffers)
        {
            if(!canShowOffers)
                gemPackageCards.listView.DeleteItemAt(gemPackageCards.listView.ItemCount - 1);
        }

		/// <summary>
		/// Only stores the index; it is applied on the next filter refresh, not at once.
		/// </summary>
		public void FocusToGemIndex(int index)
		{
			_focusToIndex = index;
		}
    }
}
