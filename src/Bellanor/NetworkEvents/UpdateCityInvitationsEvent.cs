/*
 * Passes the server's "invitations" list to the user's invitation collection, then continues with
 * the base NetworkEvent handling.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateCityInvitationsEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("invitations")]
		public List<object> invitations;

		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.invitations.UpdateFrom(invitations);
			return base.Execute();
		}
	}
}
