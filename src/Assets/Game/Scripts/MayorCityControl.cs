/*
 * Lets the mayor edit the city's minimum player level and a private toggle, which shows as on
 * exactly when the level is 0. Start fills in the labels and syncs the widgets from City.minLevel,
 * whose change event keeps them in step afterwards. Switching private on, or finishing an edit
 * with a different value, sends SetCityMinLevel to the server. It then sets the local value at
 * once and disables both widgets until OnServerResponse re-enables them.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

namespace Bellanor {
	public class MayorCityControl : Control {
		public TextMeshProUGUI topTitle;
		public ButtonController exitButton;

		public TextMeshProUGUI privateText;
		public ButtonToggleController privateButton;

		public TextMeshProUGUI minPlayerLevelText;
		public InputField minPlayerLevelInput;

		/// <summary>
		/// Text that Convert.ToInt64 cannot parse, such as an empty field, reads as 0.
		/// </summary>
		private long minLevel {
			get {
				try {
					return Convert.ToInt64(minPlayerLevelInput.text);
				}
				catch {
					return 0;
				}
			}
			set {
				minPlayerLevelInput.text = value.ToString();
			}
		}

		ServerCommand _command = new ServerCommand();

		protected override void Start() {
			base.Start();

			Game.instance.user.City.minLevel.onChange += OnMinLevelChange;

			privateText.text = Game.instance.text.GetText("private");
			minPlayerLevelText.text = Game.instance.text.GetText("min_player_level");

			topTitle.text = Game.instance.user.City.GetName();

			// Called with nulls so the widgets show the current value before the listeners are
			// attached.
			OnMinLevelChange(null, null);

			privateButton.onToggled += OnPrivate;
			minPlayerLevelInput.onEndEdit.AddListener(OnMinLevelEnd);
			minPlayerLevelInput.onValueChanged.AddListener(OnMinLevel);
			exitButton.onClick.AddListener(OnExit);
		}

		protected override void OnDestroy() {
			base.OnDestroy();
			Game.instance.user.City.minLevel.onChange -= OnMinLevelChange;
			privateButton.onToggled -= OnPrivate;
			minPlayerLevelInput.onEndEdit.RemoveListener(OnMinLevelEnd);
			minPlayerLevelInput.onValueChanged.RemoveListener(OnMinLevel);
			exitButton.onClick.RemoveListener(OnExit);
		}

		private void OnMinLevelChange(object sender, CallbackArg e) {
			minPlayerLevelInput.text = Game.instance.user.City.minLevel.ToString();
			privateButton.isToggled = Game.instance.user.City.minLevel == 0;
			privateButton.text = privateButton.isToggled ? Game.instance.text.GetText("on") : Game.instance.text.GetText("off");
			minPlayerLevelInput.interactable = !privateButton.isToggled;
		}

		private void OnPrivate() {
			if (privateButton.isToggled) {
				privateButton.text = Game.instance.text.GetText("on");
				privateButton.interactable = false;
				minPlayerLevelInput.interactable = false;

				// The handler is added for each send and removes itself on the first response.
				_command.onServerResponseEvent += OnServerResponse;
				_command.Send("command", "SetCityMinLevel", "minLevel", 0);

				Game.instance.user.City.minLevel.Set(0);
			}
			else {
				minPlayerLevelInput.interactable = !privateButton.isToggled;
				privateButton.text = Game.instance.text.GetText("off");
			}
		}

		private void OnMinLevel(string value) {
			// Clamps the value to the range 0 to 40 while typing; for example, entering 55
			// rewrites the field to 40.
			if (minLevel > 40) {
				minLevel = 40;
			}
			else if (minLevel < 0) {
				minLevel = 0;
			}
		}

		private void OnMinLevelEnd(string value) {
			// A request is sent only when the edited value differs from the city's stored one.
			if (Game.instance.user.City.minLevel != minLevel) {
				privateButton.interactable = false;
				minPlayerLevelInput.interactable = false;

				_command.onServerResponseEvent += OnServerResponse;
				_command.Send("command", "SetCityMinLevel", "minLevel", minLevel);

				Game.instance.user.City.minLevel.Set(minLevel);
			}
		}

		private void OnServerResponse() {
			_command.onServerResponseEvent -= OnServerResponse;

			// The null checks cover the case where the widgets are gone by the time the response
			// arrives.
			if (privateButton != null && minPlayerLevelInput != null) {
				privateButton.interactable = true;
				minPlayerLevelInput.interactable = !privateButton.isToggled;
			}
		}

		private void OnExit() {
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}
	}
}
