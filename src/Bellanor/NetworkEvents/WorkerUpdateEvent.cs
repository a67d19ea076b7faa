/*
 * Finds the worker named by the event's uid and updates it from the event data.
 */
namespace Bellanor
{
    [NetworkEventMetaData()]
    public class WorkerUpdateEvent : NetworkEvent
	{      
        [NetworkEventAttributeAlias("uid")]
        public string uid;

        public override NetworkEventExecuteResult Execute()
        {
            Worker worker = Game.instance.user.FindWorkerByUid(uid);
            // The uid must match a known worker, because the result is used without a null check.
            worker.UpdateFrom(data);

			return base.Execute();
        }
    }
}
