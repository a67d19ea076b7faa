/*
 * Shows the starter_e package offer once as a popup and records it as a tutorial step. It waits
 * until all four earlier packages, starter through starter_d, are invalid and seen, the player
 * reaches the configured level, and no transition or UI layer is active. The step counts as done
 * when starter_e was already stamped and its package is invalid, or at level 40 or above. Both
 * that path and the shown path finish the tutorial without playing it.
 */
namespace Bellanor
{
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    public class starter_e_promotion : TutorialChecker
    {
        bool _alreadyCompleted;

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            var packs = new List<StarterPackageData>();
            packs.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter").Value);
            packs.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_b").Value);
            packs.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_c").Value);
            packs.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_d").Value);

            // Any earlier package that is still valid, or any not yet seen, keeps this offer back.
            var hasStarterPacksAvailable = packs.Any(x => x.isValid);
            var allPacksHaveBeenSeen = packs.All(x => x.hasBeenSeen);

            var vip5 = Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_e").Value;
			// Read as (stamped && !isValid) || level >= 40; a stamped but still valid package
			// alone is not enough.
			_alreadyCompleted = Game.instance.user.Promotions.starter_e != 0
				&& !vip5.isValid || Game.instance.user.Level >= 40;

            if (_alreadyCompleted)
            {
                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                // Returns true, the same as when the offer is shown.
                return true;
            }

            var toStartTutorial = !hasStarterPacksAvailable 
                && allPacksHaveBeenSeen
                && Game.instance.user.Level >= Game.instance.data.constants.promotionStarterELevel
                && !Game.instance.views.IsInTransition()
                && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;

            if (toStartTutorial)
            {
				(Game.instance.user.Promotions.GetField(vip5.uid) as Field<long>).value = Utils.NowUnixTime();
                Game.instance.gameCookie.SetString(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, vip5.uid), "0");
                // The server notice follows the local stamp and cookie reset, all before the popup
                // is built.
                Game.instance.ServerSend("command", "SeenPromotion", "promotion", vip5.uid);

                var vip5Popup = string.Format("Package_{0}", vip5.uid);
                var go = Game.instance.assets.CloneGameObject(vip5Popup);

                if (go != null)
                {
                    var pkControl = go.GetComponent<PackagePopupControl>();

                    if (pkControl != null)
                    {
                        pkControl.data = vip5;
                        // The handler captures vip5, so a buy starts the starter_e purchase and
                        // then sets that package's flag.
                        pkControl.OnBuyNow += () => {
                            Game.instance.paymentsManager.Purchase(vip5.uid);
                            Game.instance.user.Flags.SetFlag(vip5.flag, true);
                        };
                        
                        WindowManager.instance.SetPopupWindow(pkControl, true, false);
                    }
                }

                // Finish runs whether or not the popup could be built.
                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
            }

            return toStartTutorial;
        }

        void CreateTuto()
        {
            if (!_tutorial)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialStarterEPromotion");
                _tutorial.gameObject.name = "TutorialStarterEPromotion";
            }
        }

        public override bool TutorialFinished()
        {
            return _tutorial.IsFinished;
        }
    }
}
