/*
 * Holds one employee slot from the network (index, worker uid, lock state, end times); `Worker`
 * resolves the uid against the current shop user on every read.
 */
namespace Bellanor
{
    [NetworkObjectMetaData]
    public class Employee : NetworkObject
    {
        [NetworkObjectAttributeAlias("index")]
        public long Index;

        [NetworkObjectAttributeAlias("uid")]
        public Field<string> Uid;

        [NetworkObjectAttributeAlias("locked")]
        public Field<bool> Locked;

        [NetworkObjectAttributeAlias("endsAt")]
        public Field<long> EndsAt;

        [NetworkObjectAttributeAlias("secondsEndIn")]
        public FieldTime LocalEndsAt;

        public Worker Worker
        {
            get
            {
                // Nothing is cached, so hold the result when using it inside loops.
                return Game.instance.currentShopUser.FindWorkerByUid(Uid.value);
            }
        }
    }
}
