/*
 * Updates the user's Bulk object in place from the event's full data payload.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class UpdateBulkEvent : NetworkEvent
	{

		public UpdateBulkEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.Bulk.UpdateFrom(data);
			return base.Execute();
		}
	}
}
