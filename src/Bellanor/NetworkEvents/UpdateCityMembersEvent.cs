/*
 * Passes the server's "members" list to the current city's member collection, then runs the base
 * handling.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateCityMembersEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("members")]
		public List<object> members;

		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.City.members.UpdateFrom(members);
			return base.Execute();
		}
	}
}
