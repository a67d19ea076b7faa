/*
 * Maps error and result strings from the payload. Without its own Execute, the base behavior
 * applies.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class GetLinkInfoResultEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="error")]
        public string error;
        [NetworkEventAttribute(Alias="result")]
        public string result;
        
        public GetLinkInfoResultEvent(): base()
        {
        }
    }
}
