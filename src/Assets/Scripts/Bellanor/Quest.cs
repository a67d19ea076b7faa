/*
 * Network-synced quest slot: type, timing, state, party uids and per-hero status. Static helpers
 * compute xp and scores for adventures, quests and PvE from game data. CompiledPowers folds the
 * party's hero powers into global and per-hero modifiers. Instance members derive instant-finish
 * and extra-loot gem costs and check the party for broken items. Reset clears the run-specific
 * fields within a single callback update.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Quest : NetworkObject
	{

		public const String STORY = "story";
		public const String ADVENTURE = "adventure";
		public const String PVE = "pve";

		public const String QUEST_MEDALS_NOTIFICATION = "quest_medals_notification";
		public const String QUEST_STATE_DONE = "done";
		public const String QUEST_STATE_ACK = "ack";

		public const Int32 MAX_COMPANIONS = 4;

		[NetworkObjectAttributeAlias("index")]
		public Int64 Index;

		[NetworkObjectAttributeAlias("locked")]
		public Field<Boolean> Locked;

		[NetworkObjectAttributeAlias("premium")]
		public Field<Boolean> Premium;

		[NetworkObjectAttributeAlias("uid")]
		public Field<String> Uid;

		[NetworkObjectAttributeAlias("type")]
		public Field<String> Type;

		[NetworkObjectAttributeAlias("begin")]
		public Field<Int64> Begin;

		[NetworkObjectAttributeAlias("end")]
		public Field<Int64> End;

		[NetworkObjectAttributeAlias("boss")]
		public Field<Boolean> IsBoss;

		[NetworkObjectAttributeAlias("difficulty")]
		public Field<Int64> Difficulty;
		
		[NetworkObjectAttributeAlias("secondsCompletedIn")]
		public FieldTime LocalCompleteAt;

		[NetworkObjectAttributeAlias("state")]
		public Field<String> State;


		[NetworkObjectAttributeAlias("party")]
		public FieldList<String> Party;
		
		[NetworkObjectAttributeAlias("status")]
		public FieldList<HeroStatus> Status;

		public void Reset()
		{
			// The field resets sit between BeginUpdate and EndUpdate on the callback context. New
			// resets belong inside that pair. Index, Locked, Premium, Difficulty and
			// LocalCompleteAt are left as they are.
			this.callbackContext.BeginUpdate();
			Type.value = null;
			IsBoss.value = false;
			State.value = null;
			Party.Clear();
			Begin.value = 0;
			End.value = 0;
			Status.Clear();
			this.Uid.value = null;
			this.callbackContext.EndUpdate();
		}

		/// <summary>
		/// Builds one Powers entry per party member in party order, plus one global entry. It then
		/// applies each hero's unlocked powers to the global entry or to matching party members.
		/// </summary>
		public class CompiledPowers
		{
			public Customer.Powers global;
			public List<Customer.Powers> heroes;
			
			public CompiledPowers(List<Customer> party)
			{
				global = new Customer.Powers();
				heroes = new List<Customer.Powers>();
				for( Int32 i=0; i<party.Count; i++ )
				{
					heroes.Add( new Customer.Powers(party[i], false) );
				}
				
				// add data from companions
				for (var i = 0; i < party.Count; i++)
				{
					var hero = party[i];
					// Only powers whose level requirement is at or below the hero's current level
					// take effect.
					foreach (var power in hero.PowersInfo.Where(x => x.levelReq <= hero.Level)) 
					{
						// Leader-only powers count only for the hero at index 0.
						if ((power.power.condition == "leader") && (i > 0)) continue;
									
						if (power.power.target == "hero") 
						{
							// N/A for parties, skip.
						} 
						else if (power.power.target == "global")
						{
							global.AddValue(power.power.modifierField, Convert.ToDouble(power.power.modifierValue));
						} 
						else
						{
							// A power can reach several members. With target "female" in a
							// four-hero party of two women, the value is added only to those two
							// entries. Targets other than gender or class names apply to every
							// member.
							for (Int32 j=0; j<party.Count; j++)
							{
								var jHero = party[j].data;
								if (power.power.target == "male" || power.power.target == "female") {
									if (jHero.gender != power.power.target) continue;
								}
					
								if (power.power.target == "fighter" || power.power.target == "rogue" || power.power.target == "magic") {
									if (jHero.classtype != power.power.target) continue;
								}
					
								heroes[j].AddValue(power.power.modifierField, Convert.ToDouble(power.power.modifierValue));
							}							
						}
					}
				}
			}
		}


		public static Int64 GetAdventureXp(AdventureData adventureData, Boolean isBoss)
		{
			var rewardData = Game.instance.user.FindAdventureRewardData(adventureData.uid);
			var statusData = Game.instance.user.FindAdventureStatusByUid(adventureData.uid);

			var itemData = Game.instance.data.FindItem(rewardData.uid);
			
			// Base xp is the hero-level xp for the reward item's level, times adventureXpFactor
			// raised to half that level (at least 1), with a floor of 1. For level 4, xp 100 and
			// factor 1.1, this gives 100 × 1.1² = 121.
			Single xp = UnityEngine.Mathf.Max(1, Game.instance.data.GetHeroLevel(itemData.level).xp * UnityEngine.Mathf.Pow(
				Game.instance.data.Constants.adventureXpFactor, 
				UnityEngine.Mathf.Max(1, itemData.level / 2f)
			));
			
			// Each combined level point adds difficultyXpMultiplierPerLevel. Item level 4 plus
			// difficulty 1 at 0.05 gives ×1.25, so 121 becomes 151.25.
			xp *= 1f + (itemData.level + adventureData.difficulty) * Game.instance.data.Constants.difficultyXpMultiplierPerLevel;
			// Without a status record for this adventure, the difficulty multiplier defaults to 1.
			xp *= statusData != null ? statusData.GetDifficultyMultiplier( isBoss ) : 1f;
			
			return Utils.roundToNiceNumber(xp);
		}
		
		public static Int64 GetQuestXp(QuestData questData)
		{
			// Same base formula as the adventure xp, but using questXpFactor and the quest's own
			// level, with no difficulty scaling.
			Single xp = UnityEngine.Mathf.Max(1, Game.instance.data.GetHeroLevel(questData.level).xp * UnityEngine.Mathf.Pow(
				Game.instance.data.Constants.questXpFactor, UnityEngine.Mathf.Max(1, questData.level / 2f)
			));
			
			return Utils.roundToNiceNumber(xp);
		}
		
		public static Int64 GetPveXp(PveInfo pveInfo)
		{
			return pveInfo.xp;
		}
		
		public static Int64 GetQuestScore(QuestData questData)
		{
			// Score is simply level plus difficulty, so a level 5 quest at difficulty 2 scores 7.
			return questData.level + questData.difficulty;
		}
		public static Int64 GetAdventureScore(AdventureData adventureData)
		{
			var rewardData = Game.instance.user.FindAdventureRewardData(adventureData.uid);
			return Game.instance.data.FindItem(rewardData.uid).level + adventureData.difficulty;
		}
		
		public static Boolean IsPveLootable(Quest quest)
		{
			var now = Utils.NowUnixTime();
			// The quest must have begun strictly after the city's PvE start, and the current time
			// must still be before the PvE end.
			return quest.Begin > Game.instance.user.City.pveStart && now < Game.instance.user.City.pveEnd;
		}
		
		public Int64 instantGemCost 
		{
			get
			{
				var time = (this.LocalCompleteAt.Get() - DateTime.Now);
				// Remaining seconds are rounded up before the curve lookup, so 90.2 seconds left
				// counts as 91.
				var gems = Utils.applySegmentedCurve(
					Game.instance.data.questCurves, 
					(Int64)Math.Ceiling(((TimeSpan)time).TotalSeconds)
				);
				
				// The curve output is also rounded up, so any fractional gem cost costs a whole
				// gem.
				return (Int64)Math.Ceiling(gems);
			}
		}
		
		public Int64 GetExtraLootCost(Int64 extra)
		{
			Int64 cost = 0;
			// With extra = -3 and lootGems = 5, an adventure costs 15. Types other than adventure
			// and PvE cost 0.
			if ((String)this.Type == ADVENTURE) {
				var adventureData = Game.instance.data.FindAdventure(this.Uid);
				// Extra loot is a negative number already.
				cost = -extra * adventureData.lootGems;
			} else if ((String)this.Type == PVE) {
				// Extra loot is a negative number already.
				cost = -extra * Game.instance.data.pveDifficulties[Convert.ToInt32( Difficulty.value )].lootCost;
			}
			
			return cost;
		}
		
		public Boolean hasBrokenItems 
		{
			get
			{
				for (Int32 i=0; i<Party.Count; i++)
				{
					// Party uids that match no customer are skipped rather than treated as broken.
					var cust = Game.instance.user.FindCustomerByUid(this.Party[i]);
					if (cust != null && cust.HasBrokenItems) return true;
				}
				return false;
			}
		}
	}
}
