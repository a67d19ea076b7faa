/*
 * Shows one starter package as a shop card and turns a press on its buy button into a package
 * popup. Start looks the package up by packageUid and stores it in data. OnUpdateUI then fills in
 * the name and a price whose source depends on Bootstrap.insideKongregate. OnSelection swaps the
 * current popup for a package-specific popup, and that popup's buy action starts the purchase.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	// ---------------------------------------------------------------------
	// ---------------------------------------------------------------------
	public class ClassPackageCardControl : ObjectControl
	{
		// ---------------------------------
		// Members
		// ---------------------------------
		public TextMeshProUGUI		packName;
		public TextMeshProUGUI		price;
		public ButtonController		buyButton;
		public Image				kongKredImg;
        public  string              packageUid;    
        

		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------
		StarterPackageData starterPackageData
		{
			get
			{
				// This is null whenever data is unset or holds another type, and in that case both
				// OnUpdateUI and OnSelection do nothing.
				return data as StarterPackageData;
			}
		}

		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------
		protected override void Start()
		{
			base.Start();
			buyButton.onClick.AddListener(OnSelection);
			// packageUid is the only key used to find the package, so it has to be assigned before
			// Start runs.
			data = Game.instance.data.starterPackages[packageUid];
		}

		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------
		protected override void OnDestroy()
		{
			base.OnDestroy();
			buyButton.onClick.RemoveListener(OnSelection);
		}

		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------
		protected override void OnUpdateUI()
		{
			if (starterPackageData != null)
			{
				packName.text = Game.instance.text.GetStarterPackageName(starterPackageData);
	
				// This is the fallback text passed to GetFormattedPrice. For usd 4.99 it reads
				// "$4.99" followed by a smaller "USD" through the TextMeshPro size tag.
				string defaultCurrencyText = string.Format("${0}<size=-10>USD", starterPackageData.usd);
				string priceToShow;

				if (Bootstrap.insideKongregate)
				{
					priceToShow 			= Utils.FormatNumber(starterPackageData.kreds, ',');
					// The kred icon is only ever switched on here and is never switched off by
					// this class.
					kongKredImg.gameObject.SetActive(true);
				}
				else
				{
					priceToShow				= Game.instance.paymentsManager.GetFormattedPrice(starterPackageData.uid, defaultCurrencyText);
				}

				price.text		=priceToShow;
			}
		}           

		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------
		void OnSelection()
		{
			if (starterPackageData != null)
			{
			    // Popup animation is turned off while the old popup is removed and the new one is
			    // set, so the swap happens without the stack animation. It is turned back on
			    // afterwards even when no prefab is found.
			    WindowManager.instance.stacksManager.popupStack.playAnim = false;
			    WindowManager.instance.RemovePopupWindow();
			    // Each package has its own prefab named after its uid, so uid "starter" gives
			    // "Package_starter".
			    String packagePopupControlPrefabName = String.Format("Package_{0}", starterPackageData.uid);
			    GameObject packagePopupControlPrefab = Game.instance.assets.CloneGameObject(packagePopupControlPrefabName);
			    if (packagePopupControlPrefab != null)	
			    {
			        PackagePopupControl packagePopupControl = packagePopupControlPrefab.GetComponent<PackagePopupControl>();
					if (packagePopupControl != null)
					{
				        packagePopupControl.data = starterPackageData;
				        // The purchase uses the uid of the package this card holds at the moment
				        // the buy action fires.
				        packagePopupControl.OnBuyNow += () => Game.instance.paymentsManager.Purchase(starterPackageData.uid);
				        WindowManager.instance.SetPopupWindow(packagePopupControl, true, false);
					}
			    }
			    WindowManager.instance.stacksManager.popupStack.playAnim = true;
			}
		}
	}
}
