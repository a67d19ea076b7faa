/*
 * Maps the payload's top list into topInvestors. Execute returns Stop directly instead of the base
 * result.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class GetTopInvestors : NetworkEvent
	{
        [NetworkEventAttribute(Alias = "top")]
        public List<object> topInvestors;

		public GetTopInvestors() : base()
		{
		}

        public override NetworkEventExecuteResult Execute()
        {
            return NetworkEventExecuteResult.Stop;
        }
	}
}
