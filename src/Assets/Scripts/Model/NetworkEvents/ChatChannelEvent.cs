/*
 * Network event carrying a channel type and pop value from the server. Execute applies neither
 * itself and returns the base result.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class ChatChannelEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="type")]
        public long type;

        [NetworkEventAttribute(Alias="pop")]
        public long pop;

        public ChatChannelEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            return base.Execute();
        }

    }
}
