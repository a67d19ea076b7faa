namespace Bellanor
{
	/// <summary>
	/// Layout view shown while visiting another player's shop or city: its back button ends the visit.
	/// </summary>
	public class ViewVisit : View
	{
		public ButtonController backButton;

		protected override void OnViewInit()
		{
			if (backButton != null)
			{
				backButton.onClick.AddListener(GoBack);
			}
		}

		protected override void OnViewShutdown()
		{
			if (backButton != null)
			{
				backButton.onClick.RemoveListener(GoBack);
			}
		}

		public void GoBack()
		{
			if (Game.instance.views.IsInTransition())
			{
				return;
			}

			if (Game.instance.views.layout is LayoutVisitCity)
			{
				Game.instance.StopVisitCity();
				Game.instance.gameMachine.TransitionTo<StateCity>();
			}
			else
			{
				Game.instance.StopVisitUser();
				Game.instance.gameMachine.TransitionTo<StateWorkshop>();
			}
		}
	}
}
