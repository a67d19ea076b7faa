/*
 * Banner that restyles its icon, colour, title and font materials for the current mode and, in
 * Inventory and Craft modes, shows a second line of text driven by the inventory filters. Setting
 * mode toggles that bottom line, applies the mode's look and calls UpdateUI. OnUpdateUI either
 * shows a premium upgrade button for a non-premium crafting slot or switches Craft mode to the
 * upgraded colours. The filters' RefreshCallback is subscribed through the inventoryFilters setter
 * and recomputes the bottom text; Detach sets the filters to null, removing that subscription
 * along with the upgrade button listener.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using TMPro;

namespace Bellanor
{
	public class InventoryBannerControl : ObjectControl
    {
        public TextMeshProUGUI topText;
        public TextMeshProUGUI bottomText;
        public ImageLoader topImage;
        public Color inventoryColor;
        public Color tradeColor;
        public Color craftColor;
        public Color upgradedColor;
        public Color totalCraftColor;
        public Color totalUpgradedCraftColor;
        public Color totalInventoryColor;

        public Image bannerImage;
        public Material inventoryMat;
        public Material tradeMat;
        public Material craftMat;
        public Material upgradedMat;
        public ButtonController upgradeButton;

        /// <summary>
        /// The slot is stored in the base class's data field; reading it gives null when data is
        /// not a Slot.
        /// </summary>
        private Slot craftingSlot {
            get { return data as Slot; }
            set { data = value; }
        }

        private InventoryFiltersControl _inventoryFilters;

        public InventoryFiltersControl inventoryFilters
        {
            get
            {
                return _inventoryFilters;
            }
            // Moving the subscription from the old filters object to the new one keeps one
            // OnChangedFilters hook per assignment; assigning null only unsubscribes.
            set
            {
                if (_inventoryFilters != null)
                {
                    _inventoryFilters.RefreshCallback -= OnChangedFilters;
                }

                _inventoryFilters = value;

                if (_inventoryFilters != null)
                {
                    _inventoryFilters.RefreshCallback += OnChangedFilters;
                }
            }
        }

        private InventoryControl.Mode _mode;
        public InventoryControl.Mode mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;

                // _isDefaultLayout tracks whether the bottom text is hidden. The text is
                // recomputed only when leaving the default layout, so switching straight between
                // Inventory and Craft keeps the previous bottom text until the filters refresh.
                if (_isDefaultLayout)
                {
                    if (value == InventoryControl.Mode.Inventory || value == InventoryControl.Mode.Craft)
                    {
                        bottomText.gameObject.SetActive(true);
                        _isDefaultLayout = false;
                        UpdateText();
                    }
                }

                if (!_isDefaultLayout && (value != InventoryControl.Mode.Inventory && value != InventoryControl.Mode.Craft))
                {
                    bottomText.gameObject.SetActive(false);
                    _isDefaultLayout = true;
                }
                
                switch (value)
                {
                    case InventoryControl.Mode.Inventory:
                        topImage.LoadAsync("icon_chest");
                        bannerImage.color = inventoryColor;
                        topText.text = Utils.FormatTitle(Game.instance.text.GetText("inventory_title"));
                        topText.fontSharedMaterial = inventoryMat;
                        bottomText.fontSharedMaterial = inventoryMat;
                        bottomText.color = totalInventoryColor;
                        break;

                    case InventoryControl.Mode.Craft:
                        topImage.LoadAsync("icon_crafting");
                        bannerImage.color = craftColor;
                        topText.text = Utils.FormatTitle(Game.instance.text.GetText("crafting_title"));
                        topText.fontSharedMaterial = craftMat;
                        bottomText.fontSharedMaterial = craftMat;
                        bottomText.color = totalCraftColor;
                        break;

                    // Trade modes leave the bottom text's material and colour untouched, since the
                    // bottom line is hidden for them.
                    case InventoryControl.Mode.Trade:
                    case InventoryControl.Mode.TradeCity:
                    case InventoryControl.Mode.TradeRequest:
                    case InventoryControl.Mode.QuestTrade:
                        topImage.LoadAsync("icon_trade");
                        bannerImage.color = tradeColor;
                        topText.text = Utils.FormatTitle(Game.instance.text.GetText("trade_title")); // Also used for title of requests
                        topText.fontSharedMaterial = tradeMat;
                        break;

                    default:
                        topImage.LoadAsync("icon_chest");
                        bannerImage.color = inventoryColor;
                        topText.text = Utils.FormatTitle(Game.instance.text.GetText("inventory_title"));
                        topText.fontSharedMaterial = inventoryMat;
                        bottomText.fontSharedMaterial = inventoryMat;
                        bottomText.color = totalInventoryColor;
                        break;
                }

                UpdateUI();
            }
        }

        /// <summary>
        /// Starts true, so the first assignment of Inventory or Craft shows the bottom text and
        /// fills it.
        /// </summary>
        private bool _isDefaultLayout = true;

        public override void Attach()
        {
            base.Attach();
            upgradeButton.onClick.AddListener(OnUpgrade);
        }

        public override void Detach()
        {
            upgradeButton.onClick.RemoveListener(OnUpgrade);
            inventoryFilters = null;

            base.Detach();
        }

        private void OnChangedFilters()
        {
            // Filter changes are ignored while the bottom text is hidden.
            if (!_isDefaultLayout)
                UpdateText();
        }

        private void UpdateText()
        {
            if (inventoryFilters != null)
            {
                if (mode == InventoryControl.Mode.Inventory)
                {
                    // "all" shows the overall count against capacity. Any other filter sums
                    // TotalQuantity over the inventory items whose type matches; for example, two
                    // matching items holding 3 and 5 give a total of 8.
                    if (inventoryFilters.currentFilter == "all")
                    {
                        bottomText.text = string.Format(Game.instance.text.GetText("inventory_total") + ": {0}/{1}", Utils.FormatNumber((long)Game.instance.user.InventoryCount, ','), Game.instance.user.StorageCapacity);
                    }
                    else
                    {
                        string filter = (inventoryFilters.currentFilter == "fav") ? "ch" : inventoryFilters.currentFilter; // "fav" = "ch"

                        long count = 0L;
                        foreach (InventoryItem item in Game.instance.user.Inventory.Where(x => x.itemData.type == filter))
                            count += item.TotalQuantity();

                        bottomText.text = string.Format(Game.instance.text.GetText("inventory_total") + ": {0}", Utils.FormatNumber(count, ','));
                    }
                }
                else if (mode == InventoryControl.Mode.Craft)
                {
                    // In Craft mode the bottom line is a caption: "all" maps to the recent label,
                    // "fav" to the proficiency title, and any other filter name is itself used as
                    // the text key.
                    bottomText.text = (inventoryFilters.currentFilter == "all") ? Game.instance.text.GetText("recent") :
                        (inventoryFilters.currentFilter == "fav") ? Game.instance.text.GetText("proficiency_title") :
                        Game.instance.text.GetText(inventoryFilters.currentFilter);
                }
            }
        }

        private void OnUpgrade()
        {
            // Clones the asset tagged PremiumSlot_slots; if it is missing or has no
            // PremiumSlotsPopupControl, nothing happens.
            string tag = string.Format("PremiumSlot_{0}", "slots");
            GameObject controlObj = Game.instance.assets.CloneGameObject(tag);

            if (controlObj != null)
            {
                PremiumSlotsPopupControl control = controlObj.GetComponent<PremiumSlotsPopupControl>();
                if (control != null)
                {
                    control.data = craftingSlot;
                    // After a purchase the banner refreshes, so OnUpdateUI can hide the button and
                    // apply the upgraded look.
                    control.OnBuyNow += () => { UpdateUI(); };

                    WindowManager.instance.SetPopupWindow(control, true, false);
                }
            }
        }

        protected override void OnUpdateUI()
        {
            // Craft mode with a non-premium slot shows the upgrade button; its label uses the
            // 1-based slot number, so Index 0 shows 1.
            if (mode == InventoryControl.Mode.Craft && craftingSlot != null && !craftingSlot.Premium)
            {
                upgradeButton.gameObject.SetActive(true);
                upgradeButton.text = string.Format(Game.instance.text.GetText("premium_slot_upgrade"), craftingSlot.Index + 1);
            }
            else
            {
                upgradeButton.gameObject.SetActive(false);

                // Craft mode with a premium slot, or with no slot, replaces the craft colours set
                // by the mode setter with the upgraded ones.
                if (mode == InventoryControl.Mode.Craft)
                {
                    bannerImage.color = upgradedColor;
                    topText.fontSharedMaterial = upgradedMat;
                    bottomText.fontSharedMaterial = upgradedMat;
                    bottomText.color = totalUpgradedCraftColor;
                }
            }
        }
    }
}
