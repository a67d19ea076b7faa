/*
 * Writes the received tutInv value into the user's TutorialInvest and returns Stop directly
 * instead of the base result.
 */
namespace Bellanor
{
	[NetworkEventMetaData]
	public class TutorialInvestEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("tutInv")]
		public long tutInv;

		public TutorialInvestEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.TutorialInvest.value = tutInv;
			return NetworkEventExecuteResult.Stop;
        }
    }
}
