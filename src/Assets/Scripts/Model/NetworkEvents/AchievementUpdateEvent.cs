/*
 * Refreshes the user's achievement statistics from the payload. Any exception during the update is
 * discarded, so base.Execute still runs.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class AchievementUpdateEvent: NetworkEvent
    {
        public AchievementUpdateEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            try
            {
                Game.instance.user.AchievementStats.UpdateFrom(data);
            }
            catch
            {
            }
            return base.Execute();
        }
    }
}
