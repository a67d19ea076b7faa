/*
 * An on/off button whose look follows a single flag. Setting isToggled stores the value and at
 * once redraws the button with either the localized enabled text, enabled material and green
 * sprites, or the disabled ones with red sprites. The control has no click handling of its own:
 * owners subscribe to button and set isToggled.
 */
using UnityEngine;

namespace Bellanor
{
	public class ToggleSettingControl : Control
	{
		public ButtonController			button;
		public TMPro.TextMeshProUGUI	descriptionText;
		public Material		            enabledMaterial;
		public Material		            disabledMaterial;
		public Sprite		            greenButton;
		public Sprite		            redButton;
		public UnityEngine.UI.SpriteState      greenButtonStates;
		public UnityEngine.UI.SpriteState      redButtonStates;

		private bool                    _isToggled;

		public bool isToggled
		{
			get { return _isToggled; }
			// Redraws on every assignment, even when the value is unchanged.
			set { _isToggled = value; UpdateUI(); }
		}

		void UpdateUI()
		{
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
	}
}
