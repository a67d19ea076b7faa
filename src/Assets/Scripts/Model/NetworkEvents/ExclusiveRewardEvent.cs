/*
 * Shows an exclusive reward popup for a reward sent by the server. Once startup has finished, Init
 * enters Check, which waits until no window layer is open and then moves to Reward. Reward opens
 * the popup with the whole event, so the giver and reward fields reach it, and stops once no layer
 * is open again. Before startup has finished, Init enters no state.
 */
using UnityEngine;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class ExclusiveRewardEvent : SequentialNetworkEvent
    {
        public const string GIVER_CLEARED_ADVENTURE = "cleared_adventure";

        [NetworkEventAttribute(Alias="giver")]
        public string giver;
        [NetworkEventAttribute(Alias="rewardType")]
        public string rewardType;
        [NetworkEventAttribute(Alias="rewardId")]
        public string rewardId;
        [NetworkEventAttribute(Alias="rewardData")]
        public string rewardData;
        
        public ExclusiveRewardEvent():base()
        {
        }
        
        protected override void Init()
        {
            base.Init();
            if (Game.instance.startUpManager.isFinished)
            {
                this.gameMachine.TransitionTo(new Check(this));
            }
        }
        public class Check : State
        {
            private ExclusiveRewardEvent _event;
            
            public Check(ExclusiveRewardEvent e)
            {
                this._event = e;
            }
            protected override Result Update()
            {
                // This check repeats on every update, so the popup waits behind any open window.
                if(WindowManager.instance.currentLayer != WindowStacksManager.UILayer.None)
                {
                    return Result.Continue;
                }
                return Result.TransitionTo(new Reward(this._event));
            }
        }
        public class Reward : State
        {
            private ExclusiveRewardEvent _event;
            public Reward(ExclusiveRewardEvent e)
            {
                this._event = e;
            }
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                // The event instance itself is passed, so the popup reads giver, rewardType,
                // rewardId and rewardData from it.
                PopupUtils.ExclusiveRewardPopup(this._event);
            }

            protected override Result Update()
            {
               
                // Keeps the event alive while any window layer is open, so it ends only when the
                // screen is clear again.
                if(WindowManager.instance.currentLayer != WindowStacksManager.UILayer.None)
                {
                    return Result.Continue;
                }
                return Result.Stop;
            }

            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);
            }
        }
    }
}
