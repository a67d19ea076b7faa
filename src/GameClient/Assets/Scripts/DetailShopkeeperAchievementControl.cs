using System.Collections.Generic;

namespace Bellanor
{
	/// <summary>
	/// An achievement card in the shopkeeper's achievements tab: the achievement card with its list info under the name the tab uses.
	/// </summary>
	public class DetailShopkeeperAchievementControl : AchievementCardControl
	{
		public class Info : CardInfo
		{
			public Info(AchievementData achievementData, List<AchievementData> unclaimedAchievements)
				: base(achievementData, unclaimedAchievements)
			{
			}
		}
	}
}
