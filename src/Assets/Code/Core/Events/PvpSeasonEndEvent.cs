/*
 * Records the end of a PvP season. Init writes the final rating and season number to the user. It
 * then either opens the season-end popup state or, while start-up is unfinished, hands this event
 * to the start-up manager's seasonEndEvent instead.
 */
namespace Bellanor
{
	[NetworkEventMetaData]
	public class PvpSeasonEndEvent : SequentialNetworkEvent
	{
		[NetworkEventAttributeAlias("elo")]
		public long elo;

		[NetworkEventAttributeAlias("season")]
		public long season;

		public PvpSeasonEndEvent()
			: base()
		{
		}

        protected override void Init()
        {
            base.Init();
            Game.instance.user.PvPElo.Set(elo);
            Game.instance.user.PvPSeason.Set(season);
            if (Game.instance.startUpManager.isFinished)
            {
                // The popup state is entered only after start-up has finished. Otherwise this
                // sequence runs no further state here.
                gameMachine.TransitionTo(new Popup(this));
            }
            else
            {
                Game.instance.startUpManager.seasonEndEvent = this;
            }
        }

        public class Popup : State
        {
            private PvpSeasonEndEvent _evt;
            public Popup(PvpSeasonEndEvent evt)
            {
                _evt = evt;
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                // The cloned popup receives this event as its data, which gives it the elo and
                // season values.
                var c = Control.Clone(WindowManager.instance.PopupsControls.pvpHonorChangedPrefab, false);
                c.data = _evt;
                WindowManager.instance.SetPopupWindow(c, false, false);
            }

            protected override Result Update()
            {
                // The sequence ends once no UI layer is open, which is after the popup has been
                // closed.
                if (WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
                {
                    return Result.Stop;
                }

                return Result.Continue;
            }
        }
	}
}
