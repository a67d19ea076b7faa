/*
 * Passes the whole event data to the user's roulette state and returns Stop rather than the base
 * result.
 */
namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateRouletteEvent : NetworkEvent
	{
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.Roulette.UpdateFrom(data);
			
			return NetworkEventExecuteResult.Stop;
		}
	}
}
