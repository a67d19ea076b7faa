/*
 * Tracks a player's progress through one adventure: its uid, the boss stage reached and the clear
 * count. Combined with adventure data and global constants, it derives the clear threshold for the
 * next boss, whether a boss fight is allowed, and the difficulty multipliers. Stages run from boss
 * 0 to 5.
 */
using UnityEngine;

namespace Bellanor {
	[NetworkObjectMetaData]
	public class AdventureStatus : NetworkObject {
		// ---------------------------------------
		//	Network Attributes
		// ---------------------------------------
		[NetworkObjectAttributeAlias("uid")]	public Field<string> uid;
		[NetworkObjectAttributeAlias("boss")]	public Field<long> boss;
		[NetworkObjectAttributeAlias("clears")]	public Field<long> clears;
		[NetworkObjectAttributeAlias("last")]	public Field<long> last;
		// ---------------------------------------

		private AdventureData _advData;
		/// <summary>
		/// The lookup by uid runs on first access and is then cached, so a later change to uid is
		/// not picked up here.
		/// </summary>
		public AdventureData adventureData {
			get {
				if (_advData == null) {
					_advData = Game.instance.data.FindAdventure(uid);
				}
				return _advData;
			}
		}

		/// <summary>
		/// Unlike adventureData, this is looked up again on every access, keyed by uid and the
		/// current boss.
		/// </summary>
		public AdventureRewardData rewardData {
			get {
				return Game.instance.data.FindAdventureRewardData(uid, boss);
			}
		}

		/// <value><c>true</c> if this instance is completed; otherwise, <c>false</c>.</value>
		public bool isCompleted {
			get {
				// For example, boss 4 gives 5 > 5, so not completed. Boss 5 gives 6 > 5, so
				// completed.
				return (boss + 1) > 5;
			}
		}

		/// <summary>
		/// 이곳에서 부터 보스.
		/// </summary>
		public int threshold {
			// The next level is boss + 1. Boss 0 maps to ex1 and boss 4 maps to ex5. Boss 5 or
			// above returns -1.
			get {
				long currentLevel = boss + 1;
				if (currentLevel == 1)
					return adventureData.ex1;
				if (currentLevel == 2)
					return adventureData.ex2;
				if (currentLevel == 3)
					return adventureData.ex3;
				if (currentLevel == 4)
					return adventureData.ex4;
				if (currentLevel == 5)
					return adventureData.ex5;
				
				return -1;
			}
		}

		public bool canBattleBoss {
			get {
				// With no "<uid>_max_boss" modifier on the user, boss fights for this adventure
				// are never allowed.
				if (!Game.instance.user.Modifier.value.ContainsKey(adventureData.uid + "_max_boss"))
					return false;
				// cap reached
				if (isCompleted)
					return false;
				// didn't reach level to battle boss
				if (clears < threshold)
					return false;

				// already defeated level 2, now challenge 3
				if ((long)Game.instance.user.Modifier.value[adventureData.uid + "_max_boss"] < boss)
					return false;

				// The modifier value must be at least boss. For example, with max 2, boss 2 passes
				// but boss 3 does not.
				return true;
			}
		}

		/// <summary>
		/// For boss fights, levels 1 to 5 map to boss1Mult through boss5Mult. For exploring, boss 0
		/// gives 1.0 and boss 1 to 5 map to explore1Mult through explore5Mult. For example, a boss
		/// fight at boss 5 falls through to -1.
		/// </summary>
		public float GetDifficultyMultiplier(bool isBoss) {
			if (isBoss) {
				long currentLevel = boss + 1;
				if (currentLevel == 1)
					return Game.instance.data.Constants.boss1Mult;
				if (currentLevel == 2)
					return Game.instance.data.Constants.boss2Mult;
				if (currentLevel == 3)
					return Game.instance.data.Constants.boss3Mult;
				if (currentLevel == 4)
					return Game.instance.data.Constants.boss4Mult;
				if (currentLevel == 5)
					return Game.instance.data.Constants.boss5Mult;
			}
			else {
				if (boss == 0) {
					return 1.0f;
				}
				if (boss == 1) {
					return Game.instance.data.Constants.explore1Mult;
				}
				if (boss == 2) {
					return Game.instance.data.Constants.explore2Mult;
				}
				if (boss == 3) {
					return Game.instance.data.Constants.explore3Mult;
				}
				if (boss == 4) {
					return Game.instance.data.Constants.explore4Mult;
				}
				if (boss == 5) {
					return Game.instance.data.Constants.explore5Mult;
				}
			}
			return -1.0f;
		}

		/// <summary>
		/// Static helper that always fetches the reward data for boss stage 0 of the given
		/// adventure.
		/// </summary>
		public static AdventureRewardData GetRewardData(string uid) {
			return Game.instance.data.FindAdventureRewardData(uid, 0);
		}
	}
}
