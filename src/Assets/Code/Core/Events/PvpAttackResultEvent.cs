/*
 * Receives a PvP attack result as a list of events. Execute only returns the base NetworkEvent
 * result.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class PvpAttackResultEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("events")]
		public List<object> events;

		public PvpAttackResultEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
            return base.Execute();
		}
	}
}
