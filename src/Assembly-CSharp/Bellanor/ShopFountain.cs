/*
 * Shows a shop fountain whose "full" or "empty" visual follows the user's daily gem count, and
 * which opens the "offer0" gem package popup when clicked. Start shows the right visual at once
 * and subscribes to daily gem changes and clicks. OnDestroy undoes both subscriptions. Buying from
 * the popup asks for confirmation first while daily gems remain, and otherwise purchases directly.
 */
using System;

namespace Bellanor
{
	public class ShopFountain : InputBehaviour
	{
		public UnityEngine.Transform visualFull;

		public UnityEngine.Transform visualEmpty;

		protected override void Start()
		{
			base.Start();
			Game.instance.user.dailyGems.onChange += new EventHandler<CallbackArg>(OnDailyGemsChange);
			UpdateFountain();
			base.OnMouseUp += new InputBehaviour.clickEvent(OnClick);
		}

		private void OnDestroy()
		{
			base.OnMouseUp -= new InputBehaviour.clickEvent(OnClick);
			// The game or user may already be gone during teardown, so the gem handler is removed
			// only when both still exist.
			if (Game.instance != null && Game.instance.user != null)
			{
				Game.instance.user.dailyGems.onChange -= new EventHandler<CallbackArg>(OnDailyGemsChange);
			}
		}

		private void OnDailyGemsChange(object sender, CallbackArg e)
		{
			UpdateFountain();
		}

		private void UpdateFountain()
		{
			// Both visuals are set from the same count, so a count above zero shows only the full
			// one and zero shows only the empty one; a negative count would hide both.
			this.visualFull.gameObject.SetActive((long)Game.instance.user.dailyGems > 0L);
			this.visualEmpty.gameObject.SetActive((long)Game.instance.user.dailyGems == 0L);
		}

		private void OnClick()
		{
			// Clicks are ignored while a purchase is running, so a second popup or purchase cannot
			// start on top of it.
			if (Game.instance.paymentsManager.isInTransaction)
			{
				return;
			}
			GemPackageData gemPackageData = Game.instance.data.gemPackages["offer0"];
			UnityEngine.GameObject gameObject = Game.instance.assets.CloneGameObject("Package_offer0");
			if (gameObject != null)
			{
				PackagePopupControl component = gameObject.GetComponent<PackagePopupControl>();
				if (component != null)
				{
					component.data = gemPackageData;
					component.OnBuyNow += delegate()
					{
						if (gemPackageData.uid == "offer0" && (long)Game.instance.user.dailyGems > 0L)
						{
							// The description shows daily gems divided by 100 with integer
							// division, so 250 displays as 2; the purchase runs only from the
							// confirm callback.
							PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("confirm_gems_fountain_title", true, true, false), string.Format(Game.instance.text.GetText("confirm_gems_fountain_description", true, true, false), (long)Game.instance.user.dailyGems / 100L), Game.instance.text.GetText("confirm", true, true, false), string.Empty, delegate
							{
								Game.instance.paymentsManager.Purchase(gemPackageData.uid);
							}, null, false, true, false, null);
						}
						else
						{
							Game.instance.paymentsManager.Purchase(gemPackageData.uid);
						}
					};
					WindowManager.instance.SetPopupWindow(component, true, false);
				}
			}
		}
	}
}
