/*
 * Shows the starter_b package offer once as a popup and records it as a tutorial step. The step
 * counts as done when the starter_b promotion was already stamped and its package is no longer
 * valid, or when the player is level 25 or above. Otherwise the offer appears once the starter
 * package has become invalid, the player reaches the configured level, and no transition or UI
 * layer is active. The tutorial itself is finished straight away rather than played.
 */
namespace Bellanor
{
    using System.Linq;
    using UnityEngine;

    public class starter_b_promotion : TutorialChecker
    {
        bool _alreadyCompleted;

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            var vip1 = Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter").Value;
            var vip2 = Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter_b").Value;

			// && binds tighter than ||, so level 25 or above counts as completed whatever the
			// promotion state.
			_alreadyCompleted = Game.instance.user.Promotions.starter_b != 0
                && !vip2.isValid || Game.instance.user.Level >= 25;

            if (_alreadyCompleted)
            {
                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                return true;
            }

            var toStartTutorial = !vip1.isValid
                && Game.instance.user.Level >= Game.instance.data.constants.promotionStarterBLevel
                && !Game.instance.views.IsInTransition()
                && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;

            if (toStartTutorial)
            {
                (Game.instance.user.Promotions.GetField(vip2.uid) as Field<long>).value = Utils.NowUnixTime();
                // For a user id of 42 the key is "42:starter_bPromotionUnixTime", reset to "0".
                Game.instance.gameCookie.SetString(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, vip2.uid), "0");
                Game.instance.ServerSend("command", "SeenPromotion", "promotion", vip2.uid);

                var vip2popup = string.Format("Package_{0}", vip2.uid);
                // Loads the prefab named after the uid, here Package_starter_b. If the prefab or
                // its component is missing, the popup is skipped but the step still finishes
                // below.
                var go = Game.instance.assets.CloneGameObject(vip2popup);

                if (go != null)
                {
                    var pkControl = go.GetComponent<PackagePopupControl>();

                    if (pkControl != null)
                    {
                        pkControl.data = vip2;
                        pkControl.OnBuyNow += () => {
                            Game.instance.paymentsManager.Purchase(vip2.uid);
                            Game.instance.user.Flags.SetFlag(vip2.flag, true);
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
            if (!_tutorial)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialStarterBPromotion");
                _tutorial.gameObject.name = "TutorialStarterBPromotion";
            }
        }

        public override bool TutorialFinished()
        {
            return _tutorial.IsFinished;
        }
    }
}
