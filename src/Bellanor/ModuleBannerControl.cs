/*
 * Shows the furniture capacity banner, with the user's module count against the current shop
 * level's maximum, and a button that opens a detail view of the next shop level. Attach sets up
 * the texts and the shop-level listener, and Detach removes the listener, both only when a player
 * HUD exists.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class ModuleBannerControl : Control
	{
		public TMPro.TextMeshProUGUI topText;
		public TMPro.TextMeshProUGUI descText1;
		public TextMeshProControl descText2;

		public ButtonController addModuleButton;
		
		public ModuleControl moduleControl { get; set; }
		
		public override void Attach()
		{
			base.Attach();
			if (Game.instance.playerHud != null)
			{
				topText.text = Utils.FormatTitle(Game.instance.text.GetText("furnitures"));
				descText1.text = string.Format("{0}:", Game.instance.text.GetText("capacity"));
				UpdateText();
				Game.instance.user.ShopLevel.onChange += OnShopLevelChange;
				addModuleButton.onClick.AddListener(OnClick);
				addModuleButton.text = Game.instance.text.GetText("module_card_upgrade_shop");
			}
		}
		
		public override void Detach()
		{
			base.Detach();
			if (Game.instance.playerHud != null)
			{
				Game.instance.user.ShopLevel.onChange -= OnShopLevelChange;
				addModuleButton.onClick.RemoveListener(OnClick);
			}
		}
		
		private void OnShopLevelChange(object sender, CallbackArg e)
		{
			UpdateText();
		}
		
		private void UpdateText()
		{	
			// The button hides when no next level exists, when the user cannot upgrade, or when a
			// module purchase is forced. With 5 shop levels and the user at level 4, 4 + 1 >= 5
			// hides it.
			addModuleButton.gameObject.SetActive(!(Game.instance.user.ShopLevel.value + 1L >= Game.instance.data.shopLevels.Count || !Game.instance.user.CanUpgradeShop() || Game.instance.user.ForcedModuleToBuy != null));	
			ShopLevelData shopLevelData = Game.instance.data.GetShopLevelData(Game.instance.user.ShopLevel.value);
			
			int modulesCount = Game.instance.user.ModulesCount;
			descText2.text = string.Format("{0}/{1}", modulesCount, shopLevelData.maximumFurniture);
			// The count turns red once it reaches the maximum, as in 8/8.
			descText2.SetMaterial(modulesCount >= shopLevelData.maximumFurniture ? "red" : "normal");
		}
		
		private void OnClick()
		{
			ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
			view.shopLevel = Game.instance.data.GetShopLevelData(Game.instance.user.ShopLevel.value + 1L);
			view.ViewShow();
		}
	}

}
