namespace Bellanor
{
	/// <summary>
	/// Opens RepairControl as a fullscreen window; the view closes with it.
	/// </summary>
	public class ViewRepair : View
	{
		public RepairControl repairPrefab;

		RepairControl _control;

		public Quest quest { get; set; }

		protected override void OnViewShow()
		{
			_control = Control.Clone<RepairControl>(repairPrefab, false);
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
