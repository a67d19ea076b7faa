/*
 * Shows short-lived chat notification popups for incoming broadcasts that are either not world
 * chat or have no sender id. It subscribes to Game.instance.chat.onBroadcast in Start through
 * Register and unsubscribes in OnDestroy. It clones one ChatNotificationControl per matching
 * broadcast into notificationContent and keeps them oldest first in a list. Each entry leaves the
 * list through the OnFadedOut callback it was given.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
    public class NotificationsControl : Control
    {
        public RectTransform notificationContent;
        public ChatNotificationControl chatNotificationPrefab;


        public int maxNotification = 4;

        /// <summary>
        /// Live popups, oldest first; entries stay here until they report they have faded out.
        /// </summary>
        private List<ChatNotificationControl> notificationControl = new List<ChatNotificationControl>();

        protected override void Start()
        {
            base.Start();
            Register();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if(Game.instance.chat != null)
                Game.instance.chat.onBroadcast -= OnBroadcast;    
        }

        public void Register() {
            if (Game.instance.chat != null) {
                // Removing before adding keeps repeated Register calls from subscribing twice.
                Game.instance.chat.onBroadcast -= OnBroadcast;
                Game.instance.chat.onBroadcast += OnBroadcast;
            }
        }

        private void OnBroadcast(Chat.Broadcast broadcast)
        {
			// Skips world chat from players; world broadcasts with an empty senderId still pass.
			if (broadcast.targetType != BellanorPackets.Broadcast.TargetType.WORLD || string.IsNullOrEmpty(broadcast.senderId)) 
			{
				// Runs before the new popup is added. Example: 6 entries with maxNotification 4
				// start fading the oldest 2, then the new one makes 7 until the faded ones report
				// back.
				if (notificationControl.Count > maxNotification) 
				{
					foreach (ChatNotificationControl control in notificationControl.GetRange(0, notificationControl.Count - maxNotification)) 
					{
                        control.NotificationFadeOut();
					}
				}

				ChatNotificationControl notification = Clone<ChatNotificationControl>(chatNotificationPrefab, true);
				notification.data = new ChatNotificationControl.NotificationData(broadcast, true, OnFadedOut);
				notification.SetParent(notificationContent);
				this.notificationControl.Add(notification);

                Game.instance.soundManager.PlaySound(eSoundId.eSFX_ChatNotification);

                // The panel is shown only in StateWorkshop and hidden otherwise; the sound plays
                // either way.
                State gameMachineState = Game.instance.gameMachine.state;
                ViewNavigation viewNav = Game.instance.views.GetLayoutView<ViewNavigation>();
                if (gameMachineState is StateWorkshop)
                {
                    viewNav.notificationsControl.gameObject.SetActive(true);
                }
                else {
                    viewNav.notificationsControl.gameObject.SetActive(false);
                }
               
			}

        }

        /// <summary>
        /// Called by a popup once its fade-out ends, so the trim count in OnBroadcast only includes
        /// popups still on screen.
        /// </summary>
        private void OnFadedOut(ChatNotificationControl nControl) {
            notificationControl.Remove(nControl);
		}
	}
}
