/*
 * Shows two install buttons whose handlers pass a window.open call to Application.ExternalEval,
 * which opens a store link in a new browser window from the hosting page. Listeners are added in
 * Start and removed in Shutdown.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


namespace Bellanor
{
	public class SettingsControlAuthInstall :Control  {

		public ButtonController googlePlayButton;
		public ButtonController appStoreButton;
		
		protected override void Start ()
		{
			base.Start ();
			
			googlePlayButton.onClick.AddListener(OnGooglePlayClick);
			appStoreButton.onClick.AddListener(OnAppStoreClick);
		}
		
		protected override void Shutdown ()
		{
			googlePlayButton.onClick.RemoveListener(OnGooglePlayClick);
			appStoreButton.onClick.RemoveListener(OnAppStoreClick);

			base.Shutdown ();
		}

		private void OnGooglePlayClick()
		{
			Application.ExternalEval("window.open('http://app.appsflyer.com/com.bellanor.shopheroes?pid=Kongregate&c=test','_blank')");
		}
		
		private void OnAppStoreClick()
		{
			Application.ExternalEval("window.open('https://app.appsflyer.com/idAPP_STORE_ID?pid=Kongregate&c=test','_blank')");
		}
	}
}
