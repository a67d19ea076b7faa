/*
 * Shows the user's special items as a row of quantity badges. While enabled,
 * SpecialItemsQuantityControl rebuilds the row on every inventory change: it parks the non-default
 * badges in tempContent, collects owned items of type "si" from the special item catalogue, sorts
 * them by last craft, moves back or clones badges for the first maxItems, and destroys whatever is
 * left in tempContent. Each SpecialItemQuantityControl tweens its count toward the item total and
 * switches the text material between full and recharging against the storage capacity.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

namespace Bellanor
{
    public class SpecialItemQuantityControl : ObjectControl {
        public ImageLoader specialItemImage;
        public TextMeshProUGUI specialItemQuantity;
        public Material specialItemRecharging;
        public Material specialItemFull;
        public FxTarget fxTarget;
        /// <summary>
        /// Target name for default badges, which have no item. Item badges use the item uid as
        /// their target name instead.
        /// </summary>
        public const string DEFAULT_TARGET = "DEFAULT_TARGET_SI";
        public bool isDefault = false;

        TextTweener _tweener;

        /// <summary>
        /// This is null when data isn't an InventoryItem. Non-default badges need data assigned
        /// before Start runs.
        /// </summary>
        InventoryItem specialItem {get{return data as InventoryItem;}}

        protected override void Start() {
            base.Start();

            if(isDefault){
                fxTarget.SetTargetName(DEFAULT_TARGET);
            }else{
                specialItem.callbackContext.onChanges += OnspecialItemChange;
                fxTarget.SetTargetName(specialItem.Uid);
                _tweener = new TextTweener (specialItemQuantity, specialItem.TotalQuantity(), "{0}");
                specialItemImage.LoadAsync(specialItem.Uid + "_icon");
                _tweener.TweenTo(specialItem.TotalQuantity(), 0.5f);

                // A total at or above capacity uses the full material, e.g. 20 with capacity 20;
                // 19 uses recharging.
                specialItemQuantity.fontSharedMaterial = specialItem.TotalQuantity() >= Game.instance.user.StorageCapacity ? specialItemFull : specialItemRecharging;
            }
        }

        protected override void OnDestroy() {
            base.OnDestroy();
            if(!isDefault){
                specialItem.callbackContext.onChanges -= OnspecialItemChange;
            }
        }

        protected override void OnUpdateUI() {
        }

        void OnspecialItemChange(object sender, CallbackArgs e) {
            // A total below capacity switches to recharging at once. At or above capacity the
            // current material is kept, so full is applied only when the tween ends.
            specialItemQuantity.fontSharedMaterial = specialItem.TotalQuantity() < Game.instance.user.StorageCapacity ? specialItemRecharging : specialItemQuantity.fontSharedMaterial;
            _tweener.TweenTo(specialItem.TotalQuantity(), 0.5f, TweenerEasing.Linear, () => {
                // The callback can fire after the text object is gone, so it checks before
                // touching it.
                if(specialItemQuantity != null) {
                    long itemQuantity = specialItem.TotalQuantity();
                    // Full is applied only if the total is still at capacity and the tween really
                    // reached it, so a change that arrives mid-tween doesn't show full early.
                    specialItemQuantity.fontSharedMaterial = (itemQuantity >= Game.instance.user.StorageCapacity && itemQuantity == _tweener.Current) ? specialItemFull : specialItemRecharging;
                }
            });
        }

    }

	public class SpecialItemsQuantityControl : Control {
        public SpecialItemQuantityControl SpecialItemsPrefab;
        List<InventoryItem> unsortedList = new List<InventoryItem>();
		public RectTransform content;
        public RectTransform tempContent;
        public int maxItems = 10;

        InventoryItem[] sortedList;

		protected override void OnEnable() {
			base.OnEnable();
            Game.instance.user.Inventory.onChange += OnInventoryChange;
            Game.instance.user.Inventory.onChildChange += OnInventoryChange;
			UpdateUI();
		}

		protected override void OnDisable() {
			if(Game.instance.user != null) {
				Game.instance.user.Inventory.onChange -= OnInventoryChange;
                Game.instance.user.Inventory.onChildChange -= OnInventoryChange;
			}
			base.OnDisable();
		}

        void UpdateUI() {

            // Existing badges are moved aside instead of being destroyed, so the name lookup below
            // can reuse them. Default badges stay in content.
            SpecialItemQuantityControl[] specialItemQuantityControllers = content.GetComponentsInChildren<SpecialItemQuantityControl>();
            foreach (SpecialItemQuantityControl item in specialItemQuantityControllers)
            {
                if(!item.isDefault)
                {
                    item.transform.SetParent(tempContent, true);
                }
            }

            unsortedList.Clear();
            foreach (ItemData item in Game.instance.data.SpecialItems){
                InventoryItem specialItem = Game.instance.user.FindInventoryItemByUid(item.uid);
                if(specialItem != null && specialItem.itemData.type == "si"){
                    unsortedList.Add(specialItem);
                }
            }

            sortedList = unsortedList.ToArray();
            Utils.Quicksort(sortedList, SortingUtils.SortItemByLastCraft);

            // At most maxItems badges are shown (10 by default). Badges for items beyond that stay
            // in tempContent.
            for (int i = 0; i < sortedList.Length && i < maxItems; i++)
            {
                // Reuses a badge by name, since new badges are named with their item uid below.
                GameObject specialItemControl = GameObject.Find(sortedList[i].Uid);
                if(specialItemControl != null)
                {
                    specialItemControl.transform.SetParent(content);
                }else{
                    SpecialItemQuantityControl newcontrol = Clone(SpecialItemsPrefab);
                    newcontrol.gameObject.name = sortedList[i].Uid;
                    newcontrol.data = (sortedList[i]);
                    newcontrol.SetParent(content);
                }
            }
            // Destroys whatever was not moved back: badges past maxItems and badges for items that
            // are no longer owned.
            Utils.DestroyChildren(tempContent, true);
        }

        void OnInventoryChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }

	}
}
