/*
 * Carries one trade item dictionary from the payload. Execute changes no user state and returns
 * the base result.
 */
using System.Collections.Generic;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class GetTradeItemEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="item")]
        public Dictionary<string, object> item;
        
        public GetTradeItemEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            return base.Execute();
        }
    }
}
