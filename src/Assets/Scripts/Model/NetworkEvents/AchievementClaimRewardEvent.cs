/*
 * Handles a server reply for one achievement: Execute finds the user's achievement by uid,
 * refreshes it from the event payload, and returns Stop.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class AchievementClaimRewardEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="uid")]
        public string uid;

        public AchievementClaimRewardEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            Game.instance.user.FindAchievementByUid(uid).UpdateFrom(data);

            return NetworkEventExecuteResult.Stop;
        }
    }
}
