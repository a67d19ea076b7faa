/*
 * Fills the login notifications panel from a Queue<Chat.Broadcast> stored in data. It clones one
 * LoginNotificationTextControl per broadcast, walking the queue from tail to head, then pads with
 * empty rows until there are seven, keeping the odd/even shading alternating. Start sets the title
 * and shows "no_notifications" when the queue is empty.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using TMPro;

namespace Bellanor 
{
	public class LoginNotificationControl : ObjectControl 
	{
		public TextMeshProUGUI title;
		public TextMeshProUGUI middle;

		public RectTransform content;
		public LoginNotificationTextControl loginNotifTextControlPrefab;

		protected override void Start() {
			base.Start();
			title.text = Game.instance.text.GetText("setting_notifications");
			middle.text = broadcasts.Count == 0 ? Game.instance.text.GetText("no_notifications") : string.Empty;
		}

		private Queue<Chat.Broadcast> broadcasts {
			get { return data as Queue<Chat.Broadcast>; }
		}

		protected override void OnUpdateUI() {
			int count = broadcasts.Count;

			// An empty queue adds no rows at all, not even padding; only the middle message from
			// Start shows.
			if (count == 0) {
				return;
			}

			bool isOdd = true;

			// Walks from the tail of the queue to the head, so the most recently enqueued
			// broadcast is placed first.
			for (int i = broadcasts.Count - 1; i >= 0; i--) {
				LoginNotificationTextControl.NotificationData notifData = new LoginNotificationTextControl.NotificationData(broadcasts.ElementAt(i), LoginNotificationTextControl.UIMode.Promotions, isOdd);
				LoginNotificationTextControl notifControl = Clone(loginNotifTextControlPrefab);
				notifControl.data = notifData;
				notifControl.SetParent(content);
				isOdd = !isOdd;
			}

			//Filling up empty spaces to the 7th location for uniformity
			for (; count < 7; count++) {
				// Null-broadcast padding rows. Example: 3 broadcasts add 4 blank rows, while 7 or
				// more add none.
				LoginNotificationTextControl.NotificationData notifData = new LoginNotificationTextControl.NotificationData(null, LoginNotificationTextControl.UIMode.Promotions, isOdd);
				LoginNotificationTextControl notifControl = Clone(loginNotifTextControlPrefab);
				notifControl.data = notifData;
				notifControl.SetParent(content);
				isOdd = !isOdd;
			}

		}
	}
}
