/*
 * Hands the complete event data to the user's live-ops state, then runs the base handling.
 */
namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateLiveOps : NetworkEvent
	{
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.LiveOps.UpdateFrom(data);
			return base.Execute();
		}
	}
}
