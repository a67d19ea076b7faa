/*
 * Runs the login screen: on init it clones the login control into the system content, registers it
 * with Bootstrap, shows the build version and clears the progress and tips display. Other code
 * then drives that control through Reset and SetTipsText, and it opens dev-option or sign-in
 * controls on request. Shutdown ends the analytics loading measurement.
 */
using UnityEngine;

namespace Bellanor
{
	public class ViewLogin : View
	{
		public ControlLogin ControlLoginPrefab;
		public ControlDevOptions ControlDevOptionsPrefab;
		public ControlSignIn ControlSignInPrefab;

		public bool IsLoaded
		{
			get
			{
				// Unity's object-to-bool check makes this false before OnViewInit has created the
				// control, or once the control is destroyed.
				return _controlLogin && _controlLogin.IsLoaded;
			}
		}
		
		private ControlLogin _controlLogin;

		protected override void OnViewInit()
		{
			_controlLogin = Control.Clone<ControlLogin>(ControlLoginPrefab);
			_controlLogin.SetParent(WindowManager.instance.systemContent);
			
			Bootstrap.instance.controlLogin = _controlLogin;

			_controlLogin.versionText.text = Bootstrap.instance.buildSettings.GetVersion();
			
			// Dev builds get " (dev)" appended, for example version text "X" becomes "X (dev)".
			if (Bootstrap.instance.buildSettings.IsDevVersion())
			{
				_controlLogin.versionText.text += " (dev)";
			}
			
			if (!Game.instance.exiting)
			{
				// fade this view instead of the scene
				Game.instance.views.SetOverrideTransitionFadeInView(this);
			}

			// Starts from an empty status bar, no status or tip text and a hidden tips button.
			Reset();
		}

		/// <summary>
		/// Uses _controlLogin, so it may be called only after OnViewInit.
		/// </summary>
		public void Reset()
		{
			_controlLogin.statusSlider.value = 0;
			_controlLogin.statusText.text = string.Empty;
			_controlLogin.tipsText.text = string.Empty;
			_controlLogin.tipsButton.gameObject.SetActive(false);
		}
		
		protected override void OnViewShutdown()
		{
			Analytics.EndLoading();
		}
		
		/// <summary>
		/// Each call clones a new control under the system content, and the caller keeps the
		/// returned instance.
		/// </summary>
		public ControlDevOptions ShowControlDevOptions()
		{
			ControlDevOptions contorl = Control.Clone<ControlDevOptions>(ControlDevOptionsPrefab);
			contorl.SetParent(WindowManager.instance.systemContent);

			return contorl;
		}

		public ControlSignIn ShowStartOptions(bool gameBooting)
		{
			ControlSignIn control = Control.Clone<ControlSignIn>(ControlSignInPrefab);
			// Initialize runs before the control is parented.
			control.Initialize(gameBooting);
			control.SetParent(WindowManager.instance.systemContent);

			return control;
		}

        public void SetTipsText(string text, int tipsIndex) {
            // Null or empty text hides the tips button and clears the text, but leaves tipsIndex
            // as it was.
            if (string.IsNullOrEmpty(text)) {
                _controlLogin.tipsButton.gameObject.SetActive(false);
				_controlLogin.tipsText.text = string.Empty;
            }
            else {
                _controlLogin.tipsButton.gameObject.SetActive(true);
                _controlLogin.tipsText.text = text;
				_controlLogin.tipsIndex = tipsIndex;
                _controlLogin.tipsTitleText.text = Game.instance.text.GetText("login_title");
            }
        }
    }
}
