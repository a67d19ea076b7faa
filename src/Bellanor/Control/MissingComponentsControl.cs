/*
 * Shows a window listing every requirement for crafting one unit of an inventory item in a given
 * slot, one MissingComponentControl row per requirement. Its craft button is enabled only while
 * those requirements are met. Start reads inventoryItem and slot, which must be assigned before it
 * runs, and subscribes to slot, inventory-count and stored-resource changes. UpdateUI rebuilds the
 * rows, while UpdateCraft only re-evaluates the craft button. The auto toggle, offered on premium
 * slots, switches the checks to their auto-craft form and is switched off when the item cannot be
 * auto-crafted; OnDestroy undoes the subscriptions and HUD counter changes made in Start.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// Displays a window with missing component when the user wants to craft.
    /// </summary>
    public class MissingComponentsControl : Control
    {
        public InventoryItem inventoryItem { get; set; }
		public Slot slot{ get; set; }
		public TextMeshProUGUI topTitle;
        public TextMeshProUGUI topWindowName;
		public RectTransform titleItemContent;
		public ItemControl titleItemPrefab;
        public Material[] qualitiesNameMaterials;

        public ButtonToggleController autoButton;
        public ButtonController unlockButton;	
		public ButtonController craftButton;
		public RectTransform itemContent;
		public MissingComponentControl itemPrefab;
		public ButtonController exitButton;

		/// <summary>
		/// Saves all the MissingComponentControl so we can differentiate the odd and even background.
		/// </summary>
		bool _isOdd = false;
        /// <summary>
        /// Lets the first UpdateUI, run from Start, skip some auto-craft warnings so that opening
        /// the window does not report problems the user did not trigger.
        /// </summary>
        bool _isFirstUpdate = true;

		/// <summary>
		/// Keeps each row created so OnDestroy can detach UpdateCraft from its inventoryHasChanged
		/// event.
		/// </summary>
		List<MissingComponentControl> missingComponentControls = new List<MissingComponentControl>();

        protected override void Start()
        {
			base.Start();
            topWindowName.text = Game.instance.text.GetText("missing_components");
            topTitle.text = Utils.FormatTitle(inventoryItem.itemData.name);
			// MinQuality picks the title material, so it must be a valid index into
			// qualitiesNameMaterials.
			topTitle.fontSharedMaterial = qualitiesNameMaterials[System.Convert.ToInt32((long)inventoryItem.MinQuality)];

			ItemControl titleItem = Clone<ItemControl>(titleItemPrefab);
            titleItem.quality = inventoryItem.MinQuality > 0 ? System.Convert.ToInt32(inventoryItem.MinQuality.value) : 0;
			titleItem.data = inventoryItem;
            titleItem.SetParent(titleItemContent);
            autoButton.onToggled += OnAuto;
			unlockButton.onClick.AddListener(OnUnlock);
			craftButton.onClick.AddListener (OnCraft);
			exitButton.onClick.AddListener (OnExit);
            craftButton.text = Game.instance.text.GetText("call_to_action_craft");
            slot.callbackContext.onChanges += OnSlotChange;
            Game.instance.user.InventoryCount.onChange += OnInventoryChange;
            foreach(Resource resource in Game.instance.user.Resources)
            {
                // Every resource's stored amount is watched, not just those this item needs, so
                // any change re-evaluates the craft button.
                resource.Stored.onChange += OnStoredChange;
            }
            unlockButton.text = string.Format(Game.instance.text.GetText("premium_slot_upgrade"), slot.Index + 1);
            autoButton.text = autoButton.text = Game.instance.text.GetText("premium_slot");
            // The auto toggle shows only on premium slots and the unlock button only on others;
            // auto starts on exactly when the slot is premium.
            autoButton.gameObject.SetActive(slot.Premium);
            unlockButton.gameObject.SetActive(!slot.Premium);
            autoButton.isToggled = slot.Premium;
            UpdateUI();
            // Decremented here and incremented in OnDestroy, so both HUD counters return to their
            // earlier values when the window goes away.
            Game.instance.playerHud.showGemsMode--;
            Game.instance.playerHud.showGoldMode--;
        }

        protected override void OnDestroy()
        {
			base.OnDestroy();
            autoButton.onToggled -= OnAuto;
            craftButton.onClick.RemoveListener (OnCraft);
			exitButton.onClick.RemoveListener (OnExit);
            slot.callbackContext.onChanges -= OnSlotChange;
            Game.instance.user.InventoryCount.onChange -= OnInventoryChange;
            foreach(Resource resource in Game.instance.user.Resources)
            {
                resource.Stored.onChange -= OnStoredChange;
            }

            foreach(MissingComponentControl mcc in missingComponentControls)
            {
                mcc.inventoryHasChanged -= UpdateCraft;
            }
            Game.instance.playerHud.showGemsMode++;
            Game.instance.playerHud.showGoldMode++;
        }

        /// <summary>
        /// Callled when the user changes the slot from auto craft to not and viceversa.
        /// </summary>
        private void OnAuto()
        {
            UpdateUI();
        }

        private void OnUnlock()
        {
            // Formats to "PremiumSlot_slots"; nothing opens if that asset or its
            // PremiumSlotsPopupControl is missing.
            string uiName = string.Format("PremiumSlot_{0}", "slots");
            var uiObject = Game.instance.assets.CloneGameObject(uiName);
            if (uiObject != null)
            {
                var uiControl = uiObject.GetComponent<PremiumSlotsPopupControl>();
                if (uiControl != null)
                {
                    uiControl.data = slot;
                    // A purchase refreshes this window so the slot's new premium state swaps the
                    // unlock button for the auto toggle.
                    uiControl.OnBuyNow += ()=>
                    {
                        UpdateUI();
                    };

                    WindowManager.instance.SetPopupWindow(uiControl);
                }
            }
        }

        /// <summary>
        /// Called when inventory changes.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void OnInventoryChange(object sender, CallbackArg e)
        {
            UpdateCraft();
        }

        /// <summary>
        /// Called when the amount for a stored resource changes.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void OnStoredChange(object sender, CallbackArg e)
        {
            UpdateCraft();
        }

        /// <summary>
        /// Called when an user buys premium auto craft
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void OnSlotChange(object sender, CallbackArgs e)
        {
            UpdateUI();            
        }

        /// <summary>
        /// Updates this instance with current data.
        /// </summary>
        private void UpdateUI()
        {
            if (inventoryItem != null && slot != null)
            {
                // Auto mode is checked in two stages, missing disciplines first and then missing
                // auto requirements; either failure switches the toggle off before the list is
                // rebuilt.
                if (autoButton.isToggled)
                {
                    if (!inventoryItem.HaveDisciplines(Game.instance.user.CurrentDisciplines, true))
                    {
                        List<string> absentDisciplines = inventoryItem.MissingAutoDisciplines;
                        // Names only the first missing discipline; with none listed, a generic
                        // warning appears except on the first update.
                        if (absentDisciplines.Count > 0)
                        {
                            Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_auto_craft_missing_disciplines"), Game.instance.text.GetText(absentDisciplines[0])), InfoPanel.MessageType.Error);
                        }
                        else if (!_isFirstUpdate)
                        {
                            Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_cant_auto_craft"), Utils.FormatTitle(inventoryItem.itemData.name)), InfoPanel.MessageType.Error);
                        }

                        autoButton.isToggled = false;
                    }
                    else if (!inventoryItem.HaveRequirements(1, true, true))
                    {
                        InventoryItem.MissingItemRequirement missingItem = inventoryItem.MissingAutoItemRequirement();
                        if (missingItem != null)
                        {
                            // On the first update of a premium slot the warning is suppressed, so
                            // opening the window turns auto off silently, and later toggles report
                            // the missing item.
                            if (!slot.Premium || !_isFirstUpdate)
                            {
                                // Quality 0 leaves the prefix empty, so the formatted name then
                                // starts with a space.
                                string qualityName = missingItem.quality > 0 ? Game.instance.text.GetText("item_quality_" + (missingItem.quality)) : string.Empty;
                                string itemName = string.Format("{0} {1}", qualityName, missingItem.iData.name);
                                Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_auto_craft_missing_craft"), itemName), InfoPanel.MessageType.Error);
                            }
                        }

                        autoButton.isToggled = false;
                    }
                }

                unlockButton.gameObject.SetActive(!slot.Premium);
                autoButton.gameObject.SetActive(slot.Premium);

                // Old rows are destroyed and rebuilt because the requirement set differs between
                // auto and manual mode.
                Utils.DestroyChildren(itemContent, true);
                AddItemsToList(inventoryItem, autoButton.isToggled);

                UpdateCraft();
                _isFirstUpdate = false;
            }
        }

        private void UpdateCraft()
        {
            // With auto on, the button follows HaveRequirements(1, true, false); with auto off it
            // follows HaveRequirements(1, false, false), so the same stock can enable one mode and
            // not the other.
            craftButton.interactable = autoButton.isToggled ? inventoryItem.HaveRequirements(1, true, false) : inventoryItem.HaveRequirements(1, false, false);
        }

		/// <summary>
		/// Adds all the missing components to the list.
		/// </summary>
		/// <param name="ii">Ii.</param>
		private void AddItemsToList(InventoryItem ii, bool auto)
        {
			// Starts true and flips after each requirement, so rows alternate odd, even, odd in
			// the order BuildRequirements returns them.
			_isOdd = true;
			foreach ( InventoryItem.Requirement req in ii.BuildRequirements(1, auto).Values)
			{
				if (req.type == InventoryItem.Requirement.Type.Resource)
				{
					// Only resource requirements go this way and they pass no quality; every other
					// type is added as an item.
					AddResourceToList(new KeyValuePair<string, long>(req.uid, req.quantity));
				}
				else
				{
					AddItemToList(req.uid, req.quality, req.quantity);
				}
				_isOdd = !_isOdd;
			}
		}

		/// <summary>
		/// Adds the resource to list. Also creates a control and shows it.
		/// </summary>
		/// <param name="resource">Resource.</param>
		private void AddResourceToList(KeyValuePair<string, long> resource)
        {
			MissingComponentControl.ComponentInfo missingComponentInfo = new MissingComponentControl.ComponentInfo();
			// The row's mode follows from which field is set: resource here, iData in
			// AddItemToList.
			missingComponentInfo.resource = Game.instance.user.FindResourceByUid(resource.Key);
			missingComponentInfo.quantity = resource.Value;
			missingComponentInfo.isOdd = _isOdd;

            MissingComponentControl missingComponentControl = Clone<MissingComponentControl>(itemPrefab);
            missingComponentControls.Add(missingComponentControl);
			// Data is assigned before the row is parented, and each row reports trade changes back
			// to UpdateCraft.
			missingComponentControl.data = missingComponentInfo;
            missingComponentControl.SetParent(itemContent);
            missingComponentControl.inventoryHasChanged += UpdateCraft;
		}

		/// <summary>
		/// Adds the item to list. Also creates a control and shows it.
		/// </summary>
		/// <param name="uid">Uid.</param>
		/// <param name="quantity">Quantity.</param>
		private void AddItemToList(string uid, long quality, long quantity)
        {
			MissingComponentControl.ComponentInfo missingComponentInfo = new MissingComponentControl.ComponentInfo();
			missingComponentInfo.iData = Game.instance.data.FindItem( uid );
			missingComponentInfo.quality = quality;
			missingComponentInfo.quantity = quantity;
			missingComponentInfo.isOdd = _isOdd;

            MissingComponentControl missingComponentControl = Clone<MissingComponentControl>(itemPrefab);
            missingComponentControls.Add(missingComponentControl);
            missingComponentControl.data = missingComponentInfo;
            missingComponentControl.SetParent(itemContent);
            missingComponentControl.inventoryHasChanged += UpdateCraft;
        }

		/// <summary>
		/// Calls the server to craft.
		/// </summary>
		private void OnCraft()
        {
            StartCrafting();            
		}

        /// <summary>
        /// Start crafting.
        /// </summary>
        private void StartCrafting()
        {
            var inventoryView = Game.instance.views.GetView<ViewInventory>();
            if (inventoryView != null)
            {
                WindowManager.instance.RemoveCurrentFullScreenWindow();
                // The second argument is true only when auto is on and the slot is not premium,
                // and the third passes the auto state itself; auto on a premium slot gives false
                // and true.
                inventoryView.CraftItem(inventoryItem, autoButton.isToggled && !slot.Premium, autoButton.isToggled);                
            }
        }

        private void OnExit ()
        {
			WindowManager.instance.RemoveCurrentFullScreenWindow ();
		}
	}
}
