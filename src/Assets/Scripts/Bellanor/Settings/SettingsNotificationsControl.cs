/*
 * Builds the push-notification settings list. Start creates one SettingInfo per fixed setting key,
 * clones a toggle row for each and parents it under content. SetToggle then binds the row: it
 * subscribes to the click, loads the stored bool for the key into the row and sets the localized
 * description. Each click flips the row and writes the new value back to the user settings under
 * the same key.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Links one setting key to its toggle row. The key also serves as the text id for the row's
	/// description.
	/// </summary>
	class SettingInfo
	{
		public string name;
		ToggleSettingControl _toggleControl;

		public void SetToggle(ToggleSettingControl toggle)
		{
			_toggleControl = toggle;
			_toggleControl.button.onClick.AddListener(OnSetting);

			bool isOn = Game.instance.user.Settings.GetSetting(name);
			// Assigning isToggled also redraws the row, so the loaded value is shown at once.
			_toggleControl.isToggled = isOn;

			toggle.descriptionText.text = Game.instance.text.GetText(name, true, true, false);
		}

		void OnSetting()
		{
			// The row's own flag is the state here: it is flipped first, and that value is saved.
			_toggleControl.isToggled = !_toggleControl.isToggled;
			Game.instance.user.Settings.SetSetting<bool>(name, _toggleControl.isToggled);
		}
	}

	public class SettingsNotificationsControl : Control
	{
		public ToggleSettingControl		settingTogglePrefab;
		public RectTransform			content;

		List<SettingInfo>               _settings;

		protected override void Start()
		{
			base.Start();

			_settings = new List<SettingInfo>()
			{
				new SettingInfo { name = "craft_push_notifications" },
				new SettingInfo { name = "quest_push_notifications" },
				new SettingInfo { name = "trade_push_notifications" },
				new SettingInfo { name = "module_upgrade_push_notifications" },
				new SettingInfo { name = "pvp_push_notifications" },
				new SettingInfo { name = "daily_push_notifications" },
			};

			// Each row is parented before SetToggle binds its listener and text.
			foreach (SettingInfo setting in _settings)
			{
				ToggleSettingControl toggle = Clone(settingTogglePrefab, false);
				toggle.SetParent(content);
				setting.SetToggle(toggle);
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
		}
	}
}
