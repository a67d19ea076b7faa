/*
 * Stores the server's vote string on the user through Set, then runs the base handling.
 */
namespace Bellanor
{
	[NetworkEventMetaData()]
	public class VoteUpdateEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("vote")]
		public string vote;

		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.vote.Set(vote);
			return base.Execute();
		}

	}
}
