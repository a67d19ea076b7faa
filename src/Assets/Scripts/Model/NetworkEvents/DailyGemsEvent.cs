/*
 * Handles a daily gems grant. Init subtracts the granted amount from the user's dailyGems counter
 * and, only once startup has finished, starts a chain of states. Check waits until no window layer
 * is open and no PvP fight is shown. Popup then shows the daily gems popup and waits until no
 * layer is open. Renew offers the offer0 package popup when dailyGems has reached zero, and its
 * buy button starts that purchase. Before startup has finished, Init enters no state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class DailyGemsEvent : SequentialNetworkEvent
    {
        [NetworkEventAttribute(Alias="gems")]
        public long gems;
        
        public DailyGemsEvent():base()
        {
        }

        /// <summary>
        /// Reports 2, where GemsChangeEvent reports 1.
        /// </summary>
        public override int priority { get { return 2; } }

        protected override void Init()
        {
            base.Init();
            
            // The subtraction runs in Init, before any state, so the counter changes even when no
            // popup follows; dailyGems 5 with gems 1 leaves 4.
            Game.instance.user.dailyGems.Set(Game.instance.user.dailyGems - this.gems);
            if (Game.instance.startUpManager.isFinished)
            {
                this.gameMachine.TransitionTo(new Check(this.gems));
            }
        }

        private class Check : State
        {
            private long _gems;
            
            public Check(long gems)
            {
                this._gems = gems;
            }
            
            protected override Result Update()
            {
                if(WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
                {
                    ViewPvP pvpView = Game.instance.views.GetLayoutView<ViewPvP>();
                    // During a PvP fight the popup is held back, and the check repeats on the next
                    // update.
                    if(pvpView != null && pvpView.ground.mode == PvPGround.Mode.Fight)
                    {
                        return Result.Continue;
                    }
                    return Result.TransitionTo(new DailyGemsEvent.Popup(this._gems));
                }
                return Result.Continue;
            }
        }
        
        private class Popup : State
        {
            private long _gems;
            
            public Popup(long gems)
            {
                this._gems = gems;
            }
            
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                PopupUtils.DailyGemsPopup(this._gems);
            }
            
            protected override Result Update()
            {
                // Moves on only once no window layer is open.
                if(WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
                {
                    return Result.TransitionTo(new Renew());
                }
                return Result.Continue;
            }
        }
        
        private class Renew : State
        {
            public Renew()
            {}
            
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                // Only a grant that leaves the counter at zero offers the package.
                if (Game.instance.user.dailyGems == 0)
                {
                    GameObject go = Game.instance.assets.CloneGameObject("Package_offer0");
                    if (go != null)
                    {
                        PackagePopupControl pop = go.GetComponent<PackagePopupControl>();
                        if (pop != null)
                        {
                            // Searches gem packages by their uid field, not by dictionary key;
                            // with no match FirstOrDefault yields a default pair, and packData is
                            // that pair's default value.
                            GemPackageData packData = Game.instance.data.gemPackages.FirstOrDefault((KeyValuePair<string, GemPackageData> x) => x.Value.uid == "offer0").Value;
                            pop.isExclusive = true;
                            pop.data = packData;
                            // The handler captures packData and purchases by its uid.
                            pop.OnBuyNow += delegate()
                            {
                                Game.instance.paymentsManager.Purchase(packData.uid);
                            };
                            WindowManager.instance.SetPopupWindow(pop, false, false);
                        }
                    }
                }
            }
            
            protected override Result Update()
            {
                // The event stops once no window layer is open, whether or not the package popup
                // was shown.
                if(WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
                {
                    return Result.Stop;
                }
                return Result.Continue;
            }
        }
    }
}
