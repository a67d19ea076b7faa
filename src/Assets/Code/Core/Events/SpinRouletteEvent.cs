/*
 * Receives a roulette spin result as type, uid, quantity and quality. Execute changes no state
 * itself and returns Stop directly instead of the base result.
 */
namespace Bellanor
{
	[NetworkEventMetaData]
	public class SpinRouletteEvent : NetworkEvent
	{
        [NetworkEventAttributeAlias("type")]
		public string type;

		[NetworkEventAttributeAlias("uid")]
		public string uid;

		[NetworkEventAttributeAlias("qty")]
		public long quantity;
		
		[NetworkEventAttributeAlias("qual")]
		public long quality;
		
		public SpinRouletteEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
            return NetworkEventExecuteResult.Stop;
		}
	}
}
