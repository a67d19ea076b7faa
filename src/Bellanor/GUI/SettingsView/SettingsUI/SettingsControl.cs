using UnityEngine;
using Opencoding.Console;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class SettingsControl :Control {
		public static bool isCurrentlyActive = false;

		public TextMeshProUGUI topTitle;
		public ButtonController exitButton;
		public Button leftButton;
		public ButtonsToggleController tabsToggleController;

		public ButtonToggleController setupTabButton;
		public ButtonToggleController gameOptionsTabButton;
		public ButtonToggleController connectionOptionsTabButton;
		public ButtonToggleController notificationsTabButton;

		public RectTransform setupPanel;
		public RectTransform gameOptionsPanel;
		public RectTransform connectionPanel;
		public RectTransform notificationsPanel;

		public SettingsControlConnection settingsControlConnectionPrefab;
		private SettingsControlConnection _settingsControlConnection;

		public SettingsNotificationsControl settingsNotificationsControlPrefab;
		private SettingsNotificationsControl _settingsNotificationsControl;

		public Slider soundBar;
		public Slider musicBar;

		public TextMeshProUGUI soundText;
		public TextMeshProUGUI musicText;
		public TextMeshProUGUI languageText;

		public RectTransform languagesPanel;
		public Image currentLanguageImage;
		public ButtonController languageButton;
		public LanguageChangeControl languageChangeControl;

		public ButtonController agreementButton;
		public ButtonController screenshotButton;
		public ButtonController faqButton;
		public ButtonController contactUsButton;
		public ButtonController rateUsButton;

		public SettingsGameOptionsControl gameOptionsControl;
		private SettingsGameOptionsControl _gameOptionsControl;

		public TextMeshProUGUI contextualText;
		public TextMeshProUGUI buildVersionText;
		public TextMeshProUGUI serverVersionText;

		public float tempSoundVolume = -1f;
		public float tempMusicVolume = -1f;
		
		private int _advanceClickCount = 0;
		private bool _advanceEnable = false;

		private bool _onIosOrAndroid = false;

		protected override void Start()
		{
			base.Start();

			isCurrentlyActive = true;
			topTitle.text = Game.instance.text.GetText("settings_title");
			setupTabButton.text = Game.instance.text.GetText("settings_setup");
			gameOptionsTabButton.text = Game.instance.text.GetText("settings_game_options");
			connectionOptionsTabButton.text = Game.instance.text.GetText("account");
			notificationsTabButton.text = Game.instance.text.GetText("setting_notifications");
			
			exitButton.onClick.AddListener(OnExit);

			setupTabButton.onToggled += UpdateVisibility;
			gameOptionsTabButton.onToggled += UpdateVisibility;
			connectionOptionsTabButton.onToggled += UpdateVisibility;
			notificationsTabButton.onToggled += UpdateVisibility;


			_onIosOrAndroid = true;
			if (Bootstrap.insideFacebookCanvas || _onIosOrAndroid) {
				if (!BellanorNative.isAmazon) {
					notificationsTabButton.gameObject.SetActive (true);
				}else if (BellanorNative.isAmazon) {
					notificationsTabButton.gameObject.SetActive (false);
				}
			}else if (BellanorNative.isSteam) {
				notificationsTabButton.gameObject.SetActive (false);
			}
			
			soundText.text = Game.instance.text.GetText("settings_sound");
			musicText.text = Game.instance.text.GetText("settings_music");
			languageText.text = Game.instance.text.GetText("language");
			screenshotButton.text = Game.instance.text.GetText("settings_screenshot");
			agreementButton.text = Game.instance.text.GetText("agreement");
			faqButton.text = Game.instance.text.GetText("settings_faq");
			contactUsButton.text = Game.instance.text.GetText("settings_ask");

			soundBar.value = Game.instance.soundManager.soundVolume;
			musicBar.value = Game.instance.soundManager.musicVolume;

			screenshotButton.onClick.AddListener(OnScreenShot);
			agreementButton.onClick.AddListener(OnAgreement);
			faqButton.onClick.AddListener(OnFaq);
			contactUsButton.onClick.AddListener(OnContactUs);
			soundBar.onValueChanged.AddListener(UpdateSoundVolume);
			musicBar.onValueChanged.AddListener(UpdateMusicVolume);

			if (_onIosOrAndroid) 
			{
				rateUsButton.gameObject.SetActive(true);

				rateUsButton.text = Game.instance.text.GetText("button_rate_us");
				rateUsButton.onClick.AddListener(OnRateUs);
			}
			
			languageButton.onClick.AddListener(OnLanguageClick);
			UpdateCurrentLanguageImage();

			leftButton.onClick.AddListener(OnLeftClick);


			_gameOptionsControl = Control.Clone (gameOptionsControl);
			_gameOptionsControl.SetParent (gameOptionsPanel);

			_settingsControlConnection = Control.Clone(settingsControlConnectionPrefab);
			_settingsControlConnection.SetParent(connectionPanel);

			_settingsNotificationsControl = Control.Clone(settingsNotificationsControlPrefab);
			_settingsNotificationsControl.SetParent(notificationsPanel);


			buildVersionText.text = "c: " + Bootstrap.instance.buildSettings.GetVersion();
			serverVersionText.text = "s: " + Game.instance.ServerVersion;

			tabsToggleController.selected.isToggled = true;
			UpdateVisibility();
			
			Game.instance.playerHud.shortMenu ++;
			Game.instance.playerHud.showGoldMode ++;
			Game.instance.playerHud.showGemsMode ++;
			
			//Till this is prepared to show content
			faqButton.gameObject.SetActive(false);
			contactUsButton.gameObject.SetActive(false);
			rateUsButton.gameObject.SetActive(Application.identifier.Equals("com.bellanor.shopheroes") == false);
		}
		
		protected override void OnDestroy ()
		{
			isCurrentlyActive = false;
						
			exitButton.onClick.RemoveListener(OnExit);

			leftButton.onClick.RemoveListener(OnLeftClick);
			soundBar.onValueChanged.RemoveListener(UpdateSoundVolume);
			musicBar.onValueChanged.RemoveListener(UpdateMusicVolume);
			faqButton.onClick.RemoveListener(OnFaq);
			contactUsButton.onClick.RemoveListener(OnContactUs);
			agreementButton.onClick.RemoveListener(OnAgreement);
			
			if (_onIosOrAndroid)
			{
				rateUsButton.onClick.RemoveListener(OnRateUs);
			}
			
			
			if(tempSoundVolume != -1)
			{
				Game.instance.settingsManager.UpdateSoundVolume(tempSoundVolume);	
			}
			
			if(tempMusicVolume != -1)
			{
				Game.instance.settingsManager.UpdateMusicVolume(tempMusicVolume);	
			}

			ViewSettings viewSettings = Game.instance.views.GetView<ViewSettings>();
			if (viewSettings != null) {
				viewSettings.ViewClose ();
			}

			if(!Game.instance.inputManager.screenshotMode)
			{
				Game.instance.playerHud.shortMenu --;
				Game.instance.playerHud.showGoldMode --;
				Game.instance.playerHud.showGemsMode --;
			}
		}
		
		private void UpdateSoundVolume(float volume)
		{
			tempSoundVolume = volume;
			Game.instance.soundManager.UpdateSoundVolume(volume);
		}

		private void UpdateMusicVolume(float volume)
		{
			tempMusicVolume = volume;
			Game.instance.soundManager.UpdateMusicVolume(volume);
		}
		
		private void OnLeftClick()
		{
			_advanceClickCount++;
			if(_advanceClickCount == 7)
			{
				if(_advanceEnable == true)
				{
					DebugConsole.instance.Active = !DebugConsole.instance.Active;
				}
			}
		}
		
		private void OnExit()
		{
			if(languageChangeControl.isActiveAndEnabled)
			{
				topTitle.text = Game.instance.text.GetText("settings_title");
				languageChangeControl.gameObject.SetActive(false);
			}
			else
			{
				if(_advanceClickCount == 5)
				{
					_advanceEnable = true;
				}
				else
				{	
					WindowManager.instance.RemovePopupWindow();
				}
			}
		}

		private void OnAgreement()
		{
			Application.OpenURL("https://help.publisher.example/agreement?name=network-service-agreement");
		}

		private void OnScreenShot()
		{
			if(BellanorNative.CheckAndroidPermission("android.permission.WRITE_EXTERNAL_STORAGE"))
			{
				OnExit();
				Game.instance.playerHud.shortMenu --;
				Game.instance.playerHud.showGoldMode --;
				Game.instance.playerHud.showGemsMode --;
				
				Game.instance.playerHud.ShowUI(false);
				Game.instance.inputManager.screenshotMode = true;
			}else{
				BellanorNative.RequestAndroidPermission("android.permission.WRITE_EXTERNAL_STORAGE");
			}
		}
		
		private void OnFaq()
		{
			Help.instance.onShowFAQsClick(Game.instance.currentLanguage);
		}
		
		private void OnContactUs()
		{
			Help.instance.onShowConversationClick();
		}
		
		private void OnRateUs()
		{
			#if UNITY_IOS
			// Open App Store link
			Application.OpenURL ("https://itunes.apple.com/app/idAPP_STORE_ID");
			#else
			Prime31.EtceteraAndroid.resetAskForReview ();
			Prime31.EtceteraAndroid.openReviewPageInPlayStore (BellanorNative.isAmazon);
			#endif
		}

		public void PlaySoundOnSliderClick()
		{
			Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
		}
		
		public void OnLanguageClick()
		{
			topTitle.text = Game.instance.text.GetText("language");
			languageChangeControl.gameObject.SetActive(true);
		}
		
		private void UpdateCurrentLanguageImage()
		{
			currentLanguageImage.sprite = Game.instance.assets.GetTexture("icon_lang_" + Game.instance.currentLanguage);
		}
		
		private void UpdateVisibility()
		{
			setupPanel.gameObject.SetActive(setupTabButton.isToggled);
			gameOptionsPanel.gameObject.SetActive (gameOptionsTabButton.isToggled);
			notificationsPanel.gameObject.SetActive (notificationsTabButton.isToggled);
			if (gameOptionsTabButton.isToggled && _gameOptionsControl != null) {
				_gameOptionsControl.UpdateToggledGameOptions ();
			}

			connectionPanel.gameObject.SetActive(connectionOptionsTabButton.isToggled);

			if(connectionOptionsTabButton.isToggled)
			{
				_settingsControlConnection.UpdateToggledConnection();
			}

			if(connectionOptionsTabButton.isToggled && Bootstrap.insideFacebookCanvas == false)
			{
				contextualText.text = AuthDeviceId.GetDeviceId();
			}
			else
			{
				contextualText.text = string.Empty;
			}
		}
	}
}
