/*
 * City investment event with no fields. Execute only returns the base result.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class CityInvestmentEvent: NetworkEvent
    {

        public CityInvestmentEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {   
            return base.Execute();
        }
    }
}
