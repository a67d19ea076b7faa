/*
 * Shows a popup for inviting a player to a city by typed name, with a button that leads to
 * Facebook friend search. Start localizes the texts and configures the input field. It also picks
 * the right-hand texts from the Auth passed to SetAuth, so SetAuth must be called before Start.
 * Pressing invite sends the lowercased name to the server, and a later CITY_INVITE_SUCCESS city
 * action event closes every window. While the input field is selected, the popup moves up 180
 * units and returns when it is deselected.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using Opencoding.Console;

namespace Bellanor {
	public class CityFacebookInviteControl : Control {
		public TMPro.TextMeshProUGUI topTitle;
		public ButtonController exitButton;
		public TMPro.TextMeshProUGUI leftText;
		public TMPro.TextMeshProUGUI leftTextTwo;
		public InputFieldController inputField;
		public UnityEngine.UI.Text inputPlaceholder;
		public ButtonController inviteButton;
		public TMPro.TextMeshProUGUI rightText;
		public ButtonController facebookSearchButton;
		public CityFacebookSearchControl searchPrefab;

		/// <summary>
		/// Given through SetAuth; Start, OnFacebookSearch and OnSignedIn read its signedIn state.
		/// </summary>
		private Auth _facebookAuth;
		/// <summary>
		/// True while the popup is raised, so repeated select or deselect events never shift it
		/// twice.
		/// </summary>
		private bool _isUp;

		public void SetAuth(Auth fbAuth) {
			_facebookAuth = fbAuth;
		}

		protected override void Start ()
		{
			base.Start ();
			exitButton.onClick.AddListener(OnExit);
			topTitle.text = Game.instance.text.GetText("invite_a_friend");
			leftText.text = Game.instance.text.GetText("invite_need_id");
			leftTextTwo.text = Game.instance.text.GetText("invite_need_id");
			inviteButton.text = Game.instance.text.GetText("invite");
			inviteButton.onClick.AddListener(OnInvite);

			// Setup the input field
			inputField.characterLimit = 26;
			// No character validation, so any characters are accepted; only the 26-character limit
			// above restricts the entry.
			inputField.characterValidation = InputField.CharacterValidation.None;
			inputField.hideInput = true;
			inputField.onSelect += OnSelectInputField;
			inputField.onDeselect += OnDeselectInputField;

			inputPlaceholder.text = Game.instance.text.GetText("invite_ask_friend_name");

			// Fill in the description on the right side
			rightText.text = _facebookAuth.signedIn ? Game.instance.text.GetText("connect_with_facebook") : Game.instance.text.GetText("link_with_facebook");
			facebookSearchButton.text = _facebookAuth.signedIn ? Game.instance.text.GetText("search") : Game.instance.text.GetText("link");
			facebookSearchButton.onClick.AddListener(OnFacebookSearch);
			// Removed again in OnDestroy so the destroyed popup stops receiving city action
			// events.
			Game.instance.serverEventDispatcher.AddListener<CityActionEvent>(OnCityActionEvent, NetworkEventDispatcher.Priority.Normal);
		}

		protected override void OnDestroy() {
			inputField.onSelect -= OnSelectInputField;
			inputField.onDeselect -= OnDeselectInputField;
			facebookSearchButton.onClick.RemoveListener(OnFacebookSearch);
			Game.instance.serverEventDispatcher.RemoveListener<CityActionEvent>(OnCityActionEvent);
			base.OnDestroy();
		}

		private void OnInvite() {
			// The typed name is lowercased before sending, so "Alice" goes to the server as
			// "alice".
			Game.instance.ServerSend("command", "InviteCityMember", "memberName", inputField.text.ToLower());
		}

		private void OnCityActionEvent(object sender, NetworkEventDispatcher.EventArgs e)
		{
			CityActionEvent evt = e.evt as CityActionEvent;
			// Any other city action message is ignored, leaving the popup open.
			if(evt.msg == CityActionEvent.CITY_INVITE_SUCCESS) {
				WindowManager.instance.DestroyAll();
			}
		}

		private void OnFacebookSearch() {
			if(_facebookAuth.signedIn) {
				// Signed in: a clone of the search prefab becomes the popup window.
				CityFacebookSearchControl control = Clone<CityFacebookSearchControl>(searchPrefab);
				WindowManager.instance.SetPopupWindow(control);
			} else {
				// Not signed in: opens the settings view and selects its connection options tab so
				// the player can link an account.
				ViewSettings control = Game.instance.views.ViewCreate<ViewSettings>();
				control.ViewShow();
				control.settingsControl.tabsToggleController.selected = control.settingsControl.connectionOptionsTabButton;
			}
		}

		/// <summary>
		/// Recomputes the same two texts that Start sets, from the current signedIn state.
		/// </summary>
		private void OnSignedIn() {
			rightText.text = _facebookAuth.signedIn ? Game.instance.text.GetText("connect_with_facebook") : Game.instance.text.GetText("link_with_facebook");
			facebookSearchButton.text = _facebookAuth.signedIn ? Game.instance.text.GetText("search") : Game.instance.text.GetText("link");
		}

		private void OnSelectInputField() {
			if(!_isUp) {
				_isUp = true;
				transform.localPosition += new Vector3(0, 180, 0);
			}
		}

		private void OnDeselectInputField() {
			if(_isUp) {
				_isUp = false;
				// Subtracts the same offset that OnSelectInputField added, restoring the original
				// position.
				transform.localPosition -= new Vector3(0, 180, 0);
			}
		}

		private void OnExit() {
			// Removes the popup window without sending anything to the server.
			WindowManager.instance.RemovePopupWindow();
		}
	}
}
