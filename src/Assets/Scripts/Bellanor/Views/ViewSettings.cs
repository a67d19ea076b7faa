namespace Bellanor
{
	/// <summary>
	/// Opens SettingsControl as a fullscreen window; the view closes with it.
	/// </summary>
	public class ViewSettings : View
	{
		public SettingsControl settingsPrefab;

		SettingsControl _control;

		public SettingsControl settingsControl
		{
			get { return _control; }
		}

		protected override void OnViewShow()
		{
			_control = Control.Clone<SettingsControl>(settingsPrefab, false);
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			RemoveFullScreenWindow(_control);
			_control = null;
		}
	}
}
