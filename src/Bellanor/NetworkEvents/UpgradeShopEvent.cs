/*
 * Sets the user's shop level from the server, logs an analytics event and refreshes every unlocked
 * visitor by its index.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpgradeShopEvent : NetworkEvent
	{

        [NetworkEventAttributeAlias("level")]
        public long level;
        
        [NetworkEventAttributeAlias("unlockedVisitors")]
        public List<object> unlockedVisitors;

		public override NetworkEventExecuteResult Execute()
		{
            Game.instance.user.ShopLevel.value = level;

		    // Logs level + 1, so a level of 2 produces "Shop:LevelUp:3".
		    Analytics.LogEvent(string.Format("{0}:{1}", "Shop:LevelUp", level + 1));

		    // Each entry must be a dictionary with a boxed long "index"; visitors that are not
		    // found are skipped.
		    foreach (Dictionary<string, object> visitorData in unlockedVisitors)
		    {
                Visitor visitor = Game.instance.user.FindVisitorByIndex((long)visitorData["index"]);
                if (visitor != null)
                {
                    visitor.UpdateFrom(visitorData);
                }
		    }

		    // Returns Stop rather than the base result.
		    return NetworkEventExecuteResult.Stop;
		}
	}
}
