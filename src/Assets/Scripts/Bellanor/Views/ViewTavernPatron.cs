namespace Bellanor
{
	/// <summary>
	/// Opens TavernControl as a fullscreen window; the view closes with it.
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
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			RemoveFullScreenWindow(_control);
			_control = null;
		}
	}
}
