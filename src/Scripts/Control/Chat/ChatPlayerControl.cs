/*
 * Renders one row of the chat list from the Chat.Broadcast held in the inherited data, either as a
 * city notification or as a plain message. It picks the name colour material, level text and icon,
 * the mayor icon, online shading, and a legacy-font fallback for text detected as Asian. Start
 * wires the three buttons and subscribes UpdateTimeStamp to the static updateTime action, and
 * OnDestroy undoes both, so invoking updateTime refreshes the relative time on every live row. The
 * static current field tracks the row whose options panel is open. The profile button sends a
 * server user-info request, and the report button opens a popup whose result disables the button.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Linq;

namespace Bellanor 
{
	public class ChatPlayerControl : ObjectControl 
	{
		/// <summary>
		/// Last row the player clicked, shared by all rows so that opening one row's options panel
		/// closes the previously open one.
		/// </summary>
		public static ChatPlayerControl current;

		/// <summary>
		/// Each row adds itself in Start and removes itself in OnDestroy, so one invocation
		/// re-formats the timestamp on every existing row.
		/// </summary>
		public static Action updateTime;

		public TextMeshProControl playerName;
        public TextMeshProControl playerLevel;
		public Shadow playerLevelShadow;
        public ImageLoader levelIcon;
		public Image mayorIcon;

		public TMPro.TextMeshProUGUI timestamp;
		public TMPro.TextMeshProUGUI text;

		public Text asianFallbackText;
		public Text asianFallbackName;

		public ButtonController selectionButton;
        public RectTransform optionsPanel;
		public ButtonController profileButton;
		public ButtonController reportButton;
        public ButtonControllerCurrencyConfirm reportConfirm;

		public Image background;
		public Color evenColor;
		public Color oddColor;
		public Material desaturate;

		/// <summary>
		/// Open/closed state of this row's options panel; another row's OnSelection can reset it to
		/// false.
		/// </summary>
		private bool _isSelected;

        private ChatReportPopupControl _reportPopup;

        /// <summary>
        /// Row position in the list, used here only to alternate the background colour.
        /// </summary>
        public int index { get; set; }

		protected override void Start() {
			base.Start();
			selectionButton.onClick.AddListener(OnSelection);
			profileButton.onClick.AddListener(OnProfile);
			reportButton.onClick.AddListener(OnReport);

			profileButton.text = Game.instance.text.GetText("chat_confirm_profile");
			reportButton.text = Game.instance.text.GetText("chat_confirm_report");

			updateTime += UpdateTimeStamp;
		}

		protected override void OnDestroy() {
			base.OnDestroy();
			selectionButton.onClick.RemoveListener(OnSelection);
			profileButton.onClick.RemoveListener(OnProfile);
			reportButton.onClick.RemoveListener(OnReport);

			// Without this removal the static delegate would keep calling UpdateTimeStamp on a
			// destroyed row.
			updateTime -= UpdateTimeStamp;
		}

		/// <summary>
		/// Null when data is not a Chat.Broadcast; OnUpdateUI checks for that before reading
		/// anything else.
		/// </summary>
		Chat.Broadcast broadcast {
			get { return data as Chat.Broadcast; }
		}

		/// <summary>
		/// Non-null only when the broadcast payload is a CityNotification; this splits both
		/// OnUpdateUI and UpdateTimeStamp into a notification branch and a message branch.
		/// </summary>
		CityNotification cityNotification {
			get {
				return broadcast.data is CityNotification ? broadcast.data as CityNotification : null;
			}
		}

		protected override void OnUpdateUI() {
			if (broadcast != null) {
				bool isOnline = false;
				bool isAdmin = false;
				long pvpRank = broadcast.pvpRank;

				// Example: index 3 gives 3 % 2 == 1, so the row uses oddColor.
				background.color = index % 2 == 0 ? evenColor : oddColor;
				// Hidden first; each branch turns it back on only when the sender is the city
				// mayor.
				mayorIcon.gameObject.SetActive(false);

				if (cityNotification != null) {
					// Builds formatedNotification, which is read below.
					cityNotification.FormatNotification(false);
					string name;

					// Building notifications show initName whole; otherwise it is cut before the
					// first '#', so "anna#12" becomes "anna".
					if (cityNotification.building != null) {
						name = cityNotification.initName;
					} else {
						name = cityNotification.initName.Substring(0, cityNotification.initName.IndexOf('#'));
					}

					// For city notifications the name and the message switch to the fallback Text
					// fields together, based only on the name.
					if (Game.instance.IsAsianLanguage(name)) {
						playerName.gameObject.SetActive(false);
						text.gameObject.SetActive(false);

						asianFallbackName.gameObject.SetActive(true);
						asianFallbackText.gameObject.SetActive(true);

						asianFallbackName.font = Game.instance.asianFont;
						asianFallbackText.font = Game.instance.asianFont;

						asianFallbackName.text = name;
						asianFallbackText.text = cityNotification.formatedNotification;
					}
					else {
						playerName.gameObject.SetActive(true);
						text.gameObject.SetActive(true);

						asianFallbackName.gameObject.SetActive(false);
						asianFallbackText.gameObject.SetActive(false);

						playerName.text = name;
						text.text = cityNotification.formatedNotification;
					}

					// The notification name is lowercased before it is compared with the user's
					// name. The level prefix is the epic tag when pvpRank is above
					// pvpNoIconRanking and at most pvpEpicRanking, otherwise the normal tag. Your
					// own row shows your current level.
					if ((string) Game.instance.user.PlayerName == cityNotification.name.ToLower()) {
						playerName.SetMaterial("self");
                        playerLevel.text = string.Format("{0}{1}",
                            pvpRank > Game.instance.data.Constants.pvpNoIconRanking && pvpRank <= Game.instance.data.Constants.pvpEpicRanking ? StylesUtils.MATERIAL_LEVEL_EPIC : StylesUtils.MATERIAL_LEVEL_NORMAL,
                            Utils.FormatNumber((long)Game.instance.user.Level, ','));						
					} else {
						playerName.SetMaterial("city");
						// Other players' levels come from the city roster looked up by lowercased
						// name, and a missing member shows "0".
						CityMember member = Game.instance.user.City.members.SingleOrDefault(x => x.playername == cityNotification.name.ToLower());
                        playerLevel.text = string.Format("{0}{1}",
                            pvpRank > Game.instance.data.Constants.pvpNoIconRanking && pvpRank <= Game.instance.data.Constants.pvpEpicRanking ? StylesUtils.MATERIAL_LEVEL_EPIC : StylesUtils.MATERIAL_LEVEL_NORMAL,
                            member != null ? Utils.FormatNumber(member.level, ',') : "0"
						);
					}
					

					mayorIcon.gameObject.SetActive(Game.instance.user.City.mayorPlayerName == cityNotification.name.ToLower());
					// The row counts as online unless the city lists the name as offline; your own
					// name always counts as online.
					isOnline = !Game.instance.user.City.isOffline(cityNotification.name.ToLower()) ||
						(string)Game.instance.user.PlayerName == cityNotification.name.ToLower();

				} else {
					// Plain messages decide the name and the body separately. An Asian-script
					// message from a Latin-named sender uses TextMeshPro for the name and the
					// fallback Text for the body.
					if (Game.instance.IsAsianLanguage(broadcast.senderName)) {
						playerName.gameObject.SetActive(false);

						asianFallbackName.gameObject.SetActive(true);
						asianFallbackName.font = Game.instance.asianFont;
						asianFallbackName.text = broadcast.senderName.Substring(0, broadcast.senderName.IndexOf('#'));

					}
					else {
						playerName.gameObject.SetActive(true);
						asianFallbackName.gameObject.SetActive(false);
						
						playerName.text = broadcast.senderName.Substring(0, broadcast.senderName.IndexOf('#'));
					}

					if (Game.instance.IsAsianLanguage(broadcast.text)) {
						text.gameObject.SetActive(false);

						asianFallbackText.gameObject.SetActive(true);
						asianFallbackText.font = Game.instance.asianFont;
						asianFallbackText.text = broadcast.text;
					}
					else {
						text.gameObject.SetActive(true);
						asianFallbackText.gameObject.SetActive(false);

						text.text = broadcast.text;
					}
					
					// The checks run in order: own id first, then an empty senderId, which marks
					// an admin row with the "admin" material and a level of "*". After that come
					// members of the same city, then everyone else.
					if (Game.instance.user.Id == broadcast.senderId) {
						playerName.SetMaterial("self");
					} else if (string.IsNullOrEmpty(broadcast.senderId)) {
						isAdmin = true;
						playerName.SetMaterial("admin");
						playerLevel.text = "*";
					} else if (Game.instance.user.City.id == broadcast.cityId) {
						playerName.SetMaterial("city");
						CityMember member = Game.instance.user.City.GetMemberFromId(broadcast.senderId);
					}
					else {
						playerName.SetMaterial("normal");
					}

					// Non-admins get the rank icon and a level; your own messages show your
					// current level rather than the level stored in the broadcast. Admin rows load
					// the rank-0 icon.
					if (!isAdmin) {
                        levelIcon.LoadAsync(Game.instance.data.GetLevelIconName(pvpRank));
                        playerLevel.text = string.Format("{0}{1}",
                            pvpRank > Game.instance.data.Constants.pvpNoIconRanking && pvpRank <= Game.instance.data.Constants.pvpEpicRanking ? StylesUtils.MATERIAL_LEVEL_EPIC : StylesUtils.MATERIAL_LEVEL_NORMAL,
                            Utils.FormatNumber(broadcast.senderId == Game.instance.user.Id ? (long)Game.instance.user.Level : broadcast.level, ',')
                        );
					} else {
                        levelIcon.LoadAsync(Game.instance.data.GetLevelIconName(0));
                    }

					mayorIcon.gameObject.SetActive(Game.instance.user.City.mayorId == broadcast.senderId);
					// World-channel messages always count as online. Otherwise the sender must not
					// be listed offline in the city, or must be the user.
					isOnline = broadcast.targetType == BellanorPackets.Broadcast.TargetType.WORLD || !Game.instance.user.City.isOffline(broadcast.senderId) ||
						(string)Game.instance.user.PlayerName == broadcast.senderName.ToLower();
				}

				// The second argument is true when pvpRank is in (pvpNoIconRanking,
				// pvpEpicRanking]. Example: with bounds of 0 and 100, rank 50 is epic, while ranks
				// 0 and 150 are not.
				UpdateStatus(isOnline || isAdmin, pvpRank > Game.instance.data.Constants.pvpNoIconRanking && !(pvpRank > Game.instance.data.Constants.pvpEpicRanking));
				UpdateTimeStamp();
			}
		}

		/// <summary>
		/// Online rows keep the shadow and the icon's own material, with "epic" or "online" on the
		/// level. Offline rows drop the shadow, desaturate the icon and use "offline".
		/// </summary>
		private void UpdateStatus(bool isOnline, bool isPvpEpic) {
            playerLevelShadow.enabled = isOnline;

			if (isOnline) {
				levelIcon.SetMaterial(null);
				playerLevel.SetMaterial(isPvpEpic ? "epic" : "online");
			} else {
				levelIcon.SetMaterial(desaturate);
				playerLevel.SetMaterial("offline");
			}
		}

		/// <summary>
		/// City notifications take their time from score and plain messages from time. Both are
		/// read as Unix time, converted to local time and shown as time ago.
		/// </summary>
		private void UpdateTimeStamp() {
			if (cityNotification != null) {
				timestamp.text = Utils.FormatTimeAgo(Utils.FromUnixTime(cityNotification.score).ToLocalTime());
			} else if (broadcast != null) {
				timestamp.text = Utils.FormatTimeAgo(Utils.FromUnixTime(broadcast.time).ToLocalTime());
			}
		}

		/// <summary>
		/// Clicks do nothing when senderId is null or is the user's own id. Clicking another row
		/// closes the previous panel first, and clicking the same row again toggles it. Report is
		/// disabled if the sender is already in chat.reportedPlayers.
		/// </summary>
		private void OnSelection() {
			if (broadcast.senderId != null && broadcast.senderId != Game.instance.user.Id) {
				if (current != this && current != null) {
					current._isSelected = false;
					current.optionsPanel.gameObject.SetActive(false);
				}

				current = this;

				_isSelected = !_isSelected;
				optionsPanel.gameObject.SetActive(_isSelected);

				if (_isSelected) {
					reportButton.interactable = !Game.instance.chat.reportedPlayers.ContainsKey(broadcast.senderId);
					profileButton.interactable = true;
				}
			}
		}

		private void OnProfile() {
			// request the detailed info on a specific player
			string playerName = broadcast.senderName.ToLower();
			// The request is skipped for an empty name or your own name, but the chat view is
			// exited in either case.
			if (!string.IsNullOrEmpty(playerName) && Game.instance.user.PlayerName.value != playerName) {
				Game.instance.serverEventDispatcher.AddListener<GetUserInfoEvent>(OnUserInfoEvent);
				Game.instance.ServerSend("command", "GetUserInfo", "playername", playerName);
			}

            ViewChat viewChat = Game.instance.views.GetView<ViewChat>();
            if (viewChat != null) {
                viewChat.chatControl.OnExit();
            }
		}

		/// <summary>
		/// The listener is removed first, so each request handles one response. An empty id opens
		/// nothing. Otherwise the data goes into a new WorldMember, which is shown in a ViewDetail.
		/// </summary>
		private void OnUserInfoEvent(object sender, NetworkEventDispatcher.EventArgs e) {
			Game.instance.serverEventDispatcher.RemoveListener<GetUserInfoEvent>(OnUserInfoEvent);

			GetUserInfoEvent evt = e.evt as GetUserInfoEvent;
			if (!string.IsNullOrEmpty(evt.id)) {
				WorldMember wm = new WorldMember();
				wm.id = evt.id;
				wm.UpdateFrom(evt.data);

				ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
				view.shopkeeper = wm;
				view.ViewShow();
			}
		}

        /// <summary>
        /// The popup is cloned from the shared prefab, given this row's broadcast and shown as a
        /// system popup. Its onClose reports whether a report was sent.
        /// </summary>
        private void OnReport() {
            _reportPopup = Clone(WindowManager.instance.PopupsControls.chatReportPopupPrefab);
            _reportPopup.broadcast = broadcast;
            _reportPopup.onClose += OnPopupClose;
            WindowManager.instance.SetSystemPopupWindow(_reportPopup, true, false);
        }

        /// <summary>
        /// The handler unsubscribes on close. A completed report disables this row's report button.
        /// </summary>
        private void OnPopupClose(bool reported) {
            _reportPopup.onClose -= OnPopupClose;

            if (reportButton != null) {
                reportButton.interactable = !reported;
            }
        }
	}
}
