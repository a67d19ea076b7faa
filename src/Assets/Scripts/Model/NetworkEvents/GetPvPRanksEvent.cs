/*
 * Carries a list of ranked users from the server. Execute changes no user state and returns the
 * base result.
 */
using System.Collections.Generic;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class GetPvPRanksEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="users")]
        public List<object> users;
        
        public GetPvPRanksEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {  
            return base.Execute();
        }
    }
}
