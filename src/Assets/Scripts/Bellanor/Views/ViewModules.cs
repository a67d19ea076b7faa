namespace Bellanor
{
	/// <summary>
	/// Opens ModuleControl as a fullscreen window; the view closes with it. A selected card opens its detail
	/// (DetailModuleControl: buy, place from limbo, upgrade).
	/// </summary>
	public class ViewModules : View
	{
		public ModuleControl modulePrefab;

		ModuleControl _control;

		protected override void OnViewShow()
		{
			_control = Control.Clone<ModuleControl>(modulePrefab, false);
			_control.onModuleCardSelected += OnModuleCardSelected;
			_control.Attach();
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		void OnModuleCardSelected(object data)
		{
			ViewDetail detail = Game.instance.views.ViewCreate<ViewDetail>();
			detail.module = data;
			detail.ViewShow();
		}

		protected override void OnViewShutdown()
		{
			if (_control != null)
			{
				_control.onModuleCardSelected -= OnModuleCardSelected;
			}
			RemoveFullScreenWindow(_control);
			_control = null;
		}
	}
}
