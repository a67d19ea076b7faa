/*
 * Upserts one adventure status. Execute looks it up by uid and updates it in place from the
 * payload when found. Otherwise it builds a new AdventureStatus, fills it from the payload and
 * adds it to the user's list.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class AdventureStatusUpdateEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="uid")]
        public string uid;

        public AdventureStatusUpdateEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            var status = Game.instance.user.FindAdventureStatusByUid(uid);

            if(status != null)
            {
                status.UpdateFrom(data);
            }
            else
            {
                status = new AdventureStatus();
                status.UpdateFrom(data);

                Game.instance.user.AdventureStatuses.Add(status);

            }
            return base.Execute();
        }
    }
}
