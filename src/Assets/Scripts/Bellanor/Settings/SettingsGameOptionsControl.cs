/*
 * Builds the game-options list. At Start it walks every key in the settings manager's toggle table
 * except Fullscreen, clones one option row per key from the prefab, fills in its description and
 * state, and parents it under the content rect. The rows are kept so UpdateToggledGameOptions can
 * later make each one re-read its value. When fullscreenGameOption is set, Update compares it with
 * the screen's fullscreen state and writes the screen state into the table if they differ.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	public class SettingsGameOptionsControl : Control
	{
		public RectTransform					content;
		public SettingsGameOptionControl		settingsGameOptionPrefab;

		List<SettingsGameOptionControl>			settingsGameOptionControls = new List<SettingsGameOptionControl>();
		SettingsGameOptionControl fullscreenGameOption;

		protected override void Start()
		{
			base.Start();

			foreach (SettingsManager.GameOption gameOption in Game.instance.settingsManager.gameOptionToggles.Keys)
			{
				if (gameOption == SettingsManager.GameOption.Fullscreen)
					continue;

				SettingsGameOptionControl control = Clone(settingsGameOptionPrefab, false);
				control.gameOption = gameOption;
				control.description.text = Game.instance.settingsManager.gameOptionDescriptions[gameOption];
				// The row is filled before it is parented, so it appears with its correct state.
				control.UpdateUI();
				control.SetParent(content);

				settingsGameOptionControls.Add(control);

				if (gameOption == SettingsManager.GameOption.Fullscreen)
					fullscreenGameOption = control;
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
		}

		/// <summary>
		/// Call this after option values change outside the rows, so each row redraws from the
		/// table.
		/// </summary>
		public void UpdateToggledGameOptions()
		{
			foreach (SettingsGameOptionControl control in settingsGameOptionControls)
					control.UpdateUI();
		}

		void Update()
		{
			if (fullscreenGameOption == null)
				return ;

			// The table is written and the row redrawn only when the two disagree, so a steady
			// fullscreen state costs one comparison per frame.
			if (Screen.fullScreen != fullscreenGameOption.isToggled)
			{
				Game.instance.settingsManager.gameOptionToggles[fullscreenGameOption.gameOption] = Screen.fullScreen;
				fullscreenGameOption.UpdateUI();
			}
		}
	}
}
