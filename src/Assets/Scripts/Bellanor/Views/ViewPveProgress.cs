namespace Bellanor
{
	/// <summary>
	/// Opens PveProgressControl as a fullscreen window; the view closes with it.
	/// </summary>
	public class ViewPveProgress : View
	{
		public PveProgressControl pveProgressPrefab;

		PveProgressControl _control;

		public long itemsGathered { get; set; }

		public bool isPrediction { get; set; }

		protected override void OnViewShow()
		{
			_control = Control.Clone<PveProgressControl>(pveProgressPrefab, false);
			_control.data = new PveProgressControl.Info(itemsGathered, isPrediction);
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			RemoveFullScreenWindow(_control);
			_control = null;
		}
	}
}
