namespace Bellanor
{
	/// <summary>
	/// Opens NeighbourControl as a fullscreen window; the view closes with it.
	/// </summary>
	public class ViewNeighbours : View
	{
		public NeighbourControl neighbourPrefab;

		NeighbourControl _control;

		protected override void OnViewShow()
		{
			_control = Control.Clone<NeighbourControl>(neighbourPrefab, false);
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			RemoveFullScreenWindow(_control);
			_control = null;
		}
	}
}
