namespace Bellanor
{
	/// <summary>
	/// Opens TradeControl as a fullscreen window; the view closes with it.
	/// </summary>
	public class ViewTrade : View
	{
		public TradeControl tradePrefab;

		TradeControl _control;

		protected override void OnViewShow()
		{
			_control = Control.Clone<TradeControl>(tradePrefab, false);
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			RemoveFullScreenWindow(_control);
			_control = null;
		}
	}
}
