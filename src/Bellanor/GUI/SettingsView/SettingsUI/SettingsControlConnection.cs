using UnityEngine;
using Opencoding.Console;

namespace Bellanor
{
	/// <summary>
	/// Rebuilds the account rows under authContainer each time the connection tab is toggled on.
	/// Secure auths come first, then the other auths, and an install row is added inside
	/// Kongregate.
	/// </summary>
	public class SettingsControlConnection :Control  {
		
		public RectTransform connectionContainer;
		public RectTransform authContainer;

		public SettingsControlAuth SettingsControlAuthPrefabs;
		public SettingsControlAuthInstall SettingsControlAuthInstallPrefabs;
		
		public void UpdateToggledConnection()
		{
			// Destroy receives the component, so Unity removes only that script from each child,
			// and only at the end of the frame. The child GameObjects stay under authContainer.
			for(int i = 0; i < authContainer.childCount; i++) {
				var settingsControlAuth = authContainer.GetChild(i).gameObject.GetComponent<SettingsControlAuth>();
				if(settingsControlAuth != null) {
					Destroy(settingsControlAuth);
				}
				
				var settingsControlAuthInstall = authContainer.GetChild(i).gameObject.GetComponent<SettingsControlAuthInstall>();
				if(settingsControlAuthInstall != null) {
					Destroy(settingsControlAuthInstall);
				}
			}
			
			foreach(Auth auth in AuthManager.instance.Auths)
			{
				// Using two passes puts every secure row ahead of the non-secure ones, whatever
				// their order in Auths.
				if(auth.secure)
				{
					var settingsControl = Clone(SettingsControlAuthPrefabs);
					settingsControl.SetParent(authContainer);
					settingsControl.SetAuth(auth);
				}
			}
			
			foreach(Auth auth in AuthManager.instance.Auths)
			{
				if(auth.secure == false)
				{
					// Debug auths are listed only while the debug console is activated, and the
					// "device" auth is never listed.
					if(auth.isdebug == true && DebugConsole.Activated == false)
					{
						continue;
					}
					if (auth.name == "device")
					{
						continue;
					}

					var settingsControl = Clone(SettingsControlAuthPrefabs);
					settingsControl.SetParent(authContainer);
					settingsControl.SetAuth(auth);
				}
			}
			
			// Only inside Kongregate is the row with the store install buttons added, after all
			// auth rows.
			if(Bootstrap.insideKongregate)
			{
				var settingsAuthInstall = Clone(SettingsControlAuthInstallPrefabs);
				settingsAuthInstall.SetParent(authContainer);
			}
		}
	}
}
