/*
 * Shows one of an item's unlock slots in full. A revealed slot shows a bonus icon and text, a
 * recipe image, a quality item tile, or a power icon on a tier shield. Slots beyond the next level
 * are hidden behind a question mark on an unknown-coloured background. UnlockInfo pairs the slot
 * index with its InventoryItem, and InventoryItemUnlocksControl adds one to its list for each of
 * slots 1 to 5.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class InventoryItemUnlockControl : SelectableObjectControl
	{
		/// <summary>
		/// The index is one-based and is later passed to InventoryItem.GetUnlock.
		/// </summary>
		public struct UnlockInfo {
			public long index;
			public InventoryItem inventoryItem;
			public UnlockInfo(long i, InventoryItem ii)
			{
				index = i;
				inventoryItem = ii;
			}
		}

		public Color backgroundUnknown;
		public Image background;
		public RectTransform itemContent;
		public ItemControl itemPrefab;
		private ItemControl itemControl;
		public Image unlockImage;
		public ImageLoader recipeImage;
		public TMPro.TextMeshProUGUI unlockText;
		public ImageLoader shieldImage;
		public UIGlow shieldImageGlow;

		public Color[] shieldGlowColors;
		public Image interogationMarkImage;
		
		private UnlockInfo unlockInfo
		{
			get { return (UnlockInfo)data; }
		}
		
		private long index
		{
			get { return unlockInfo.index; }
		}
		
		private InventoryItem inventoryItem
		{
			get { return unlockInfo.inventoryItem; }
		}
		
		protected override void Initialize()
		{
			base.Initialize();
		}

		protected override void Shutdown()
		{
			base.Shutdown();
		}
		
		protected override void OnUpdateUI()
		{
			// A slot is revealed once the item's level reaches the index minus one, so the next
			// slot to earn is already visible.
			if (index - 1 <= inventoryItem.Level.value)
			{
				interogationMarkImage.gameObject.SetActive(false);
		
				ItemUnlockData unlock = inventoryItem.GetUnlock(index);
				// Icon and text are hidden for Recipe and Quality, which use the recipe image or
				// the item tile instead.
				unlockImage.gameObject.SetActive(unlock.type != ItemUnlockData.Type.Recipe && unlock.type != ItemUnlockData.Type.Quality);
				unlockText.gameObject.SetActive(unlock.type != ItemUnlockData.Type.Recipe && unlock.type != ItemUnlockData.Type.Quality);
				recipeImage.gameObject.SetActive(unlock.type == ItemUnlockData.Type.Recipe);
				background.gameObject.SetActive(false);
				interogationMarkImage.gameObject.SetActive(false);
				
				if (unlock.type == ItemUnlockData.Type.Price)
				{
					unlockImage.sprite = Game.instance.assets.GetTexture("coin");
					// Price bonuses read as a percentage increase and None bonuses as a percentage
					// decrease: a bonus of 10 shows +10% or -10%.
					unlockText.text = "+" + unlock.bonus + "%";
				}
				else if (unlock.type == ItemUnlockData.Type.None)
				{
					unlockImage.sprite = Game.instance.assets.GetTexture("time");
					unlockText.text = "-" + unlock.bonus + "%";
				}
				else if (unlock.type == ItemUnlockData.Type.Recipe)
				{
					recipeImage.LoadAsync(unlock.bonus);
					unlockText.text = string.Empty;
				}
				else if (unlock.type == ItemUnlockData.Type.Quality)
				{
					// The item tile is cloned only the first time a Quality or Resource slot needs
					// it, and it is kept afterwards.
					if (itemControl == null)
					{
						itemControl = Clone(itemPrefab);
						itemControl.SetParent(itemContent);
					}
					
					itemControl.quality = Convert.ToInt32(unlock.bonus);
					itemControl.data = inventoryItem;
				}
				else if (unlock.type == ItemUnlockData.Type.Resource)
				{
					if (Game.instance.data.Items.ContainsKey(unlock.bonus))
					{
						unlockImage.gameObject.SetActive(false);
						if (itemControl == null)
						{
							itemControl = Clone(itemPrefab);
							itemControl.SetParent(itemContent);
						}
						
						ItemData data = Game.instance.data.FindItem(unlock.bonus);
						itemControl.data = data;

					}
					else
					{
						unlockImage.sprite = Game.instance.assets.GetTexture(unlock.bonus);
					}
					// Resource slots show the bonus quantity with a minus sign, whether the bonus
					// is drawn as an item or as a sprite.
					unlockText.text = "-" + unlock.bonusQuantity;
				}
				else if (unlock.type == ItemUnlockData.Type.Power)
				{
					shieldImage.gameObject.SetActive(true);
					unlockImage.sprite = Game.instance.assets.GetTexture(unlock.bonus);
					string theChar = unlock.bonus.Substring(unlock.bonus.Length-1);
					int number = 0;
					bool isNumber = Int32.TryParse(theChar, out number);
					unlockImage.sprite = Game.instance.assets.GetTexture(isNumber ? unlock.bonus.Substring(0, unlock.bonus.Length-1) + "1" : unlock.bonus);
					if (isNumber)
					{
						// The trailing digit picks a bronze, silver or gold shield for 1, 2 and 3.
						// Other digits leave the shield image unchanged, and names without a digit
						// get the blue shield.
						switch (number)
						{
							case 1:
								shieldImage.LoadAsync("bronze_shield");
								break;
							case 2:
								shieldImage.LoadAsync("silver_shield");
								break;
							case 3:
								shieldImage.LoadAsync("gold_shield");
								break;
						}
					}
					else
					{
						shieldImage.LoadAsync("blue_shield");
						
					}
					unlockText.text = string.Empty;
					// For Power unlocks, bonusQuantity indexes shieldGlowColors, so it must lie
					// within that array.
					shieldImageGlow.color = shieldGlowColors[unlock.bonusQuantity];
				}
			}
			else
			{
				unlockImage.gameObject.SetActive(false);
				unlockText.gameObject.SetActive(false);
				recipeImage.gameObject.SetActive(false);
				background.gameObject.SetActive(true);
				background.color = backgroundUnknown;
				interogationMarkImage.gameObject.SetActive(true);
			}
		}
	}
}
