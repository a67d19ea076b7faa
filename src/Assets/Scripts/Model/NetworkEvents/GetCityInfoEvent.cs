/*
 * City info event without fields of its own. Execute only returns the base result.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class GetCityInfoEvent: NetworkEvent
    {
        
        public GetCityInfoEvent(): base()
        {
        }
        public override NetworkEventExecuteResult Execute()
        {   
            return base.Execute();
        }
    }
}
