/*
 * Stores the new PvP rating on the user and keeps this whole event as PvPUnseenChanges, so elo,
 * wins, losses and delta stay readable. Execute returns Stop directly.
 */
namespace Bellanor
{
	[NetworkEventMetaData]
	public class PvpEloChangeEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("elo")]
		public long elo;

		[NetworkEventAttributeAlias("wins")]
		public long wins;

		[NetworkEventAttributeAlias("losses")]
		public long losses;

		[NetworkEventAttributeAlias("delta")]
		public long delta;

		public PvpEloChangeEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.PvPElo.Set(elo);
			Game.instance.user.PvPUnseenChanges = this;

            return NetworkEventExecuteResult.Stop;
		}
	}
}
