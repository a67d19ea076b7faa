/*
 * Delete message event with no fields. Execute only returns the base result.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class DeleteMessageEvent: NetworkEvent
    {
        public DeleteMessageEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            return base.Execute();
        }
    }
}
