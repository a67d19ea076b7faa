/*
 * Carries a list of candidate cities from the server. Execute changes no user state and only
 * returns the base result.
 */
using System.Collections.Generic;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class GetCitiesEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="candidates")]
        public List<object> candidates;
        
        public GetCitiesEvent(): base()
        {
        }
        public override NetworkEventExecuteResult Execute()
        {
            return base.Execute();
        }
    }
}
