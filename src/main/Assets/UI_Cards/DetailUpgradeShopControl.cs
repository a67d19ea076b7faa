/*
 * Shows the card for upgrading the player's shop to the next level. It compares visitors,
 * furniture and storefront grid size between the current and next shop level, and prices the
 * upgrade in gold (reduced by the upgrade boost) or in gems. OnUpdateUI rebuilds the display from
 * the ShopLevelData in the inherited data field, and it runs again whenever the city's boosts
 * change. Both purchase paths send UpgradeShop through one command, and any server response to it
 * closes the view and removes the full-screen window.
 */
using System;
using UnityEngine;
using TMPro;

namespace Bellanor
{
    public class DetailUpgradeShopControl : ObjectControl
    {
        public TextMeshProUGUI topTitle;
        public TextMeshProUGUI nextLevelText;
        public ButtonController exitButton;
        public TextMeshProUGUI currentSizeText;
        public TextMeshProUGUI nextSizeText;
        public ButtonController goldButton;
        public ButtonController gemsButton;
        public ButtonControllerCurrencyConfirm gemsConfirm;
        public GameObject gemsImage;
        public TilesDisplayControl grid;
        public TextMeshProUGUI sizeText;
        public TextMeshProUGUI currentSize;
        public TextMeshProUGUI nextSize;
        public TextMeshProUGUI furnituresText;
        public TextMeshProUGUI currentFurniture;
        public TextMeshProUGUI nextFurniture;
        public TextMeshProUGUI visitorsText;
        public TextMeshProUGUI currentVisitor;
        public TextMeshProUGUI nextVisitor;

        public Material boostedMat;
        public Material unboostedMat;

        /// <summary>
        /// Created in Start, where its response handler is also attached; OnDestroy relies on it
        /// existing.
        /// </summary>
        private ServerCommand _command;

        public ViewDetail view { get; set; }
        private ShopLevelData shopData
        {
            get { return data as ShopLevelData; }
        }

        // Use this for initialization
        override protected void Start()
        {
            base.Start();
            _command = new ServerCommand();
            _command.onServerResponseEvent += OnServerCommandExit;
            exitButton.onClick.AddListener(OnExit);
            goldButton.onClick.AddListener(OnGold);
            gemsButton.onClick.AddListener(OnGems);

            Game.instance.user.City.boosts.onChange += OnBoostChange;

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);

            goldButton.title = Game.instance.text.GetText("upgrade");
            gemsButton.title = Game.instance.text.GetText("upgrade");
            currentSizeText.text = Game.instance.text.GetText("module_card_current_size");
            nextSizeText.text = Game.instance.text.GetText("module_card_next_size");
        }

        override protected void OnDestroy()
        {
            base.OnDestroy();
            _command.onServerResponseEvent -= OnServerCommandExit;
            exitButton.onClick.RemoveListener(OnExit);
            goldButton.onClick.RemoveListener(OnGold);
            gemsButton.onClick.RemoveListener(OnGems);
            Game.instance.user.City.boosts.onChange -= OnBoostChange;

            if (view != null)
            {
                // The flag is set before ViewClose, so the view can tell that this close comes
                // from the control being destroyed.
                view.hasBeenDestroyed = true;
                view.ViewClose();
            }
        }

        private void OnBoostChange(object sender, CallbackArg e)
        {
            OnUpdateUI();
        }

