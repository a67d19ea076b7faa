/*
 * Shows one bulk entry, which is a requirement or a reward depending on the runtime type of its
 * data. A requirement shows the item with an owned/needed count. A reward shows a gem or coin icon
 * or an item, greyed when rewardMet is false, plus an xN quantity. The ItemControl is cloned on
 * first need and reused on later refreshes, and item rewards also store a name and quality
 * material for the tooltip button.
 */
using UnityEngine;
using System;
using TMPro;
using UnityEngine.UI;

namespace Bellanor
{
    public class BulkItemControl : ObjectControl
    {
        public RectTransform itemContent;
        public ItemControl itemPrefab;
        /// <summary>
        /// Starts true, so entries render ungreyed until a caller says otherwise.
        /// </summary>
        bool _rewardMet = true;
        public ImageLoader image;
        public TextMeshPro qty;
        public Material normalQty;
        public Material redQty;
        public GameObject[] customImages;
        public Color desaturateColor;
        public Material desaturate;
		public TooltipControl tooltipPrefab;
		public ButtonController tooltipButton;
		public Material[] itemTooltipQualities;
		/// <summary>
		/// Set only in the item reward case; the tooltip button does nothing while it is empty.
		/// </summary>
		string _tooltipDescription = null;
		Material _tooltipMaterial = null;

        public ItemControl itemControl { get; set; }

        /// <summary>
        /// Null when the data is of another type, such as a reward.
        /// </summary>
        BulkRequirementData requirement { get { return data is BulkRequirementData ? data as BulkRequirementData : null; } }

        public bool rewardMet
        {
            get { return _rewardMet; }
            set
            {
                // The value is always stored, but it triggers a refresh only once data is set.
                _rewardMet = value;

                if (data != null) // Just to force a refresh on all data
                {
                    UpdateUI();
                }
            }
        }

        BulkRewardData reward { get { return data is BulkRewardData ? data as BulkRewardData : null; } }

        protected override void Start()
        {
            base.Start();
			tooltipButton.onClick.AddListener (OnTooltip);
        }

        protected override void OnUpdateUI()
        {
            if(data != null)
            {
				// The item control is created once and kept, so repeated refreshes reuse it.
				if (itemControl == null) {
					itemControl = Clone<ItemControl> (itemPrefab);
					itemControl.SetParent (itemContent);
				}

                if(requirement != null)
                {
                    image.gameObject.SetActive(false);
					itemControl.gameObject.SetActive (true);
					// Item
					itemControl.quality = Convert.ToInt32 (requirement.quality);
					ItemData itemData = Game.instance.data.FindItem (requirement.uid);
					itemControl.data = itemData;

					// Inventory quantity
					InventoryItem invItem = Game.instance.user.FindInventoryItemByUid (requirement.uid);
					// Owned count at the required quality, or 0 without an inventory entry,
					// followed by the needed quantity passed through Utils.abreviateNumber.
					qty.text = string.Format ("{0}/{1}", invItem != null ? invItem.TotalQuantity (requirement.quality) : 0, Utils.abreviateNumber (requirement.quantity));
                }
                else if(reward != null)
                {
                    switch(reward.type)
                    {
                        case BulkRewardData.Type.Gems:
                            // Gem
                            image.gameObject.SetActive(true);
                            itemControl.gameObject.SetActive(false);
                            // A null material shows the icon normally; unmet rewards use the
                            // desaturate material.
                            image.SetMaterial(rewardMet ? null : desaturate);
							image.LoadAsync ("icon_gem");
                            break;
                        case BulkRewardData.Type.Gold:
                            // Gold
                            image.gameObject.SetActive(true);
                            itemControl.gameObject.SetActive(false);
                            image.SetMaterial(rewardMet ? null : desaturate);
                            image.LoadAsync("icon_coin");
                            break;
                        case BulkRewardData.Type.Item:
                            image.gameObject.SetActive(false);
                            itemControl.gameObject.SetActive(true);
                            // Item rewards are half desaturated instead of swapping materials.
                            itemControl.isHalfDesaturated = !rewardMet;
                            itemControl.quality = Convert.ToInt32(reward.quality);
                            ItemData itemData = Game.instance.data.FindItem(reward.uid);
                            itemControl.data = itemData;
							_tooltipDescription = InventoryItem.GetItemName (itemData, reward.quality);
							// The quality value indexes itemTooltipQualities, so it must lie
							// within that array.
							_tooltipMaterial = itemTooltipQualities [reward.quality];
                            break;
                    }

                    // Quantity
                    qty.text = string.Format("x{0}", Utils.abreviateNumber(reward.quantity));
                    // Quantity text is white when the reward is met and desaturateColor when it is
                    // not.
                    qty.color = rewardMet ? Color.white : desaturateColor;
                }
            }
        }

		void OnTooltip ()
		{
			// Only item rewards set a description, so other entries show no tooltip.
			if (!string.IsNullOrEmpty (_tooltipDescription)) {
				TooltipControl clone = Clone<TooltipControl> (tooltipPrefab);
				// The tooltip is anchored to this control's rect transform.
				clone.Init (rectTransform, _tooltipDescription, _tooltipMaterial);
			}
		}
    }
}
