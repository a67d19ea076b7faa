namespace Bellanor
{
	/// <summary>
	/// Opens ModuleControl as a fullscreen window; the view closes with it.
	/// </summary>
	public class ViewModules : View
	{
		public ModuleControl modulePrefab;

		ModuleControl _control;

		protected override void OnViewShow()
		{
			_control = Control.Clone<ModuleControl>(modulePrefab, false);
			_control.Attach();
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			RemoveFullScreenWindow(_control);
			_control = null;
		}
	}
}
