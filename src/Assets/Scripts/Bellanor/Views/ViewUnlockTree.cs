namespace Bellanor
{
	/// <summary>
	/// Opens UnlockTreeControl as a fullscreen window; the view closes with it.
	/// </summary>
	public class ViewUnlockTree : View
	{
		public UnlockTreeControl unlockTreePrefab;

		UnlockTreeControl _control;

		protected override void OnViewShow()
		{
			_control = Control.Clone<UnlockTreeControl>(unlockTreePrefab, false);
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			RemoveFullScreenWindow(_control);
			_control = null;
		}
	}
}
