/*
 * Shows the starter_d package offer once as a popup and records it as a tutorial step. The offer
 * waits until the starter, starter_b and starter_c packages are all invalid and all seen, the
 * player reaches the configured level, and no transition or UI layer is active. When shown, the
 * promotion is stamped locally, its cookie reset and the server notified before the popup opens,
 * and the tutorial is finished without playing.
 */
namespace Bellanor
{
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    public class starter_d_promotion : TutorialChecker
    {
        bool _alreadyCompleted;

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            // Each entry is one SingleOrDefault lookup, which throws if two packages share that
            // uid.
            var packs = new List<StarterPackageData>();
            packs.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter").Value);
            packs.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_b").Value);
            packs.Add(Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_c").Value);

            var hasStarterPacksAvailable = packs.Any(x => x.isValid);
            var allPacksHaveBeenSeen = packs.All(x => x.hasBeenSeen);

            var vip4 = Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_d").Value;
			// Level 40 or above marks the step done even if starter_d was never shown, since || is
			// evaluated after &&.
			_alreadyCompleted = Game.instance.user.Promotions.starter_d != 0
				&& !vip4.isValid || Game.instance.user.Level >= 40;

            if (_alreadyCompleted)
            {
                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                return true;
            }

            var toStartTutorial = !hasStarterPacksAvailable 
                && allPacksHaveBeenSeen
                && Game.instance.user.Level >= Game.instance.data.constants.promotionStarterDLevel
                && !Game.instance.views.IsInTransition()
                && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;

            if (toStartTutorial)
            {
				(Game.instance.user.Promotions.GetField(vip4.uid) as Field<long>).value = Utils.NowUnixTime();
                // The cookie key joins user id and uid, for example
                // "7:starter_dPromotionUnixTime".
                Game.instance.gameCookie.SetString(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, vip4.uid), "0");
                Game.instance.ServerSend("command", "SeenPromotion", "promotion", vip4.uid);

                // The prefab name is Package_ plus the uid, giving Package_starter_d.
                var vip4Popup = string.Format("Package_{0}", vip4.uid);
                var go = Game.instance.assets.CloneGameObject(vip4Popup);

                if (go != null)
                {
                    var pkControl = go.GetComponent<PackagePopupControl>();

                    if (pkControl != null)
                    {
                        pkControl.data = vip4;
                        pkControl.OnBuyNow += () => {
                            Game.instance.paymentsManager.Purchase(vip4.uid);
                            Game.instance.user.Flags.SetFlag(vip4.flag, true);
                        };
                        
                        WindowManager.instance.SetPopupWindow(pkControl, true, false);
                    }
                }

                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
            }

            return toStartTutorial;
        }

        void CreateTuto()
        {
            // Creates the tutorial clone only once; both the completed path and the shown path
            // reuse it.
            if (!_tutorial)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialStarterDPromotion");
                _tutorial.gameObject.name = "TutorialStarterDPromotion";
            }
        }

        /// <summary>
        /// Depends on _tutorial being set by an earlier StartTutorial call.
        /// </summary>
        public override bool TutorialFinished()
        {
            return _tutorial.IsFinished;
        }
    }
}
