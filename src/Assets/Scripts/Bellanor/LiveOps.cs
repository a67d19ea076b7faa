/*
 * Network-synced live-ops bonuses. LiveOps holds one LiveOpsBonuses, which holds ten named
 * LiveOpsBonus multipliers. Each bonus reports its value only while the current time lies inside
 * its begin–end window and the user may see live ops; otherwise it reports DEFAULT_VALUE.
 * Enumerable lets callers walk all ten bonuses by name, in declaration order.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class LiveOps : NetworkObject
	{
		[NetworkObjectAttributeAlias("bonuses")]
		public LiveOpsBonuses bonuses;
	}

	[NetworkObjectMetaData]
	public class LiveOpsBonuses : NetworkObject
	{
		[NetworkObjectAttributeAlias("visitor_xp_mult")]
		public LiveOpsBonus visitorXpMultiplier;
		[NetworkObjectAttributeAlias("visitor_energy_mult")]
		public LiveOpsBonus visitorEnergyMultiplier;
		[NetworkObjectAttributeAlias("visitor_surcharge_mult")]
		public LiveOpsBonus visitorSurchargeMultiplier;
		[NetworkObjectAttributeAlias("quest_time_mult")]
		public LiveOpsBonus questTimeMultiplier;
		[NetworkObjectAttributeAlias("quest_brk_chance_mult")]
		public LiveOpsBonus questBreakChanceMultiplier;
		[NetworkObjectAttributeAlias("craft_time_mult")]
		public LiveOpsBonus craftTimeMultiplier;
		[NetworkObjectAttributeAlias("fusion_time_mult")]
		public LiveOpsBonus fusionTimeMultiplier;
		[NetworkObjectAttributeAlias("visitor_rate_mult")]
		public LiveOpsBonus visitorRateMultiplier;
		[NetworkObjectAttributeAlias("quest_chest_drop_mult")]
		public LiveOpsBonus questChestDropMultiplier;
		[NetworkObjectAttributeAlias("quest_si_drop_mult")]
		public LiveOpsBonus questSpecialItemDropMultiplier;

		/// <summary>
		/// Each key string repeats the field's alias exactly. A new bonus field needs both an alias
		/// and a yield line here, or enumeration will miss it.
		/// </summary>
		public IEnumerable<KeyValuePair<String, LiveOpsBonus>> Enumerable
		{
			get
			{
				yield return new KeyValuePair<String, LiveOpsBonus>("visitor_xp_mult", visitorXpMultiplier);
				yield return new KeyValuePair<String, LiveOpsBonus>("visitor_energy_mult", visitorEnergyMultiplier);
				yield return new KeyValuePair<String, LiveOpsBonus>("visitor_surcharge_mult", visitorSurchargeMultiplier);
				yield return new KeyValuePair<String, LiveOpsBonus>("quest_time_mult", questTimeMultiplier);
				yield return new KeyValuePair<String, LiveOpsBonus>("quest_brk_chance_mult", questBreakChanceMultiplier);
				yield return new KeyValuePair<String, LiveOpsBonus>("craft_time_mult", craftTimeMultiplier);
				yield return new KeyValuePair<String, LiveOpsBonus>("fusion_time_mult", fusionTimeMultiplier);
				yield return new KeyValuePair<String, LiveOpsBonus>("visitor_rate_mult", visitorRateMultiplier);
				yield return new KeyValuePair<String, LiveOpsBonus>("quest_chest_drop_mult", questChestDropMultiplier);
				yield return new KeyValuePair<String, LiveOpsBonus>("quest_si_drop_mult", questSpecialItemDropMultiplier);
			}
		}
	}

	[NetworkObjectMetaData]
	public class LiveOpsBonus : NetworkObject
	{
		/// <summary>
		/// Sentinel that value returns whenever the bonus is not active, so callers can tell an
		/// inactive bonus from a real multiplier.
		/// </summary>
		public const float DEFAULT_VALUE = -1f;

		[NetworkObjectAttributeAlias("value")]
		public Bellanor.Field<float> _value;

		[NetworkObjectAttributeAlias("begin")]
		public Bellanor.FieldTime localBeginAt;

		[NetworkObjectAttributeAlias("end")]
		public Bellanor.FieldTime localEndAt;
		
		public Double value
		{
			get
			{
				// Both bounds are strict, so the exact begin and end instants count as inactive.
				// All three conditions must hold at once.
				if (localBeginAt.Get() < DateTime.Now && DateTime.Now < localEndAt.Get() && Game.instance.user.CanSeeLiveOps) {
					// Rounds to three decimals, so a stored 1.23456 reports as 1.235.
					return Math.Round(_value.value, 3);
				} else {
					return DEFAULT_VALUE;
				}
			}
		}
	}
}
