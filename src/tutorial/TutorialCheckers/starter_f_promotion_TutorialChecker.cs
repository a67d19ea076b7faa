/*
 * Handles the starter_f promotion popup as a tutorial that completes in the same call it starts.
 * If starter_f was already recorded and is no longer valid, or the user is level 40 or above, it
 * is marked complete without showing anything. Otherwise the popup appears only when none of the
 * five earlier starter packs is valid, all of them have been seen, the level constant is reached
 * and the UI is idle. Showing the popup records the time, notifies the server and finishes the
 * tutorial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	public class starter_f_promotion : TutorialChecker
	{
		private bool _alreadyCompleted;

		public override bool StartTutorial(bool firstTutorialOfSession)
		{
			var starterPacks = new List<StarterPackageData>();
			// The five earlier packs are gathered by uid so their validity and seen state can be
			// tested together.
			starterPacks.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter").Value);
			starterPacks.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_b").Value);
			starterPacks.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_c").Value);
			starterPacks.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_d").Value);
      starterPacks.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_e").Value);
		  var anyPromosOnScreen = starterPacks.Any(x => x.isValid);
		  var allPromosSeen = starterPacks.All(x => x.hasBeenSeen);

			var starterFPack = Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_f").Value;

		  _alreadyCompleted = (Game.instance.user.Promotions.starter_f != 0 && !starterFPack.isValid) ||
		                       Game.instance.user.Level >= 40;

			if (_alreadyCompleted)
			{
				CreateTuto();
				_tutorial.SetFlag(data.index);
				_tutorial.Finish();
				return true;
			}

			var showPopup = 	!anyPromosOnScreen &&
												allPromosSeen &&
												Game.instance.user.Level >= Game.instance.data.constants.promotionStarterFLevel &&
                        !Game.instance.views.IsInTransition() &&
                        WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;

			if (showPopup)
			{
        (Game.instance.user.Promotions.GetField(starterFPack.uid) as Field<long>).value = Utils.NowUnixTime();
				Game.instance.gameCookie.SetString(string.Format("{0}:{1}PromotionUnixTime",
					Game.instance.user.Id, starterFPack.uid), "0");
				Game.instance.ServerSend("command", "SeenPromotion", "promotion", starterFPack.uid);

				var name = string.Format("Package_{0}", starterFPack.uid);
				var go = Game.instance.assets.CloneGameObject(name);

				if (go != null)
				{
					var content = go.GetComponent<PackagePopupControl>();
					if (content != null)
					{
						content.data = starterFPack;
						// Buying from the popup starts the purchase and sets the pack's flag on
						// the user.
						content.OnBuyNow += (() =>
            {
              Game.instance.paymentsManager.Purchase(starterFPack.uid);
              Game.instance.user.Flags.SetFlag(starterFPack.flag, true);
            });

						WindowManager.instance.SetPopupWindow(content);
					}
				}

				CreateTuto();
				_tutorial.SetFlag(data.index);
				_tutorial.Finish();
			}

			return showPopup;
		}

		/// <summary>
		/// Clones the tutorial only if none exists, so both completion paths can set its flag and
		/// finish it.
		/// </summary>
		void CreateTuto()
		{
			// force creation of a tuto completed
			if (!_tutorial)
			{
				_tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialStarterFPromotion");
				_tutorial.gameObject.name = "TutorialStarterFPromotion";
			}
		}

		public override bool TutorialFinished()
		{
			return _tutorial.IsFinished;
		}
	}
}
