/*
 * Receives a list of chest content entries from the server. Execute stores nothing on the user and
 * only returns the base result.
 */
using System.Collections.Generic;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class GetChestChancesEvent: NetworkEvent
    {
         [NetworkEventAttribute(Alias="content")]
        public List<object> content;
        
        public GetChestChancesEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            return base.Execute();
        }
    }
}