        protected override void OnUpdateUI()
        {
            ShopLevelData shopData = data as ShopLevelData;

            if (shopData != null)
            {
                // The boost is a fraction taken off the gold price; 0 or less shows the unboosted
                // font material.
                float boost = Convert.ToSingle(Game.instance.user.Modifier.value["boost.upgrade"]);
                if (boost > 0)
                {
                    goldButton.buttonText.fontSharedMaterial = boostedMat;
                }
                else
                {
                    goldButton.buttonText.fontSharedMaterial = unboostedMat;
                }

                // The price is floored after the discount: cost 1000 with boost 0.25 gives 750.
                long cost = Convert.ToInt64(Mathf.Floor((float)shopData.cost * (1 - boost)));

                topTitle.text = Game.instance.text.GetText("module_card_upgrade_shop");
                // The "free" check looks at the undiscounted cost, so a boost of 1 still shows a
                // number, 0.
                goldButton.text = shopData.cost == 0 ? Game.instance.text.GetText("free") : Utils.abreviateNumber(cost);
                gemsButton.text = shopData.gems == 0 ? Game.instance.text.GetText("free") : Utils.FormatNumber(shopData.gems);
                gemsImage.SetActive(shopData.gems > 0);
                // Gold is offered only when the user may upgrade with gold and the level has a gem
                // price.
                goldButton.gameObject.SetActive(Game.instance.user.CanUpgradeShopWithGold() && shopData.gems != 0);
                goldButton.interactable = Game.instance.user.Gold >= cost;

                // Indexes the current level and the one after it, so the list needs an entry for
                // level + 1.
                ShopLevelData currentSLD = Game.instance.data.ShopLevels[(int)Game.instance.user.ShopLevel.value];
                ShopLevelData nextSLD = Game.instance.data.ShopLevels[(int)Game.instance.user.ShopLevel.value + 1];

                // Update texts
                nextLevelText.text = Game.instance.text.GetText("next_level");
                visitorsText.text = Game.instance.text.GetText("module_card_visitors");
                currentVisitor.text = currentSLD.maximumVisitors.ToString();
                // An unchanged visitor cap shows nothing, while the furniture delta is always
                // shown with a plus sign, even +0.
                if (nextSLD.maximumVisitors - currentSLD.maximumVisitors != 0)
                {
                    nextVisitor.text = string.Format("+{0}", nextSLD.maximumVisitors - currentSLD.maximumVisitors);
                } else
                {
                    nextVisitor.text = string.Empty;
                }
                furnituresText.text = Game.instance.text.GetText("module_card_furnitures");
                currentFurniture.text = currentSLD.maximumFurniture.ToString();
                nextFurniture.text = string.Format("+{0}", (nextSLD.maximumFurniture - currentSLD.maximumFurniture));

                // Setup Grid module
                string currentKey = string.Format("{0}{1:D2}", "layout", Game.instance.currentShopUser.ShopLevel.value + 1);
                string nextKey = string.Format("{0}{1:D2}", "layout", Game.instance.currentShopUser.ShopLevel.value + 2);
                grid.currentSize = Game.instance.data.storeFrontLayout.GetLayoutSize(currentKey);
                grid.nextSize = Game.instance.data.storeFrontLayout.GetLayoutSize(nextKey);
                grid.SpawnTiles();

                // Update text
                sizeText.text = Game.instance.text.GetText("module_card_size");
                // Each layout cell is shown as 3 tiles per side, so a 4x5 layout reads 12x15.
                currentSize.text = string.Format("{0}x{1}", grid.currentSize.x * 3, grid.currentSize.y * 3);
                nextSize.text = string.Format("{0}x{1}", grid.nextSize.x * 3, grid.nextSize.y * 3);
            }
        }

        void OnGold()
        {
            // Shop customizations are reset before either upgrade request is sent.
            Game.instance.user.ShopCustomizations.Reset();
            // No local gold check is made here; the gold button is disabled in OnUpdateUI when
            // gold is below the discounted cost.
            _command.Send("command", "UpgradeShop", "useGems", false, "gemsPrediction", 0);
        }

        void OnGems()
        {
            long cost = shopData.gems;
            // A free gem upgrade is sent at once. A priced one needs the confirm step and enough
            // gems, and a shortfall opens the missing-gems popup.
            if (cost == 0)
            {
                Game.instance.user.ShopCustomizations.Reset();
                // gemsPrediction passes the gem price the player saw, which is 0 on this path.
                _command.Send("command", "UpgradeShop", "useGems", true, "gemsPrediction", shopData.gems);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
            }
            else if (Game.instance.user.Gems >= cost)
            {
                gemsConfirm.Activate(ButtonControllerCurrencyConfirm.Type.Gems, shopData.gems, () =>
                {
                    Game.instance.user.ShopCustomizations.Reset();
                    _command.Send("command", "UpgradeShop", "useGems", true, "gemsPrediction", shopData.gems);
                });
            }
            else
            {
                PopupUtils.MissingGemsShow();
            }
        }

        void OnExit()
        {
            if (view != null)
            {
                view.ViewClose();
            }
        }

        /// <summary>
        /// Runs on the command's server response event, with no check of the response's content.
        /// </summary>
        void OnServerCommandExit()
        {
            OnExit();
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
    }
}
