/*
 * Shows an item exchange, either between two heroes or between a hero's regular and PvP equipment
 * sets. It fills in both hero portraits, a source-set icon, a description naming the source hero,
 * and a small item tile built from the exchange's item. Every value is read through exchangeData,
 * which casts the bound data to ItemExchangeData.
 */
using UnityEngine;
using TMPro;

namespace Bellanor
{
	public class InventoryItemExchangeControl : ObjectControl
	{
		public TextMeshProUGUI topText;
		public TextMeshProUGUI bottomText;
		public ImageLoader fromHeroImage;
		public ImageLoader toHeroImage;
		public ImageLoader fromSetIcon;
		public RectTransform itemContent;
		public ItemControl itemPrefab;
		
		public ItemExchangeData exchangeData
		{
			get { return data as ItemExchangeData; }
		}
		
		private Customer fromHero
		{
			get { return exchangeData.fromHero; }
		}
		
		private Customer toHero
		{
			get { return exchangeData.toHero; }		
		}
		
		private bool isFromPvpSet
		{
			get { return exchangeData.isFromPvpSet; }
		}

		protected override void OnUpdateUI()
		{
			fromHeroImage.LoadAsync(fromHero.headTextureName);
			toHeroImage.LoadAsync(toHero.headTextureName);

			fromSetIcon.LoadAsync(isFromPvpSet ? "icon_questslot" : "icon_button_quest.$ns");
				
			topText.text = string.Format(Game.instance.text.GetText("item_exchange_description"), fromHero.data.name);
			
			// Heroes are compared by reference. When both sides are the same hero, the text
			// describes a set swap instead, with the source set named first.
			if (fromHero != toHero)
			{
				bottomText.text = string.Format(Game.instance.text.GetText("item_exchange_hero"), exchangeData.fromHero.data.name, exchangeData.toHero.data.name);
			}
			else
			{
				string setName = Game.instance.text.GetText("equipment");
				string pvpSetName = Game.instance.text.GetText("pvp_equipment");
				
				bottomText.text = string.Format(Game.instance.text.GetText("item_exchange_set"), isFromPvpSet ? pvpSetName : setName, isFromPvpSet ? setName : pvpSetName);
			}
			
			ItemControl item = Clone(itemPrefab);
			item.SetParent(itemContent);
			item.hasEffects = true;
			item.size = ItemControl.Size.Small;
			item.data = exchangeData.iip;
		}
	}
}
