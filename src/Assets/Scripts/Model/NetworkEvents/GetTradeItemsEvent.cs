/*
 * Carries a list of trade items from the payload. Execute changes no user state and returns the
 * base result.
 */
using System.Collections.Generic;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class GetTradeItemsEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="items")]
        public List<object> items;
        
        public GetTradeItemsEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            return base.Execute();
        }
    }
}
