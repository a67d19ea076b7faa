namespace Bellanor
{
	/// <summary>
	/// Opens SettingsControl as a popup window (its exit removes the current popup); the view closes with it.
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
			WindowManager.instance.SetPopupWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			if (_control != null && WindowManager.instance != null && WindowManager.instance.stacksManager.popupStack.current == _control)
			{
				WindowManager.instance.RemovePopupWindow();
			}
			_control = null;
		}
	}
}
