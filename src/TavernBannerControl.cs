/*
 * Shows a quest slot's banner in one of two looks, normal or upgraded, depending on whether the
 * bound quest is premium. For non-premium slots it also offers an upgrade button. OnUpgrade opens
 * the premium-slot popup with the same quest as its data and redraws this banner when that popup
 * reports a purchase.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class TavernBannerControl : ObjectControl
	{
		public TextMeshProUGUI bannerTitleText;
		public TextMeshProUGUI bannerFilterText;
		public ButtonController upgradeButton;
		public Image banner;
		
		public Color bannerColor;
		public Color upgradedBannerColor;
		public Color filterColor;
		public Color upgradedFilterColor;

		public Material titleMaterial;
		public Material upgradedTitleMaterial;

		/// <summary>
		/// Typed view of the inherited data; the cast yields null when data holds something other
		/// than a Quest.
		/// </summary>
		private Quest quest { get { return data as Quest; } set { data = value; } }

		public override void Attach()
		{
			base.Attach();

			upgradeButton.onClick.AddListener(OnUpgrade);
		}

		public override void Detach()
		{
			upgradeButton.onClick.RemoveListener(OnUpgrade);
			
			base.Detach();
		}

		private void OnUpgrade()
		{
			string path = string.Format("PremiumSlot_{0}","quests");
			GameObject instance = Game.instance.assets.CloneGameObject(path);

			if (instance != null)
			{
				PremiumSlotsPopupControl control = instance.GetComponent<PremiumSlotsPopupControl>();

				if (control != null)
				{
					control.data = quest;
					// Redrawing after the purchase lets OnUpdateUI switch to the upgraded look
					// once the quest reports Premium.
					control.OnBuyNow += () => { UpdateUI (); };

					WindowManager.instance.SetPopupWindow(control,true,false);
				}
			}
		}

		protected override void OnUpdateUI ()
		{
			// A null quest falls through to the upgraded branch, so the button is hidden.
			if(quest != null && !quest.Premium)
			{
				upgradeButton.gameObject.SetActive(true);
				// The slot number shown is one-based: Index 0 is rendered as 1.
				upgradeButton.text = string.Format(Game.instance.text.GetText("premium_slot_upgrade", true, true, false), quest.Index + 1);
				banner.color = bannerColor;
				bannerTitleText.fontSharedMaterial = bannerFilterText.fontSharedMaterial = titleMaterial;
				bannerFilterText.color = filterColor;
			}
			else
			{
				upgradeButton.gameObject.SetActive(false);
				banner.color = upgradedBannerColor;
				bannerTitleText.fontSharedMaterial = bannerFilterText.fontSharedMaterial = upgradedTitleMaterial;
				bannerFilterText.color = upgradedFilterColor;
			}
		}
	}
}
