/*
 * Refreshes the user's daily goal from the payload in Init. When the goal's uid is then null or
 * empty, a Popup state waits until no window layer is open, shows the daily fragment popup once
 * and stops. With a non-empty uid, no state is entered.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class DailyGoalUpdateEvent : SequentialNetworkEvent
    {
        public DailyGoalUpdateEvent():base()
        {
        }

        protected override void Init()
        {
            base.Init();
            Game.instance.user.dailyGoal.UpdateFrom(this.data);
            if (string.IsNullOrEmpty(Game.instance.user.dailyGoal.uid))
            {
                this.gameMachine.TransitionTo<Popup>();
            }
        }

        private class Popup : State
        {
            public Popup()
            {}
            
            protected override Result Update()
            {               
                if(WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
                {
                    PopupUtils.DailyFragmentPopup();
                    return Result.Stop;
                }
                return Result.Continue;
            }
        }
    }
}
