/*
 * Holds a player's PvE progress in a city, with one claimed bit for each reward tier from 0 to
 * rewardMax - 1.
 */
namespace Bellanor
{
	[NetworkObjectMetaData]
	public class CityPveMember : NetworkObject
	{
		[NetworkObjectAttributeAlias("id")]        public string id;
		[NetworkObjectAttributeAlias("items")]     public Field<long> itemsGathered;
		[NetworkObjectAttributeAlias("rewardMax")] public long rewardMax;
		// bit i set: the reward of tier i was claimed
		[NetworkObjectAttributeAlias("claimed")]   public Field<long> claimed;

		public bool IsRewardClaimed(int index)
		{
			// Example: claimed 5 (binary 101) marks tiers 0 and 2 as claimed; index 1 tests mask 2
			// and gives false.
			return (claimed & (1L << index)) != 0;
		}

		public void SetRewardClaimed(int index)
		{
			claimed.Set(claimed | (1L << index));
		}

		public bool hasUnclaimedRewards
		{
			get
			{
				for (int i = 0; i < rewardMax; i++)
				{
					if (!IsRewardClaimed(i))
						return true;
				}
				return false;
			}
		}
	}
}
