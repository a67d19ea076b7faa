namespace Bellanor
{
	/// <summary>
	/// Opens TavernControl as a fullscreen window (the quests a free quest slot can start); the view closes with it.
	/// A card picked opens the quest screen (ViewQuest) on its adventure, story quest or pve.
	/// </summary>
	public class ViewTavernPatron : View
	{
		public TavernControl tavernPrefab;

		TavernControl _control;

		public Quest quest { get; set; }

		protected override void OnViewShow()
		{
			_control = Control.Clone<TavernControl>(tavernPrefab, false);
			_control.quest = quest;
			_control.onTavernCardSelected += OnTavernCardSelected;
			_control.Attach();
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			_control.onTavernCardSelected -= OnTavernCardSelected;
			RemoveFullScreenWindow(_control);
			_control = null;
		}

		void OnTavernCardSelected(object cardData)
		{
			ViewQuest view = Game.instance.views.ViewCreate<ViewQuest>();
			view.adventureData = cardData as AdventureData;
			view.questData = cardData as QuestData;
			PveData pveData = cardData as PveData;
			view.pveInfo = pveData != null ? new PveInfo(pveData) : null;
			view.ViewShow();
		}
	}
}
