/*
 * Builds the player's roulette wheel from networked state: level data is picked by user level, the
 * streak bonuses reached so far are collected from the global streak table, and each wheel entry
 * is prepared with a PRNG seeded from Seed. Items and streaks are cached. Once Init has
 * subscribed, any change to Seed or Streak drops both caches and fires onChange. Shutdown removes
 * those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Roulette : NetworkObject
	{
		[NetworkObjectAttributeAlias("streak")]
		public Field<long> Streak;
		[NetworkObjectAttributeAlias("last")]
		public Field<long> Last;
		[NetworkObjectAttributeAlias("spins")]
		public Field<long> Spins;
		[NetworkObjectAttributeAlias("rSpins")]
		public Field<long> RewardedSpins;
		[NetworkObjectAttributeAlias("cSpins")]
		public Field<long> ConsecutiveSpins;
		[NetworkObjectAttributeAlias("secondsNextIn")]
		public FieldTime LocalNextAt;
		[NetworkObjectAttributeAlias("seed")]
		public Field<long> Seed;

		private RouletteLevelData _levelData;
		private List<RouletteItemData> _items;
		private RouletteStreaks _streaks;
		private int _streaksAt;

		public void Init()
		{
			Seed.onChange += OnChange;
			Streak.onChange += OnChange;
		}

		public void Shutdown()
		{
			Seed.onChange -= OnChange;
			Streak.onChange -= OnChange;
		}

		private void OnChange(object sender, CallbackArg e)
		{
			_items = null;
			_streaks = null;
			_levelData = null;
			Utils.Fire(onChange);
		}

		public Action onChange { get; set; }

		public long TotalSpins
		{
			get
			{
				return Spins + RewardedSpins;
			}
		}

		public RouletteLevelData LevelData
		{
			get
			{
				if (_levelData == null)
				{
					// The table is indexed by user level minus one, so level 1 reads entry 0; a
					// level past the end, such as level 50 with 40 entries, falls back to the last
					// entry, index 39.
					int desiredDataIdx = Convert.ToInt32(Game.instance.user.Level - 1);
					if (desiredDataIdx < Game.instance.data.rouletteLevels.Count)
					{
						return Game.instance.data.rouletteLevels[desiredDataIdx];
					}
					return Game.instance.data.rouletteLevels[Game.instance.data.rouletteLevels.Count - 1];
				}
				return _levelData;
			}
		}

		public List<RouletteItemData> Items
		{
			get
			{
				if (_items == null)
				{
					_items = new List<RouletteItemData>();
					// One generator is shared by every entry in turn, so for a given seed each
					// entry's draws depend on how many draws the earlier entries made; reordering
					// LevelData.Items or the calls in PrepareItem changes the whole wheel.
					PRNG prng = new PRNG(Seed);

					// Build preliminary list
					foreach (var item in LevelData.Items)
					{
						_items.Add(PrepareItem(LevelData, item, prng));
					}

					Utils.Shuffle(_items);
				}
				return _items;
			}
		}

		public RouletteStreaks streaks
		{
			get
			{
				if (_streaks == null)
				{
					_streaks = new RouletteStreaks();
					_streaksAt = 0;

					// Collect previous streak history
					foreach (var streak in Game.instance.data.rouletteStreaks)
					{
						// Relies on the streak table being ordered by threshold: with thresholds
						// 0, 3 and 7 and Streak 5, the first two are added, the loop stops at 7,
						// and _streaksAt ends at 2.
						if (streak.streak > Streak)
						{
							break;
						}

						_streaks.AddStreak(streak);
						_streaksAt++;
					}
				}

				return _streaks;
			}
		}

		public int streaksAt
		{
			get
			{
				// counted while the streaks reached so far are collected
				RouletteStreaks collected = streaks;
				return _streaksAt;
			}
		}

		private RouletteItemData PrepareItem(RouletteLevelData data, RouletteLevelData.Item item, PRNG prng)
		{
			RouletteItemData result = new RouletteItemData();
			result.type = item.type;
			result.chance = item.chance;
			result.weight = item.weight;

			switch (item.type)
			{
				case RouletteLevelData.Item.Type.Gems:
					result.quantity = data.gems + item.add + streaks.gemsAdd;
					break;
				case RouletteLevelData.Item.Type.Gold:
					// Convert.ToInt64 rounds to the nearest whole number with ties to even: gold
					// 100, mult 1.5 and multiplier 1.25 give 187.5, stored as 188.
					result.quantity = Convert.ToInt64(data.gold * item.mult * streaks.goldMultiplier);
					break;
				case RouletteLevelData.Item.Type.Item:
					{
						// Focus on current level range
						var items = new List<ItemData>(Game.instance.data.RouletteItems.Where(i => {
							if (i.type == "si" || i.type == "ch")
							{
								return false;
							}
							// Keeps item levels in a window anchored at data.item: with data.item
							// 10, add 3 selects levels 10 to 13, and add -2 selects 8 to 10.
							if (item.add >= 0)
							{
								return i.level >= data.item && i.level <= data.item + item.add;
							}

							return i.level <= data.item && i.level >= data.item + item.add;
						}));
						int itemIdx = Convert.ToInt32(prng.nextRange(0, items.Count - 1));
						result.uid = items[itemIdx].uid;
						result.quantity = prng.nextRange(streaks.itemMinQuantity, streaks.itemMaxQuantity);
						result.quality = prng.nextRange(streaks.itemMinQuality, streaks.itemMaxQuality);

						// Higher qualities override the drawn quantity: quality 5 gives one piece
						// and quality 4 at most two.
						if (result.quality == 5)
						{
							result.quantity = 1;
						}
						else if (result.quality == 4)
						{
							result.quantity = Math.Min(2, result.quantity);
						}

						break;
					}
				case RouletteLevelData.Item.Type.Key:
					result.uid = data.key;
					result.quantity = streaks.keyQuantity;
					break;
				case RouletteLevelData.Item.Type.Si:
					var sigils = new List<ItemData>(Game.instance.data.RouletteItems.Where(i => {
						if (i.type != "si")
						{
							return false;
						}

						if (item.add >= 0)
						{
							return i.level >= data.item && i.level <= data.item + item.add;
						}

						return i.level <= data.item && i.level >= data.item + item.add;
					}));

					int sigilIdx = Convert.ToInt32(prng.nextRange(0, sigils.Count - 1));
					result.uid = sigils[sigilIdx].uid;
					result.quantity = prng.nextRange(streaks.siMinQuantity, streaks.siMaxQuantity);
					break;
				case RouletteLevelData.Item.Type.Spin:
					result.quantity = item.add + streaks.spinQuantity;
					break;
				case RouletteLevelData.Item.Type.Bpf:
					result.quantity = item.add + streaks.blueprintFragmentQuantity;
					break;
			}

			return result;
		}
	}
}
