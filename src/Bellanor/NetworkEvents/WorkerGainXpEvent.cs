/*
 * Refreshes a local worker from the server's "worker" dictionary, found by its "uid" entry. A
 * worker that is not found is skipped.
 */
using System.Collections.Generic;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class WorkerGainXpEvent : NetworkEvent
    {
        [NetworkEventAttributeAlias("worker")]
        public Dictionary<string, object> worker;
        
        [NetworkEventAttributeAlias("gained")]
        public long gained;
        
		public override NetworkEventExecuteResult Execute()
        {
            // If "uid" is not a string, the as cast gives null.
            Worker worker = Game.instance.user.FindWorkerByUid(this.worker["uid"] as string);
		    if (worker != null)
		    {
		        worker.UpdateFrom(this.worker);
		    }
            return base.Execute();
        }
    }
}
