/*
 * Looks up the local worker by the "uid" entry of the server's worker dictionary and applies that
 * dictionary to it. An unknown uid is ignored.
 */
using System.Collections.Generic;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class WorkerLevelUpEvent : SequentialNetworkEvent
    {
        [NetworkEventAttributeAlias("worker")]
        public Dictionary<string, object> worker;
        
        public override NetworkEventExecuteResult Execute()
        {
            Worker worker = Game.instance.user.FindWorkerByUid(this.worker["uid"] as string);
            if (worker != null)
            {
                worker.UpdateFrom(this.worker);
            }
            // Returns Stop rather than the base result.
            return NetworkEventExecuteResult.Stop;
        }
    }
}
