/*
 * Handles an XP and level change as a sequential event. Init stores xp and level on the user and,
 * when levelDelta is positive, moves gameMachine into LevelUpState. LevelUpState shows the
 * level-up popup and waits until the popup's callback sets a flag, then moves to OfferState.
 * Leaving LevelUpState sends analytics and tracking. OfferState may show a one-time package offer
 * at level 18 and returns Stop from its Update.
 */
using System;
using System.Linq;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class XpChangeEvent : SequentialNetworkEvent
    {        
        [NetworkEventAttributeAlias("xp")]
        public long xp;
        
        [NetworkEventAttributeAlias("level")]
        public long level;
        
        [NetworkEventAttributeAlias("levelDelta")]
        public long levelDelta;

        /// <summary>
        /// The values are stored before any transition, so the popup and the later tracking read
        /// the new level. A levelDelta of zero or less only stores the values.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            Game.instance.user.Xp.Set(xp);
            Game.instance.user.Level.Set(level);
            
            if (levelDelta > 0) 
            {
                gameMachine.TransitionTo<LevelUpState>();
            }
        }

        public class LevelUpState : State
        {
            /// <summary>
            /// Set by the popup callback and polled in Update.
            /// </summary>
            private bool _exitPopup;

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                var control = Control.Clone(WindowManager.instance.PopupsControls.PlayerLevelUpPopupControl);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_AchievementUnlock);
                control.callback += delegate {
                    _exitPopup = true;
                };
                WindowManager.instance.SetFullScreenWindow(control);
            }

            /// <summary>
            /// Logs the user's new level, reports it for tracking and, on every storefront except
            /// Steam, also calls UpdgradeRole.
            /// </summary>
            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);
                Analytics.LogEvent(string.Format("{0}:{1}", "Player:LevelUp", Game.instance.user.Level));

                AppsFlyerWrapper.TrackLevelUp(Game.instance.user.Level);

                if(Bootstrap.instance.buildSettings.storefront != eStorefront.Steam)
                {
                    XiguaUtils.UpdgradeRole();
                }
            }

            /// <summary>
            /// Polls the flag every update and keeps the state running until the popup callback has
            /// fired.
            /// </summary>
            protected override State.Result Update()
            {
                if (_exitPopup)
                {
                    return Result.TransitionTo(new OfferState());
                }
                return Result.Continue;
            }
        }

        public class OfferState : State
        {
            protected override void TransitionIn(State previous)
            {
                // The offer appears only when the advancedshopfare promotion is still 0 and the
                // level is exactly 18.
                if((long)Game.instance.user.Promotions.advancedshopfare == 0L && Game.instance.user.Level == 18)
                {
                    var advancedshopfarePack = Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "advancedshopfare").Value;

                    // The promotion is sent as seen and marked 1 before the validity check, so
                    // this branch runs once even when the package is invalid.
                    Game.instance.ServerSend("command", "SeenPromotion", "promotion", "advancedshopfare");
                    Game.instance.user.Promotions.advancedshopfare.Set(1);

                    if (advancedshopfarePack.isValid)
                    {
                        // The filter guarantees uid is "advancedshopfare", so the asset name
                        // becomes "Package_advancedshopfare".
                        var packageAssetName = string.Format("{0}_{1}", "Package", advancedshopfarePack.uid);
                        var newPackagePopup = Game.instance.assets.CloneGameObject(packageAssetName);
                        if(newPackagePopup != null)
                        {
                            var popup = newPackagePopup.GetComponent<PackagePopupControl>();
                            if(popup != null)
                            {
                                popup.data = advancedshopfarePack;
                                // Buying starts the purchase and sets the package flag at once,
                                // without waiting for the payment result.
                                popup.OnBuyNow += () =>
                                {
                                    Game.instance.paymentsManager.Purchase(advancedshopfarePack.uid);

                                    Game.instance.user.Flags.SetFlag(advancedshopfarePack.flag, true);
                                };
                                WindowManager.instance.SetPopupWindow(popup);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns Stop without checking whether the offer popup was closed.
            /// </summary>
            protected override State.Result Update()
            {
                return Result.Stop;
            }
        }
    }
}
