/*
 * Shows a popup listing Facebook friends as rows in a ListView, with a search field, a select-all
 * button and a send button. The send button's label shows how many friends are selected. Each
 * ListView selection toggles the friend's data in _selectedItems, and the count updates the send
 * button. FilterList rebuilds the rows from _friendList, keeping names that contain the lowercased
 * search text. Select all marks every row's Info and fires its forceUpdate so the rows redraw
 * their checkmarks.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using Opencoding.Console;

namespace Bellanor {
	public class CityFacebookSearchControl : Control {
		public TMPro.TextMeshProUGUI title;
		public ButtonController exitButton;
		public InputFieldController inputField;
		public ButtonController selectAll;
		public ButtonController sendInvites;
		public UnityEngine.UI.Text placeholder;
		public ListView listView;

		/// <summary>
		/// FilterList does nothing unless both flags are true.
		/// </summary>
		private bool _hasFriends;
		private bool _hasInvitableFriends;

		/// <summary>
		/// Friends currently chosen; its count drives the send button's label and whether it can be
		/// pressed.
		/// </summary>
		private List<FacebookFriendData> _selectedItems = new List<FacebookFriendData>();

		/// <summary>
		/// Source for FilterList, which reads each entry as FacebookFriendData.
		/// </summary>
		private List<object> _friendList = new List<object>();

		protected override void Start ()
		{
			base.Start ();
			listView.onObjectSelected += OnItemSelected;
			inputField.onValueChanged.AddListener(FilterList);
			exitButton.onClick.AddListener(OnExit);
			sendInvites.onClick.AddListener(OnSendInvites);
			selectAll.onClick.AddListener(OnSelectAll);

			selectAll.text = Game.instance.text.GetText("social_select_all");
			// The label starts at a count of 0 and the button stays disabled until a friend is
			// selected.
			sendInvites.text = string.Format(Game.instance.text.GetText("social_send"), 0);
			sendInvites.interactable = false;

			placeholder.text = Game.instance.text.GetText("social_search_friends");
		}

		protected override void OnDestroy() {
			base.OnDestroy ();
			listView.onObjectSelected -= OnItemSelected;
			inputField.onValueChanged.RemoveListener(FilterList);
			exitButton.onClick.RemoveListener(OnExit);
			sendInvites.onClick.RemoveListener(OnSendInvites);
			selectAll.onClick.RemoveListener(OnSelectAll);
		}

		private void OnItemSelected() {
			FacebookFriendData friendData = ((CityFacebookFriendControl.Info)listView.SelectedObject).friendData;
			// Selecting a friend again removes them, and because not everyone is chosen any more,
			// Select All is enabled again.
			if(!_selectedItems.Contains(friendData)) {
				_selectedItems.Add(friendData);
			} else {
				_selectedItems.Remove(friendData);
				selectAll.interactable = true;
			}

			sendInvites.text = string.Format(Game.instance.text.GetText("social_send"), _selectedItems.Count);
			sendInvites.interactable = _selectedItems.Count > 0;
		}

		private void FilterList(string value)
		{
			if(!_hasFriends || !_hasInvitableFriends) {
				return;
			}			

			// All rows are cleared and rebuilt with new Info objects.
			listView.DeleteAll();

			// Reads the field's text rather than the value parameter, lowercased to match nameLC.
			string search = inputField.text.ToLower();

			int i = 0;
			foreach(FacebookFriendData f in _friendList) {
				// An empty search matches every friend, since every string contains the empty
				// string.
				if(f.nameLC.Contains(search)) {
					// i counts only matching friends, so if the second friend is filtered out the
					// third gets index 1, keeping the light and dark shading alternating.
					listView.AddItem(new CityFacebookFriendControl.Info(f, i));
					i++;
				}
			}
		}

		private void OnSendInvites() {
		}

		private void OnSelectAll() {
			foreach(CityFacebookFriendControl.Info info in listView.Items) {
				// Rows not yet selected are first made the list's selected object; already
				// selected rows only get the flag and a redraw.
				if(!info.isSelected)
				{
					listView.SelectedObject = info;
				}
				info.isSelected = true;
				// Passes each row's forceUpdate to Utils.Fire so the row subscribed in Start can
				// redraw its checkmark.
				Utils.Fire(info.forceUpdate);
			}
			// Stays disabled until a row is deselected in OnItemSelected.
			selectAll.interactable = false;
		}

		private void OnExit() {
			WindowManager.instance.RemovePopupWindow();
		}
	}
}
