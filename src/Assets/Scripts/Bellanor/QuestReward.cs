/*
 * Network-synced reward entry: reward type, uid, quality, amount and a selected flag, each stored
 * under a short alias.
 */
using System;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class QuestReward : NetworkObject
	{

		[NetworkObjectAttributeAlias("t")]
		public String type;

		[NetworkObjectAttributeAlias("u")]
		public String rewardUid;

		[NetworkObjectAttributeAlias("q")]
		public Int64 rewardQuality;

		[NetworkObjectAttributeAlias("a")]
		public Int64 amount;

		[NetworkObjectAttributeAlias("s")]
		public Boolean selected;
	}
}
