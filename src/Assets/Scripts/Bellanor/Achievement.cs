/*
 * A server-synced achievement record holding its uid and claimed flag. The data property looks up
 * the definition by uid on every read.
 */
namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Achievement : NetworkObject
	{
		public const string UNLOCK_WORKER = "worker";
		public const string UNLOCK_HERO = "hero";

		[NetworkObjectAttributeAlias("uid")]     public string uid;
		[NetworkObjectAttributeAlias("claimed")] public bool claimed;

		public AchievementData data
		{
			get { return Game.instance.data.FindAchievement(uid); }
		}
	}
}
