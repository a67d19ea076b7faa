/*
 * Chat event with no fields of its own. Execute only returns the base result.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class ChatEvent: NetworkEvent
    {
        public ChatEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            return base.Execute();
        }
    }
}
