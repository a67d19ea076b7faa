/*
 * Updates the user's shopkeeper in place from the event's full data payload.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	class ShopkeeperUpdateEvent : NetworkEvent
	{
		public ShopkeeperUpdateEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.Shopkeeper.UpdateFrom(data);
			return base.Execute();
		}
	}
}
