/*
 * One selectable language entry. language must be set before Start, which compares it with the
 * current language to show the active marker. Clicking a different language opens a
 * restart-warning popup. OK calls ChangeLanguage, while Cancel fires updateLanguage for the owner.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class LanguageButtonControl :Control 
	{

		public ButtonController languageButton;
		public Image languageBG;
		public Image languageText;
		public GameObject activeLanguageUi;
		public string language { get; set; }
		public System.Action updateLanguage;

		protected override void Start ()
		{
			base.Start ();

			languageButton.onClick.AddListener(OnLanguageClick);
			
			if(Game.instance.currentLanguage == language){
				activeLanguageUi.SetActive(true);
			}
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			
			languageButton.onClick.RemoveListener(OnLanguageClick);
		}
		
		private void OnLanguageClick()
		{
			OnLanguageChange(language);
		}

		private void OnLanguageChange(string lang)
		{
			// Clicking the language already in use does nothing.
			if(Game.instance.currentLanguage != lang){
				PopupUtils.OkCancelPopupShow("Shop Heroes", Game.instance.text.GetText("game_need_restart"), () => {
					Game.instance.ChangeLanguage(lang);
				}, () => {
					Utils.Fire(updateLanguage);
				}, false);
			}
		}

	}
}
