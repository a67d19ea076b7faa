/*
 * Draws a compact icon for one item unlock, chosen by the unlock's type: a coin or time sprite, a
 * blueprint, a quality-tinted copy of the item, a resource or item, or a power icon. The bound
 * data is an InventoryItemUnlockControl.UnlockInfo holding the unlock index and its inventory
 * item. Unlocks beyond the next level show nothing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class InventoryItemSimpleUnlockControl : ObjectControl
	{
		public Image unlockImage;
		public RectTransform itemContent;
		public ItemControl itemPrefab;
		private ItemControl itemControl;

		private InventoryItemUnlockControl.UnlockInfo unlockInfo
		{
			get { return (InventoryItemUnlockControl.UnlockInfo)data; }
		}
		
		private long index
		{
			get { return unlockInfo.index; }
		}
		
		private InventoryItem inventoryItem
		{
			get { return unlockInfo.inventoryItem; }
		}
		
		protected override void Start()
		{
			base.Start();
		}
		
		protected override void OnUpdateUI()
		{
			if (itemControl == null)
			{
				itemControl = Clone(itemPrefab);
				itemControl.size = ItemControl.Size.Tiny;
				itemControl.SetParent(itemContent);
			}
			
			// Index 1 is visible at level 0, and at level 2 indices up to 3 are shown.
			if (data != null && index - 1 <= inventoryItem.Level.value)
			{
				ItemUnlockData unlock = inventoryItem.GetUnlock(index);
				unlockImage.gameObject.SetActive(unlock.type == ItemUnlockData.Type.Price || unlock.type == ItemUnlockData.Type.None || unlock.type == ItemUnlockData.Type.Resource);
				// Quality is reset before branching so that only the Quality case leaves a
				// non-zero quality on the tile.
				itemControl.quality = 0;
				
				
				if (unlock.type == ItemUnlockData.Type.Price)
				{
					unlockImage.sprite = Game.instance.assets.GetTexture("icon_coin");
					itemControl.data = null;
				}
				else if (unlock.type == ItemUnlockData.Type.None)
				{
					unlockImage.sprite = Game.instance.assets.GetTexture("icon_time");
					itemControl.data = null;			
				}
				else if (unlock.type == ItemUnlockData.Type.Recipe)
				{
					ItemData temp = Game.instance.data.FindItem(unlock.bonus);
					itemControl.isBlueprint = true;
					itemControl.data = temp;
				}
				else if (unlock.type == ItemUnlockData.Type.Quality)
				{
					itemControl.isBlueprint = false;
					itemControl.hasEffects = true;
					itemControl.quality = Convert.ToInt32(unlock.bonus);
					itemControl.data = inventoryItem;
				}
				else if (unlock.type == ItemUnlockData.Type.Resource)
				{
					// A bonus that names a known item is shown as that item's tile; any other
					// bonus is loaded as a sprite of that name.
					if (Game.instance.data.Items.ContainsKey(unlock.bonus))
					{
						unlockImage.gameObject.SetActive(false);
						ItemData temp = Game.instance.data.FindItem(unlock.bonus);
						itemControl.isBlueprint = false;
						itemControl.data = temp;
					}
					else
					{
						unlockImage.sprite = Game.instance.assets.GetTexture(unlock.bonus);
						itemControl.data = null;
					}
				}
				else if (unlock.type == ItemUnlockData.Type.Power)
				{
					unlockImage.gameObject.SetActive(true);
					itemControl.data = null;	
					
					string temp = unlock.bonus.Substring(unlock.bonus.Length-1);
					int powerUnlock = 0;
					bool isNumber = Int32.TryParse(temp, out powerUnlock);
					// A trailing digit is replaced by 1, so a bonus of xyz3 loads xyz1. A name
					// without a trailing digit is used as is.
					unlockImage.sprite = Game.instance.assets.GetTexture(isNumber ? unlock.bonus.Substring(0, unlock.bonus.Length-1) + "1" : unlock.bonus);
				}
			}
			else
			{
				itemControl.data = null;
				unlockImage.gameObject.SetActive(false);
			}
		}
		
		protected override void Shutdown()
		{
			base.Shutdown();
			unlockImage.sprite = null;
			// Dropping the reference and destroying the children makes the next OnUpdateUI clone a
			// fresh tile.
			itemControl = null;
			Utils.DestroyChildren(itemContent, true);
		}
	}
}
