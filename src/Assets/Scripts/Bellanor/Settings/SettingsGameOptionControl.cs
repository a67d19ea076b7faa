/*
 * A single on/off row for one game option. It reads the option's current value from the settings
 * manager's toggle table and shows a localized enabled or disabled label with green or red button
 * art. On click it asks the manager to store the opposite value and then redraws from the table.
 */
using UnityEngine;

namespace Bellanor
{
	public class SettingsGameOptionControl : Control
	{
		public ButtonController			button;
		public TMPro.TextMeshProUGUI	description;
		public Material					enabledMaterial;
		public Material					disabledMaterial;
		public Sprite					greenButton;
		public Sprite					redButton;
		public UnityEngine.UI.SpriteState      greenButtonStates;
		public UnityEngine.UI.SpriteState      redButtonStates;

		public SettingsManager.GameOption	gameOption { get; set; }
		public bool							isToggled { get; set; }

		protected override void Start()
		{
			base.Start();
			button.onClick.AddListener(OnToggle);
		}

		public void UpdateUI()
		{
			// Reads back from the shared table instead of relying on the local flag, so the row
			// also shows changes made elsewhere. gameOption must be assigned before this is
			// called.
			isToggled = Game.instance.settingsManager.gameOptionToggles[gameOption];
			if (isToggled)
			{
				button.buttonText.text = Game.instance.text.GetText("enabled", true, true, false);
				button.buttonText.fontSharedMaterial = enabledMaterial;
				button.button.image.sprite = greenButton;
				button.spriteState = greenButtonStates;
			}
			else
			{
				button.buttonText.text = Game.instance.text.GetText("disabled", true, true, false);
				button.buttonText.fontSharedMaterial = disabledMaterial;
				button.button.image.sprite = redButton;
				button.spriteState = redButtonStates;
			}
		}

		void OnToggle()
		{
			// Sends the inverse of the last shown value. UpdateUI then re-reads the table, so the
			// row shows whatever the manager actually stored.
			Game.instance.settingsManager.UpdateGameOption(gameOption, !isToggled);
			UpdateUI();
		}
	}
}
