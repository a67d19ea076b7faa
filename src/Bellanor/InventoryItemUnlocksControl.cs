/*
 * Fills a list with the five unlock slots of a craftable item and shows crafting progress toward
 * the next level. Once the level reaches 5 it shows a full bar with the mastered text instead.
 * Nothing is refreshed for uncraftable items or null data.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class InventoryItemUnlocksControl : ObjectControl
	{
		public ListView listView;
		
		public Slider unlockProgress;
		public Text unlockProgressText;
		
		private InventoryItem inventoryItem
		{
			get { return data as InventoryItem; }
		}

		protected override void OnUpdateUI()
		{
			if (inventoryItem != null && inventoryItem.CanCraft)
			{
				listView.DeleteAll();
				
				for(int i = 1; i <= 5; ++i)
				{
					listView.AddItem(new InventoryItemUnlockControl.UnlockInfo(i, inventoryItem));
				}

				if (inventoryItem.Level.value >= 5L )
				{
					unlockProgressText.text = Game.instance.text.GetText("mastered");
					unlockProgress.minValue = 0;
					unlockProgress.maxValue = 1;
					unlockProgress.value = 1;
				}
				else
				{
					long nextLevel = inventoryItem.Level.value + 1L;
					long nextLevelRequirement = inventoryItem.GetUnlockRequirement(nextLevel);
					long previousLevelRequirement = nextLevel > 1L ? inventoryItem.GetUnlockRequirement(nextLevel - 1L) : 0L;
			
					// Progress is counted within the current level. With requirements of 10 for
					// level 2 and 30 for level 3, at level 2 with 18 crafted, the text reads 8/20
					// while the slider runs from 10 to 30 and sits at 18.
					unlockProgressText.text = string.Format("{0}/{1}", inventoryItem.Crafted.value - previousLevelRequirement, nextLevelRequirement - previousLevelRequirement);
					
					unlockProgress.minValue = nextLevel == 1L ? 0L : inventoryItem.GetUnlockRequirement(nextLevel - 1L);
					unlockProgress.maxValue = nextLevelRequirement;
					unlockProgress.value = inventoryItem.Crafted.value;					
				}
			}
		}
	}
}
