/*
 * Converts the server's notification list with City.MergeNotifications. The returned list is
 * appended to the user's city notifications, and each of its entries is also sent to chat.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateNotificationsEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("notifications")]
		public List<object> notifications;
		
		public override NetworkEventExecuteResult Execute()
		{
			List<CityNotification> localNotifs = City.MergeNotifications(notifications);

			Game.instance.user.City.notifications.AddRange(localNotifs);

			foreach(CityNotification notification in localNotifs)
			{
				Game.instance.chat.SendNotification(notification);
			}

			return base.Execute ();
		}
	}
}
