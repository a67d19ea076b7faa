/*
 * A confirmation popup for copying a hero's equipment. Its data is the CustomerEquipment to copy.
 * Start fills the localized texts and wires the three buttons, and OnDestroy unwires them.
 * OnUpdateUI shows the equipment as an item by finding its inventory proxy by uid and quality.
 * Confirming fires onConfirm and then closes the popup, and the other two buttons only close it.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Bellanor
{
    public class HeroCopyEquipmentControl : ObjectControl
    {
        public ItemControl itemPrefab;
        public RectTransform itemContent;
        public TMPro.TextMeshProUGUI title;
        public TMPro.TextMeshProUGUI topText;
        public TMPro.TextMeshProUGUI bottomText;
        public Sprite emptyBackground;
        public Sprite fullBackground;
        public ButtonController positiveButton;
        public ButtonController negativeButton;
        public ButtonController exitButton;

        /// <summary>
        /// Null when data is not a CustomerEquipment, and OnUpdateUI then shows nothing.
        /// </summary>
        public CustomerEquipment equipment { get { return data as CustomerEquipment; } }

        public System.Action onConfirm;

        protected override void Start()
        {
            base.Start();

            topText.text = Game.instance.text.GetText("copy_equipment_description");
            bottomText.text = Game.instance.text.GetText("copy_equipment_confirmation");
            title.text = Game.instance.text.GetText("copy_equipment_title");

            positiveButton.onClick.AddListener(OnConfirm);
            negativeButton.onClick.AddListener(OnExit);
            exitButton.onClick.AddListener(OnExit);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            positiveButton.onClick.RemoveListener(OnConfirm);
            negativeButton.onClick.RemoveListener(OnExit);
            exitButton.onClick.RemoveListener(OnExit);
        }

        protected override void OnUpdateUI()
        {
            if(equipment != null && !string.IsNullOrEmpty(equipment.uid))
            {
                // When no inventory proxy exists for this uid and quality, one is initialized and
                // looked up again, so the item can be shown even if it is not in the inventory.
                InventoryItemProxy item = Game.instance.user.FindInventoryItemProxyByUid(equipment.uid, equipment.quality);
                if(item == null)
                {
                    InventoryItem.InitInventoryItem(equipment.uid, false);
                    item = Game.instance.user.FindInventoryItemProxyByUid(equipment.uid, equipment.quality);
                }

                // Each update adds a fresh item clone under itemContent, with effects turned off.
                ItemControl itemClone = Clone<ItemControl>(itemPrefab, true);
                itemClone.SetParent(itemContent);
                itemClone.hasEffects = false;
                itemClone.data = item;
            }
        }

        private void OnConfirm()
        {
            // The callback runs before the popup is removed, while this control is still alive.
            Utils.Fire(onConfirm);
            OnExit();
        }

        private void OnExit()
        {
            WindowManager.instance.RemovePopupWindow(null);
        }
    }

}
