/*
 * Renders one crafting requirement, either a resource amount or an item with a quality and
 * quantity, next to a number. The number switches to the missingText material when applyColor is
 * set and the player holds too little. Callers set mode and the matching properties, then call
 * UpdateUI. The tiny item tile is cloned on the first call and reused after that.
 */
using System;
using System.Collections.Generic;
using Bellanor;
using UnityEngine;

namespace Bellanor
{
	public class InventoryItemRequirementControl : Control {
		public enum Mode {Resource, Item};
		
		public ImageLoader resourceImage;
		public ItemControl itemPrefab;
		public RectTransform itemContent;
		private ItemControl _itemControl;
		public TMPro.TextMeshProUGUI text;
		public Material normalText;
		public Material missingText;
		
		public Mode mode { get; set; }
		public bool applyColor { get; set; }
		public KeyValuePair<string, long> resourceDetail { get; set; }
		public string itemUid { get; set; }
		public long itemQuality { get; set; }
		public long itemQuantity { get; set; }

		protected override void Shutdown()
		{
			base.Shutdown();
			
			if (_itemControl != null)
			{
				// Only the tile's data is cleared and the tile itself is kept, so a later UpdateUI
				// reuses it.
				_itemControl.data = null;	
			}
		}
		
		public void UpdateUI()
		{
			if (_itemControl == null)
			{
				_itemControl = Clone(itemPrefab);
				_itemControl.SetParent(itemContent);
				_itemControl.size = ItemControl.Size.Tiny;
			}

			if (mode == Mode.Resource)
			{
				_itemControl.data = null;
				resourceImage.gameObject.SetActive(true);
				resourceImage.LoadAsync(resourceDetail.Key);
			
				Resource res = Game.instance.user.FindResourceByUid(resourceDetail.Key);
				// A resource the user has never stored (null) counts as missing.
				text.fontSharedMaterial = (res == null || res.Stored < resourceDetail.Value) && applyColor ? missingText : normalText;
				text.text = resourceDetail.Value.ToString();
			}
			else
			{
				resourceImage.gameObject.SetActive(false);
				
				InventoryItemProxy inventoryItemProxy = Game.instance.user.FindInventoryItemProxyByUid(itemUid, itemQuality);
				if (inventoryItemProxy != null)
					_itemControl.data = inventoryItemProxy;
				else
				{
					ItemData inventoryItem = Game.instance.data.FindItem(itemUid);
					_itemControl.data = inventoryItem;
					_itemControl.quality = Convert.ToInt32(itemQuality);
				}
				
				text.fontSharedMaterial = (inventoryItemProxy == null || inventoryItemProxy.InventoryItem.TotalQuantity(itemQuality) < itemQuantity) && applyColor ? missingText : normalText;
				text.text = itemQuantity.ToString();
			}
		}
	}
}
