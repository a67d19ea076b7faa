/*
 * Shows the first starter package offer as a popup and records it as a tutorial step. The step is
 * done once the starter promotion has been stamped and its package is no longer valid; unlike the
 * later offers, there is no level cap. Otherwise it appears at the configured level when no
 * transition or UI layer is active. It then stamps the promotion, resets its cookie, notifies the
 * server, opens the popup and finishes the tutorial without playing it.
 */
namespace Bellanor
{
    using System.Linq;
    using UnityEngine;

    public class starter_promotion : TutorialChecker
    {
        bool _alreadyCompleted;

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            // Throws if more than one package has uid starter, as SingleOrDefault allows at most
            // one match.
            var vip1 = Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "starter").Value;
            _alreadyCompleted = Game.instance.user.Promotions.starter != 0
                && !vip1.isValid;

            if (_alreadyCompleted)
            {
                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                return true;
            }

            // Only level and UI state are checked; no earlier package has to be invalid or seen.
            var toStartTutorial = Game.instance.user.Level >= Game.instance.data.constants.promotionStarterLevel
                && !Game.instance.views.IsInTransition()
                && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;

            if (toStartTutorial)
            {
                (Game.instance.user.Promotions.GetField(vip1.uid) as Field<long>).value = Utils.NowUnixTime();
                // For example, user id 42 gives the key "42:starterPromotionUnixTime".
                Game.instance.gameCookie.SetString(string.Format("{0}:{1}PromotionUnixTime", Game.instance.user.Id, vip1.uid), "0");
                Game.instance.ServerSend("command", "SeenPromotion", "promotion", vip1.uid);

                var vip1Popup = string.Format("Package_{0}", vip1.uid);
                var go = Game.instance.assets.CloneGameObject(vip1Popup);

                if (go != null)
                {
                    var pkControl = go.GetComponent<PackagePopupControl>();

                    if (pkControl != null)
                    {
                        pkControl.data = vip1;
                        // On buy, the purchase for the starter uid starts before the package flag
                        // is set.
                        pkControl.OnBuyNow += () => {
                            Game.instance.paymentsManager.Purchase(vip1.uid);
                            Game.instance.user.Flags.SetFlag(vip1.flag, true);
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
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialStarterPromotion");
                _tutorial.gameObject.name = "TutorialStarterPromotion";
            }
        }

        public override bool TutorialFinished()
        {
            return _tutorial.IsFinished;
        }
    }
}
