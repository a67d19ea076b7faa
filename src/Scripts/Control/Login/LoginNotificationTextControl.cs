/*
 * Draws one row of a notification list from a NotificationData stored in data, which holds the
 * broadcast, the UIMode and the odd/even flag. City notifications show a styled name, the
 * formatted notification text and a time-ago stamp. Plain broadcasts show the sender name and
 * message without a stamp. A null broadcast gives a blank padding row. Init builds the styled name
 * and sets width, fades, background material and dot colour from the mode.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;

namespace Bellanor
{
    public class LoginNotificationTextControl : SelectableObjectControl
    {

		public Material lightMat;
		public Material darkMat;
		public Material lightChatMat;
		public Material darkChatMat;

		public Image background;
		public Image fadeLeft;
		public Image fadeRight;

		public Color lightDot;
		public Color darkDot;
		public Image dot;

		public LayoutElement layout;

		public TextMeshProUGUI text;
		public TextMeshProUGUI timestamp;

        /// <summary>
        /// These three style tags are placed before the name. Which one is used depends on the
        /// notification type and on whether the name belongs to the user.
        /// </summary>
        private string _nameBuildingTag = StylesUtils.MATERIAL_CHAT_USER_BUILDING;
        private string _namePlayerTag = StylesUtils.MATERIAL_CHAT_USER_PLAYER;
        private string _nameOtherUsers = StylesUtils.MATERIAL_CHAT_OTHER_USER;

		/// <summary>
		/// Name wrapped in its style tag and MATERIAL_WOBLACK, built by Init and placed before the
		/// city notification text.
		/// </summary>
		private string _username;

        /// <summary>
        /// Row payload; the broadcast is null for padding rows.
        /// </summary>
        public class NotificationData
        {
            public Chat.Broadcast broadcast;
            public UIMode mode;
            public bool isOdd;

            public NotificationData(Chat.Broadcast broadcast, UIMode mode, bool isOdd = false)
            {
                this.broadcast = broadcast;
                this.mode = mode;
				this.isOdd = isOdd;
            }
        }

		private enum NotificationType { 
			Building,
			Player 
		}

		public enum UIMode { Promotions, Chat }

		/// <summary>
		/// These accessors assume data is a NotificationData.
		/// </summary>
		private bool isOdd {
			get { return (data as NotificationData).isOdd; }
		}

        private Chat.Broadcast broadcast
        {
            get { return (data as NotificationData).broadcast; }
        }

		private UIMode mode 
		{
			get { return (data as NotificationData).mode; }
		}

		protected override void Initialize() 
		{
			base.Initialize();

			text.color = Color.white;
			text.text = string.Empty;
			timestamp.text = string.Empty;
		}

        protected override void OnUpdateUI()
        {
            if (broadcast != null)
            {
				dot.gameObject.SetActive(true);

				if (broadcast.data != null && broadcast.data is CityNotification) 
				{
					CityNotification cityNotif = broadcast.data as CityNotification;
                    timestamp.text = Utils.FormatTimeAgo(Utils.FromUnixTime(cityNotif.score).ToLocalTime());
					cityNotif.FormatNotification(true);

                    string notifText = cityNotif.formatedNotification;

					string name = cityNotif.initName;
					// The name is cut at '#' only when the '#' is at position 1 or later. Example:
					// "bob#7" becomes "bob", but "#7" stays whole.
					int index = name.IndexOf('#');

					if (index >= 0) {
						name = index >= 1 ? name.Substring(0, index) : name;
					}

                    // Passes the untrimmed initName so Init can still match the user by full name.
                    Init(name, cityNotif.notificationType, cityNotif.initName);

					text.text = _username + " " + notifText;
				}
				else 
				{
					// Here a '#' at position 0 yields an empty name. Row text uses this bare name,
					// not _username.
					int index = broadcast.senderName.IndexOf('#');
					string senderName = broadcast.senderName;

					if (index >= 0) {
						senderName = senderName.Substring(0, index);
					}

					Init(senderName, CityNotification.NotificationType.Player);

					text.text = senderName + " " + broadcast.text;
					timestamp.text = string.Empty;
				}
            }
            else
            {

				//when broadcast is null
				_username = string.Empty;
                text.text = string.Empty;
				timestamp.text = string.Empty;

				// Padding rows skip Init, so the background material is chosen here.
				background.material = isOdd ? lightMat : darkMat;
				dot.gameObject.SetActive(false);
            }
        }

		/// <summary>
		/// An empty name leaves _username unchanged. Building notifications take the building tag.
		/// Player and PlayerInvestment notifications get the "notification_you" prefix when name or
		/// initName matches the user, and the player tag when the user matches senderId or
		/// initName. Other types add no tag.
		/// </summary>
		private void Init(string name, CityNotification.NotificationType type, string initName = "") {

			if (!string.IsNullOrEmpty(name)) {

				string userTypeColor = string.Empty;

				switch (type) {

					case CityNotification.NotificationType.Building:
						userTypeColor = _nameBuildingTag;
						break;

					case CityNotification.NotificationType.PlayerInvestment:
					case CityNotification.NotificationType.Player:

						if (name.ToLower() == (string)Game.instance.user.PlayerName || initName.ToLower() == (string)Game.instance.user.PlayerName) {
                            name = string.Format("{0} {1}", Game.instance.text.GetText("notification_you"), name);
						}

						bool isSelf = (string)Game.instance.user.PlayerName == broadcast.senderId || (string)Game.instance.user.PlayerName == initName.ToLower();
						userTypeColor = isSelf ? _namePlayerTag : _nameOtherUsers;
						break;
				}
				_username = userTypeColor + name + StylesUtils.MATERIAL_WOBLACK;
			}

			background.enabled = true;

			// Promotions mode: fades shown, width 505, light/dark materials and light dot. Chat
			// mode: no fades, width 600, chat materials and dark dot.
			if (mode == UIMode.Promotions) {
				fadeLeft.gameObject.SetActive(true);
				fadeRight.gameObject.SetActive(true);

				layout.preferredWidth = 505;

				background.material = isOdd ? lightMat : darkMat;
				dot.color = lightDot;

			} else {
				fadeLeft.gameObject.SetActive(false);
				fadeRight.gameObject.SetActive(false);

				layout.preferredWidth = 600;

				background.material = isOdd ? lightChatMat : darkChatMat;
				dot.color = darkDot;
			}
		}
	}
} 
