/*
 * Holds the game's static tables. It reads them from a binary stream, then derives lookup indexes
 * from them. DeSerialize reads each public table in a fixed order of count-prefixed records. Init
 * must run after it, because its Build steps read those tables and fill the private pool fields
 * that the Find, Get and property accessors serve. Inside Init, BuildImprovements creates the
 * worker and hero unlock maps that BuildAchievements and BuildHeroes append to, and those lists
 * are sorted only after every builder has run. Some builders also write back into loaded records:
 * item parents and origins, and a module's energy item type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using UnityEngine;

namespace Bellanor
{
	public class StaticData
	{
		/// <summary>
		/// Only DeSerialize assigns these public tables, keyed by uid or indexed by level. Init
		/// reads them to build the private pool, and some builders change fields on the records
		/// they hold.
		/// </summary>
		public Dictionary<string, AchievementData>              achievements;
		public Dictionary<string, AdventureData>                adventures;
		public Dictionary<string, BulkData>                     bulks;
		public CityData                                         city;
		public Dictionary<string, CityCustomizationData>        cityCustomizationsData;
		public ConstantsData                                    constants;
		/// <summary>
		/// The curve lists keep the order in which records were read from the stream, and Init
		/// never touches them.
		/// </summary>
		public List<CurveData>                                  investCurve;
		public List<CurveData>                                  craftingCurves;
		public List<CurveData>                                  goldCurves;
		public List<CurveData>                                  questCurves;
		public List<CurveData>                                  repairCurves;
		public List<CurveData>                                  resourceT1Curves;
		public List<CurveData>                                  resourceT2Curves;
		public List<CurveData>                                  resourceT3Curves;
		public List<CurveData>                                  healCurves;
		public Dictionary<string, CustomerData>                 customers;
		public Dictionary<string, DailyGoalData>                dailygoals;
		public List<FameLevelData>                              fameLevels;
		public Dictionary<string, GemPackageData>               gemPackages;
		public List<HeroLevelData>                              heroLevels;
		public Dictionary<string, ImprovementData>              improvements;
		public List<ItemLevelData>                              itemLevels;
		public Dictionary<string, ItemData>                     items;
		/// <summary>
		/// Raw layout records. Init wraps them once into _storeFrontLayouts, which the
		/// storeFrontLayout property returns.
		/// </summary>
		public Dictionary<string, LayoutRawData>                layoutsStoreFront;
		public Dictionary<string, ModuleData>                   modules;
		public Dictionary<string, PowerData>                    powers;
		public Dictionary<string, ProfanityData>                profanities;
		public Dictionary<string, PveData>                      pve;
		public List<PveDifficultyData>                          pveDifficulties;
		public List<PveLevelData>                               pveLevels;
		public List<PvPCoinLevelData>                           pvpCoinLevels;
		public List<PvPEloLevelData>                            pvpEloLevels;
		public Dictionary<string, PvpPowerData>                 pvpPowers;
		public List<PvPSeasonRewards>                           pvPSeasonRewards;
		public Dictionary<string, QuestData>                    quests;
		public List<RouletteLevelData>                          rouletteLevels;
		public List<RouletteStreakData>                         rouletteStreaks;
		public Dictionary<string, ShopCustomizationData>        shopCustomizations;
		public List<ShopLevelData>                              shopLevels;
		public Dictionary<string, ShopkeeperCustomizationData>  shopkeeperCustomizationsData;
		/// <summary>
		/// The slot level lists are indexed from zero by the Find*Slot methods, which return null
		/// past the end.
		/// </summary>
		public List<SlotData>                                   craftSlotLevels;
		public List<SlotData>                                   fusionSlotLevels;
		public List<SlotData>                                   questSlotLevels;
		public List<SlotData>                                   employeeSlotLevels;
		public List<SlotData>                                   tradeSlotLevels;
		public List<SlotData>                                   cityTradeSlotLevels;
		public Dictionary<string, StarterPackageData>           starterPackages;
		public Dictionary<string, TemporaryPowerData>           temporaryPowers;
		public Dictionary<string, TutorialData>                 tutorials;
		public List<WorkerLevelData>                            workerLevels;
		public Dictionary<string, WorkerData>                   workers;

		public const string CODE_HASH = "d61eac2717d5bebd0acb7e9de78f4af2";

		// This is not really initialize, it's more of a "build" function, since the
		// game data is already initalized.
		public void Init()
		{
			// The profiler scope wraps the whole build, including the unlock sorting and module
			// indexing that follow the Build calls.
			using (new SimpleScopeProfiler("StaticData.Init()"))
			{
				// DISCIPLINES and DISCIPLINES_INDEX must match entry for entry. This only checks
				// that MASTERY is the last index, so a new discipline has to go into both at the
				// same position.
				Debug.Assert(StaticData.DISCIPLINES.Count - 1 == (int)StaticData.DISCIPLINES_INDEX.MASTERY);

				// BuildImprovements must come first. It creates _ImprovementFamilies,
				// _WorkerUnlocks and _HeroUnlocks, which BuildAchievements and BuildHeroes later
				// append to and city.Initialize reads.
				BuildImprovements();
				BuildAchievements();
				// BuildItems marks recipe items with their parent and sets every item's origin
				// before BuildRoulette copies items into the roulette list.
				BuildItems();
				BuildQuestAdventureRewards();
				BuildGemPackages();
				BuildPowers();
				BuildRoulette();
				BuildShopKeeperCustomizationsData();
				BuildBulks();
				BuildPve();
				BuildHeroes();
				BuildShopCustomizations();

				// Worker unlock lists get entries from BuildImprovements (city) and
				// BuildAchievements, so they are sorted only after both have run. The keys are
				// copied first because assigning a dictionary entry while enumerating its Keys
				// would invalidate the enumerator.
				var listKeys = _WorkerUnlocks.Keys.ToList();
				foreach (var key in listKeys)
				{
					// Each list is replaced by a new copy sorted by ascending maxLevel.
					// FindWorkerUnlock depends on this order to return the nearest cap above a
					// level.
					_WorkerUnlocks[key] = _WorkerUnlocks[key].OrderBy(x => x.maxLevel).ToList();
				}

				// Hero unlock lists also receive Package entries from BuildHeroes, which runs last
				// of the three contributors. Sorting them here makes FindHeroUnlock's first match
				// the smallest maxLevel above the current level.
				var heroKeys = _HeroUnlocks.Keys.ToList();
				foreach (var key in heroKeys)
				{
					_HeroUnlocks[key] = _HeroUnlocks[key].OrderBy(x => x.maxLevel).ToList();
				}

				// Builds the store front layout from the raw records after they have been read.
				_storeFrontLayouts = new LayoutData(layoutsStoreFront);

				// The city receives the improvement families already grouped and sorted by level
				// in BuildImprovements.
				city.Initialize(_ImprovementFamilies);

				// The module indexes depend only on the modules table, so this step can run after
				// everything else.
				BuildModules();
			}
		}

		/// <summary>
		/// Returns one of the six per-adventure reward entries that BuildQuestAdventureRewards
		/// stores for q0 through q5, so index runs from 0 to 5. An unknown uid throws
		/// KeyNotFoundException.
		/// </summary>
		public AdventureRewardData FindAdventureRewardData(string uid, long index)
		{
			return _AdventureRewardsData[uid][Convert.ToInt32(index)];
		}

		/// <summary>
		/// Every quest has an entry, including Type.None for an empty reward string, so a quest uid
		/// from the table always resolves.
		/// </summary>
		public QuestRewardData FindQuestRewardData(string uid)
		{
			return _QuestRewardData[uid];
		}

		/// <summary>
		/// The list for a resource holds running totals of resourceRate. This returns value when it
		/// appears in that list, 0 when it does not, and throws if it appears more than once.
		/// </summary>
		public long FindMaxResourceRateAt(string resourceUid, long value)
		{
			return _ImprovementMaxResourceRates[resourceUid].SingleOrDefault(x => x == value);
		}

		/// <summary>
		/// Returns the improvement's unlocks sorted by type, or a new empty list when it unlocks
		/// nothing. The empty list is not stored, so adding to it changes nothing.
		/// </summary>
		public List<ImprovementUnlockData> FindImprovementUnlocks(ImprovementData improvement)
		{
			if (_ImprovementUnlocks.ContainsKey(improvement.uid))
				return _ImprovementUnlocks[improvement.uid];
			return new List<ImprovementUnlockData>();
		}

		/// <summary>
		/// Walks the family in ascending level order and keeps the last improvement whose amount is
		/// below investment. Example with amounts 0, 100, 300: investment 150 returns the second,
		/// investment 100 returns the first, and anything above 300 returns the last. An unknown
		/// family gives null.
		/// </summary>
		public ImprovementData FindImprovementLevel(string family, long investment)
		{
			if (ImprovementFamilies.ContainsKey(family))
			{
				var list = ImprovementFamilies[family];
				// Starting from the first entry means an investment at or below the first amount
				// still returns the lowest level, not null.
				var selected = list[0];
				foreach (var improvement in list)
				{
					// The check is inclusive, so an investment equal to an improvement's amount
					// selects the previous level.
					if (improvement.amount >= investment)
						return selected;
					selected = improvement;
				}
				return selected;
			}
			return null;
		}

		/// <summary>
		/// Specialities are appended per family in the order modules enumerates, so this
		/// level-minus-one index assumes each family's modules were read in level order.
		/// </summary>
		public ModuleSpecialityData FindModuleSpeciality(ModuleData module)
		{
			return _ModuleSpecialities[module.family][module.level - 1];
		}

		/// <summary>
		/// Delegates to the game's text service, passing through the fallback flag.
		/// </summary>
		public string FindImprovementName(ImprovementData improvement,
										  bool             addAsianFallback = true)
		{
			return Game.instance.text.GetImprovementFamilyText(improvement, addAsianFallback);
		}

		public ItemParentData FindItemParent(string uid)
		{
			if (_ItemParents.ContainsKey(uid))
				return _ItemParents[uid];
			return null;
		}

		/// <summary>
		/// Unlock lists hold exactly five entries, one per item level 1 to 5, so index is
		/// one-based. Chests and special items have no list and return null.
		/// </summary>
		public ItemUnlockData FindItemUnlock(string uid, long index)
		{
			if (_ItemUnlocks.ContainsKey(uid))
				return _ItemUnlocks[uid][Convert.ToInt32(index - 1)];
			return null;
		}

		/// <summary>
		/// Returns the first unlock whose maxLevel exceeds currentLevel. Because Init sorts the
		/// list ascending, this is the next cap. Example with caps 10, 20 and 30: level 10 returns
		/// the 20 entry, and level 30 or above returns null.
		/// </summary>
		public WorkerUnlockData FindWorkerUnlock(string uid,
												 long   currentLevel)
		{
			if (_WorkerUnlocks.ContainsKey(uid))
			{
				foreach (var wData in _WorkerUnlocks[uid])
					if (wData.maxLevel > currentLevel)
						return wData;
			}
			return null;
		}

		/// <summary>
		/// Uses the same rule as FindWorkerUnlock over hero unlocks from city improvements,
		/// achievements and packages, which Init sorts together by maxLevel.
		/// </summary>
		public HeroUnlockData FindHeroUnlock(string uid,
										     long   currentLevel)
		{
			if (_HeroUnlocks.ContainsKey(uid))
			{
				foreach (var hData in _HeroUnlocks[uid])
					if (hData.maxLevel > currentLevel)
						return hData;
			}
			return null;
		}

		/// <summary>
		/// Each pvpHero maps to a single improvement's unlock. BuildImprovements uses Add, so a
		/// second improvement naming the same pvpHero throws during Init.
		/// </summary>
		public HeroUnlockData FindPvpHeroUnlock(string uid)
		{
			if (_PvpHeroUnlocks.ContainsKey(uid))
				return _PvpHeroUnlocks[uid];
			return null;
		}

		public ItemData FindItem(string uid)
		{
			return items[uid];
		}

		/// <summary>
		/// The uid argument is looked up as a module family key, and level is one-based into that
		/// family's modules in read order. An unknown family returns null, but a level outside the
		/// list throws.
		/// </summary>
		public ModuleData FindModule(string uid, long level = 1)
		{
			if (!_FamilyModuleMap.ContainsKey(uid))
				return null;
			return _FamilyModuleMap[uid][(int) level - 1];
		}

		/// <summary>
		/// Scans every family's specialities and returns the family's first module at the first
		/// speciality uid equal to disc. It can also match a resource or energy item type string,
		/// because all three share specialityUid.
		/// </summary>
		public ModuleData FindModuleByDiscipline(string disc)
		{
			foreach (var family in _ModuleSpecialities)
				foreach (var module in family.Value)
					if (module.specialityUid == disc)
						return _FamilyModuleMap[family.Key][0];
			return null;
		}

		public CustomerData FindCustomer(string uid)
		{
			return customers[uid];
		}

		public BulkData FindBulk(string uid)
		{
			return bulks[uid];
		}

		public PveData FindPve(string uid)
		{
			return pve[uid];
		}

		public WorkerData FindWorker(string uid)
		{
			return workers[uid];
		}

		/// <summary>
		/// One-based: level 1 reads pveLevels[0].
		/// </summary>
		public PveLevelData GetPveLevelData(long index)
		{
			return pveLevels[Convert.ToInt32(index - 1)];
		}

		/// <summary>
		/// One-based into _PveUnlocks, which holds improvements with pveMax above zero in the order
		/// improvements enumerates.
		/// </summary>
		public ImprovementUnlockData GetPveUnlock(long index)
		{
			return _PveUnlocks[Convert.ToInt32(index) - 1];
		}

		public WorkerLevelData GetWorkerLevel(long index)
		{
			return workerLevels[Convert.ToInt32(index) - 1];
		}

		public FameLevelData GetFameLevel(long index)
		{
			return fameLevels[Convert.ToInt32(index) - 1];
		}

		/// <summary>
		/// Unlike the neighbouring level getters, this indexes shopLevels from zero without
		/// subtracting one.
		/// </summary>
		public ShopLevelData GetShopLevelData(long index)
		{
			return shopLevels[Convert.ToInt32(index)];
		}

		public HeroLevelData GetHeroLevel(long index)
		{
			return heroLevels[Convert.ToInt32(index - 1)];
		}

		public AdventureData FindAdventure(string uid)
		{
			return adventures[uid];
		}

		public QuestData FindQuest(string uid)
		{
			if (quests.ContainsKey(uid))
				return quests[uid];
			return null;
		}

		public AchievementData FindAchievement(string uid)
		{
			return achievements[uid];
		}

		public PowerData FindPower(string uid)
		{
			return powers[uid];
		}

		public PvpPowerData FindPvPPower(string uid)
		{
			return pvpPowers[uid];
		}

		public TemporaryPowerData FindTemporaryPower(string uid)
		{
			return temporaryPowers[uid];
		}

		/// <summary>
		/// Walks thresholds from the end and returns entry i when rank lies in (rank of entry i-1,
		/// rank of entry i]. Example with thresholds 1, 10 and 100: rank 5 fails at i=2 because 5
		/// is not above 10, then matches at i=1. Rank 0 or below, or above the last threshold,
		/// falls back to entry 0.
		/// </summary>
		public PvPSeasonRewards GetRankReward(long rank)
		{
			// The thresholds are read through Game.instance.data, while the returned entry comes
			// from this instance's own list.
			for (int i=Game.instance.data.pvPSeasonRewards.Count-1; i>=0; --i)
			{
				if(rank > 0 && rank <= Game.instance.data.pvPSeasonRewards[i].rank)
				{
					if (i == 0 || rank > Game.instance.data.pvPSeasonRewards[i-1].rank)
					{
						return pvPSeasonRewards[i];
					}
				}
			}
			return pvPSeasonRewards[0];
		}

		/// <summary>
		/// Picks the icon from the same threshold search, so out-of-range ranks show entry 0's
		/// icon.
		/// </summary>
		public string GetLevelIconName(long rank)
		{
			return GetRankReward(rank).iconName;
		}

		/// <summary>
		/// Counts non-hidden achievements. BuildAchievements sets it during Init.
		/// </summary>
		public int AchievementStars
		{
			get { return _AchievementStars; }
		}

		/// <summary>
		/// Sorted by ascending level in BuildAchievements.
		/// </summary>
		public List<AchievementData> Achievements
		{
			get { return _AchievementsList; }
		}

		/// <summary>
		/// Only achievements with a non-empty family appear. Each list keeps the level order of the
		/// sorted achievement list.
		/// </summary>
		public Dictionary<string, List<AchievementData>> AchievementFamilies
		{
			get { return _AchievementFamilies; }
		}

		/// <summary>
		/// Sorted ascending by the gems-to-days ratio computed in BuildGemPackages.
		/// </summary>
		public List<GemPackageData> GemPackages
		{
			get { return _GemPackagesList; }
		}

		public Dictionary<string, List<ModuleData>> Modules
		{
			get { return _ModulesList; }
		}

		/// <summary>
		/// Holds the first module added for each family, in family order from BuildModules.
		/// </summary>
		public List<ModuleData> FirstModules
		{
			get { return _FirstModulesList; }
		}

		public Dictionary<string, ImprovementData> Improvements
		{
			get { return improvements; }
		}

		public Dictionary<string, CustomerData> Customers
		{
			get { return customers; }
		}

		/// <summary>
		/// Each family list is sorted by ascending level, which FindImprovementLevel and
		/// city.Initialize depend on.
		/// </summary>
		public Dictionary<string, List<ImprovementData>> ImprovementFamilies
		{
			get { return _ImprovementFamilies; }
		}

		public Dictionary<string, ItemData> Items
		{
			get { return items; }
		}

		/// <summary>
		/// Items whose type is "ch", collected in BuildItems.
		/// </summary>
		public List<ItemData> Chests
		{
			get { return _Chests; }
		}

		public List<ItemData> SpecialItems
		{
			get { return _SpecialItems; }
		}

		/// <summary>
		/// Items with rare below 3, sorted by level and then by uid, built in BuildRoulette.
		/// </summary>
		public List<ItemData> RouletteItems
		{
			get { return _RouletteItems; }
		}

		public ConstantsData Constants
		{
			get { return constants; }
		}

		public LayoutData storeFrontLayout
		{
			get { return _storeFrontLayouts; }
		}

		public Dictionary<string, AdventureData> Adventures
		{
			get { return adventures; }
		}

		public Dictionary<string, QuestData> Quests
		{
			get { return quests; }
		}

		public List<ShopLevelData> ShopLevels
		{
			get { return shopLevels; }
		}

		/// <summary>
		/// Every shop customization in table order, after its own Build has run.
		/// </summary>
		public List<ShopCustomizationData> ShopCustomizations
		{
			get { return _ShopCustomizations; }
		}

		public Dictionary<string, ShopCustomizationData> ShopCustomizationsMap
		{
			get { return _ShopCustomizationsMap; }
		}

		/// <summary>
		/// Keyed by identifier. Floor and wall identifiers are kept apart, so the same identifier
		/// may appear once in each.
		/// </summary>
		public Dictionary<string, ShopCustomizationData> ShopCustomizationsFloorIdentifiers
		{
			get { return _ShopCustomizationsFloorIdentifiers; }
		}

		public Dictionary<string, ShopCustomizationData> ShopCustomizationsWallIdentifiers
		{
			get { return _ShopCustomizationsWallIdentifiers; }
		}

		public Dictionary<string, List<ShopkeeperCustomizationData>> ShopkeeperCustomizationsByFamily
		{
			get { return _CustomizationsByFamily; }
		}

		public Dictionary<string, List<ImprovementUnlockData>> ImprovementUnlocks
		{
			get { return _ImprovementUnlocks; }
		}

		/// <summary>
		/// Delegates to the game's text service with fixed flags.
		/// </summary>
		public string GetText(string key)
		{
			return Game.instance.text.GetText(key, true, true, false);
		}

		public string GetDialog(string dialog, bool alwaysValid = true)
		{
			return Game.instance.text.GetDialogsText(dialog, alwaysValid);
		}

		/// <summary>
		/// A zero-based slot index. Indexes at or past the table length return null instead of
		/// throwing, but a negative index still throws.
		/// </summary>
		public SlotData FindCraftSlot(long index)
		{
			if (index < craftSlotLevels.Count)
			{
				return craftSlotLevels[Convert.ToInt32(index)];
			}
			return null;
		}

		public SlotData FindFusionSlot(long index)
		{
			if (index < fusionSlotLevels.Count)
				return fusionSlotLevels[Convert.ToInt32(index)];
			return null;
		}

		public SlotData FindEmployeeSlot(long index)
		{
			if (index < employeeSlotLevels.Count)
				return employeeSlotLevels[Convert.ToInt32(index)];
			return null;
		}

		public SlotData FindQuestSlot(long index)
		{
			if (index < questSlotLevels.Count)
				return questSlotLevels[Convert.ToInt32(index)];
			return null;
		}

		public SlotData FindTradeSlot(long index)
		{
			if (index < tradeSlotLevels.Count)
				return tradeSlotLevels[Convert.ToInt32(index)];
			return null;
		}

		/// <summary>
		/// A chest loot entry: an item plus whether the entry stands for its recipe, so one item
		/// can appear twice.
		/// </summary>
		public struct ChestLootData
		{
			public ItemData iData;
			public bool     isRecipe;
		}
		/// <summary>
		/// Collects the items a chest can hold. Its level window runs from its own content floor up
		/// to one below the next chest's floor. Example with floors of 1 for wood and 10 for
		/// leather: chest_wood covers levels 1 to 9. An unrecognised uid leaves both bounds at 0,
		/// so only level-0 items qualify.
		/// </summary>
		public List<ChestLootData> GetChestPossibleItemsList(string chestUid)
		{
			var lootList = new List<ChestLootData>();
			var minLevel = 0;
			var maxLevel = 0;
			switch (chestUid)
			{
				case "chest_wood":
					minLevel = Constants.chestWoodContentLevelFloor;
					maxLevel = Constants.chestLeatherContentLevelFloor - 1;
					break;
				case "chest_leather":
					minLevel = Constants.chestLeatherContentLevelFloor;
					maxLevel = Constants.chestIronContentLevelFloor - 1;
					break;
				case "chest_iron":
					minLevel = Constants.chestIronContentLevelFloor;
					maxLevel = Constants.chestGoldContentLevelFloor - 1;
					break;
				case "chest_gold":
					minLevel = Constants.chestGoldContentLevelFloor;
					maxLevel = Constants.chestMagicContentLevelFloor - 1;
					break;
				case "chest_magic":
					minLevel = Constants.chestMagicContentLevelFloor;
					maxLevel = Constants.chestDwarvishContentLevelFloor - 1;
					break;
				case "chest_dwarvish":
					minLevel = Constants.chestDwarvishContentLevelFloor;
					maxLevel = Constants.chestPrimalContentLevelFloor - 1;
					break;
				case "chest_primal":
					minLevel = Constants.chestPrimalContentLevelFloor;
					// The last chest has no next floor, so its window is capped at the fixed level
					// 50.
					maxLevel = 50;
					break;
			}
			foreach (var item in Items.Values)
			{
				// Items with rare 3 or above, and chests themselves, are never loot.
				if (item.level <= maxLevel && item.level >= minLevel && item.rare < 3 && item.type != "ch")
				{
					// In the wood chest, items with rare 0 under level 5 are left out, while rare
					// 0 items from level 5 up stay.
					if (item.rare == 0 && chestUid == "chest_wood" && item.level < 5)
						continue;
					// The item comes in all times, as a recipe process for those that are craftables (rare >= 1)
					var lootItem = new ChestLootData();
					lootItem.iData = item;
					lootItem.isRecipe = false;
					lootList.Add(lootItem);
					// Items with rare of 1 or more also get a recipe entry, so they count twice in
					// the list.
					if (item.rare >= 1)
					{
						var lootRecipe = new ChestLootData();
						lootRecipe.iData = item;
						lootRecipe.isRecipe = true;
						lootList.Add(lootRecipe);
					}
				}
			}
			return lootList;
		}

		/// <summary>
		/// Turns each improvement's flat fields into typed unlock records and groups them by
		/// improvement uid. It also fills the worker, hero, PvP hero, PvE and resource-rate indexes
		/// that Init and the Find methods use later.
		/// </summary>
		private void BuildImprovements()
		{
			_ImprovementFamilies     = new Dictionary<string, List<ImprovementData>>(32);
			_ImprovementUnlocks      = new Dictionary<string, List<ImprovementUnlockData>>(improvements.Count);
			_PveUnlocks              = new List<ImprovementUnlockData>(32);
			_WorkerUnlocks           = new Dictionary<string, List<WorkerUnlockData>>(32);
			_HeroUnlocks             = new Dictionary<string, List<HeroUnlockData>>(32);
			_PvpHeroUnlocks          = new Dictionary<string, HeroUnlockData>(32);
			_ImprovementMaxResourceRates = new Dictionary<string, List<long>>(32);

			// Build Parents dictionary
			var parentsList = new List<KeyValuePair<string, string>>();
			foreach (var improvement in improvements)
			{
				if (!string.IsNullOrEmpty(improvement.Value.parent))
				{
					parentsList.Add(new KeyValuePair<string, string>(improvement.Value.parent,
																	 improvement.Key));
				}
			}

			foreach (var improvement in improvements)
			{
				var improvementData = improvement.Value;
				// Groups by family. Sorting happens after the loop, because entries arrive in
				// dictionary order.
				Utils.AddValueToList(_ImprovementFamilies, improvementData.family, improvementData);

				if (!string.IsNullOrEmpty(improvementData.worker))
				{
					var maxLevel = improvementData.workerMaxLevel;
					// One improvement can unlock several workers. Each comma-separated uid gets
					// its own unlock record and its own reverse entry in _WorkerUnlocks, all with
					// the same maxLevel.
					var split = improvementData.worker.Split(',');
					for (var i = 0; i < split.Length; ++i)
					{
						var targetedWorkerUid = split[i];

						var impUnlockData = new ImprovementUnlockData(ImprovementUnlockData.Type.Worker,
																	  targetedWorkerUid,
																	  Convert.ToInt64(maxLevel),
																	  improvementData.level,
																	  false);
						Utils.AddValueToList(_ImprovementUnlocks, improvementData.uid, impUnlockData);

						var workerUnlock = new WorkerUnlockData(WorkerUnlockData.Type.City,
																Convert.ToInt64(maxLevel),
																improvementData);
						Utils.AddValueToList(_WorkerUnlocks, targetedWorkerUid, workerUnlock);
					}
				}

				if (!string.IsNullOrEmpty(improvementData.hero))
				{
					var maxLevel = improvementData.heroMaxLevel;
					// The comma-separated hero list works the same way as the worker list, filling
					// _HeroUnlocks with City entries.
					var split = improvementData.hero.Split(',');
					for (var i = 0; i < split.Length; ++i)
					{
						var targetedHeroUid = split[i];

						var impUnlockData = new ImprovementUnlockData(ImprovementUnlockData.Type.Hero,
																	  targetedHeroUid,
																	  Convert.ToInt64(maxLevel),
																	  improvementData.level,
																	  false);
						Utils.AddValueToList(_ImprovementUnlocks, improvementData.uid, impUnlockData);

						var heroUnlock = new HeroUnlockData(HeroUnlockData.Type.City,
															Convert.ToInt64(maxLevel),
															improvementData);
						Utils.AddValueToList(_HeroUnlocks, targetedHeroUid, heroUnlock);
					}
				}

				if (!string.IsNullOrEmpty(improvementData.pvpHero))
				{
					// A PvP hero reuses heroMaxLevel. A matching Type.Pvp unlock record with value
					// 0 is added further down.
					var maxLevel = improvementData.heroMaxLevel;
					var heroUnlock = new HeroUnlockData(HeroUnlockData.Type.Pvp,
														Convert.ToInt64(maxLevel),
														improvementData);
					_PvpHeroUnlocks.Add(improvementData.pvpHero, heroUnlock);
				}

				if (improvementData.population > 0)
				{
					var impUnlockData = new ImprovementUnlockData(ImprovementUnlockData.Type.Population,
																  null,
																  improvementData.population,
																  improvementData.level,
																  false);
					Utils.AddValueToList(_ImprovementUnlocks, improvementData.uid, impUnlockData);
				}

				if (!string.IsNullOrEmpty(improvementData.adventure))
				{
					var impUnlockData = new ImprovementUnlockData(ImprovementUnlockData.Type.Adventure,
																  improvementData.adventure,
																  improvementData.adventureMaxBoss,
																  improvementData.level,
																  false);
					Utils.AddValueToList(_ImprovementUnlocks, improvementData.uid, impUnlockData);
				}

				if (!string.IsNullOrEmpty(improvementData.resource))
				{
					var impUnlockData = new ImprovementUnlockData(ImprovementUnlockData.Type.Resource,
																  improvementData.resource,
																  improvementData.resourceRate,
																  improvementData.level,
																  false);
					Utils.AddValueToList(_ImprovementUnlocks, improvementData.uid, impUnlockData);

					if (!_ImprovementMaxResourceRates.ContainsKey(improvementData.resource))
						_ImprovementMaxResourceRates.Add(improvementData.resource, new List<long>());

					// Appends the running total for the resource: the previous last value, or 0
					// for an empty list, plus this rate. Example with rates 5 then 10 for one
					// resource: the list becomes 5, 15. The totals follow the order in which
					// improvements enumerates.
					_ImprovementMaxResourceRates[improvementData.resource].Add(_ImprovementMaxResourceRates[improvementData.resource].LastOrDefault() + improvementData.resourceRate);
				}

				foreach (var parentsConfig in parentsList)
				{
					// Only pairs whose parent is the current improvement are used, so the Building
					// unlock is recorded on the parent.
					if (parentsConfig.Key != improvement.Key)
						continue;

					// The child uid is split into a family prefix and a two-digit level suffix.
					// Example: "abc05" gives family "abc" and level 5. A uid shorter than two
					// characters, or without digits at the end, throws here.
					var parentFamily = parentsConfig.Value.Substring(0, parentsConfig.Value.Length - 2);
					var parentLevel = Convert.ToInt64(parentsConfig.Value.Substring(parentsConfig.Value.Length - 2));

					var impUnlockData = new ImprovementUnlockData(ImprovementUnlockData.Type.Building,
																  parentFamily,
																  parentLevel,
																  improvementData.level,
																  false);
					Utils.AddValueToList(_ImprovementUnlocks, improvementData.uid, impUnlockData);
				}

				if (improvementData.pveMax > 0)
				{
					var impUnlockData = new ImprovementUnlockData(ImprovementUnlockData.Type.Pve,
					                                              null,
					                                              improvementData.pveMax,
					                                              improvementData.level,
					                                              false);
					Utils.AddValueToList(_ImprovementUnlocks, improvementData.uid, impUnlockData);
					// PvE unlocks also go into a flat list read one-based by GetPveUnlock.
					_PveUnlocks.Add(impUnlockData);
				}

				if (!string.IsNullOrEmpty(improvementData.pvpHero))
				{
					var impUnlockData = new ImprovementUnlockData(ImprovementUnlockData.Type.Pvp,
																  improvementData.pvpHero,
																  0,
																  improvementData.level,
																  false);
					Utils.AddValueToList(_ImprovementUnlocks, improvementData.uid, impUnlockData);
				}
			}

			foreach (var family in _ImprovementFamilies.Values)
			{
				// Sorting by level here is what lets FindImprovementLevel and city.Initialize walk
				// a family in ascending order.
				family.Sort((x, y) => x.level.CompareTo(y.level));
			}

			foreach (var unlocks in _ImprovementUnlocks.Keys)
			{
				// Groups each improvement's unlocks by enum order of type. List.Sort is not
				// stable, so entries with the same type may change relative order.
				_ImprovementUnlocks[unlocks].Sort((a, b) => a.type.CompareTo(b.type));
			}
		}

		/// <summary>
		/// Groups modules by family and gives each module one speciality record, in the order
		/// modules enumerates. FindModule and FindModuleSpeciality index both lists by level minus
		/// one.
		/// </summary>
		private void BuildModules()
		{
			_FamilyModuleMap = new Dictionary<string, List<ModuleData>>(100);

			// First, build map of modules grouped by family & level
			foreach (var moduleEntry in modules)
			{ // key is uid, value is ModuleData
				var moduleData = moduleEntry.Value;
				if (!_FamilyModuleMap.ContainsKey(moduleData.family))
				{ // map family by uid in ModuleData object
					_FamilyModuleMap[moduleData.family] = new List<ModuleData>();
				}

				_FamilyModuleMap[moduleData.family].Add(moduleData);
			}

			_ModulesList = new Dictionary<string, List<ModuleData>>(_FamilyModuleMap.Count);
			_ModuleSpecialities = new Dictionary<string, List<ModuleSpecialityData>>(_FamilyModuleMap.Count);
			// For each family of modules
			foreach (var family in _FamilyModuleMap.Keys)
			{
				_ModulesList[family] = new List<ModuleData>();
				_ModulesList[family].AddRange(_FamilyModuleMap[family]);
				_ModulesList[family].OrderBy(x => x.cost);
				// Capacity 4 is only an initial size. The list grows when a family has more
				// modules.
				_ModuleSpecialities[family] = new List<ModuleSpecialityData>(4);
			}

			foreach (var module in modules.Values)
			{
				var speciality = ModuleSpecialityData.Speciality.None;
				string specialityUid = null;
				// Specialities take the first match in a fixed priority: resource, then
				// discipline, then each multiplier or stat in the order below. A module that sets
				// several fields is classed by the earliest one.
				if (module.resource.Length != 0)
				{
					speciality = ModuleSpecialityData.Speciality.Resource;
					specialityUid = module.resource;
				}
				else
				{
					var discipline = module.DisciplineUid;
					if (discipline.Length != 0)
					{
						speciality = ModuleSpecialityData.Speciality.Discipline;
						specialityUid = discipline;
					}
					else if (module.craftMultiplier > 0)
						speciality = ModuleSpecialityData.Speciality.CraftMultiplier;
					else if (module.questMultiplier > 0)
						speciality = ModuleSpecialityData.Speciality.QuestMultiplier;
					else if (module.fusetimeMultiplier > 0)
						speciality = ModuleSpecialityData.Speciality.FusionMultiplier;
					else if (module.fusesuccessMultiplier > 0)
						speciality = ModuleSpecialityData.Speciality.FusionSuccessMultiplier;
					else if (module.healMultiplier > 0)
						speciality = ModuleSpecialityData.Speciality.HealMultiplier;
					else if (module.masteryMultiplier > 0)
						speciality = ModuleSpecialityData.Speciality.MasteryMultiplier;
					else if (module.appealScore > 0)
						speciality = ModuleSpecialityData.Speciality.Appeal;
					else if (module.energyCapacity > 0 && module.appealScore == 0)
						speciality = ModuleSpecialityData.Speciality.EnergyCapacity;
					else if (module.energyBonus > 0)
					{ // a '*' item type is keyed as 'all'
						speciality = ModuleSpecialityData.Speciality.EnergyBonus;

						// This rewrites the module's own energyItemtype, so after Init callers see
						// "all" instead of "*".
						module.energyItemtype = module.energyItemtype == "*" ? "all" : module.energyItemtype;

						specialityUid = module.energyItemtype;
					}
					else if (module.storage > 0)
						speciality = ModuleSpecialityData.Speciality.Storage;
					else if (module.fusionMax > 0)
					{
						speciality = ModuleSpecialityData.Speciality.Fusion;
					}
				}
				// Modules with none of these fields still get a None record, which keeps indexes
				// aligned with module levels.
				_ModuleSpecialities[module.family].Add(new ModuleSpecialityData(speciality, specialityUid));
			}

			// Takes element 0 of each family, which is the first module read for that family.
			_FirstModulesList = new List<ModuleData>(_ModulesList.Select(x => x.Value[0]));
		}

		/// <summary>
		/// Sorts achievements by level, counts stars, groups families and parses unlock strings
		/// into worker and hero unlocks. It must run after BuildImprovements, which creates the
		/// maps it appends to.
		/// </summary>
		private void BuildAchievements()
		{
			_AchievementsList = new List<AchievementData>(achievements.Values);
			_AchievementsList.Sort((x, y) => x.level.CompareTo(y.level));

			_AchievementFamilies = new Dictionary<string, List<AchievementData>>();

			// Parse unlock rewards for worker and hero
			var regExArch = Utils.CreateRegex("^(adventure|hero|worker):([a-zA-Z_]+)?(,?[0-9]+)?$");
			foreach (var achievement in _AchievementsList)
			{
				if (!string.IsNullOrEmpty(achievement.family))
					Utils.AddValueToList(_AchievementFamilies, achievement.family, achievement);

				if (!achievement.hidden)
					_AchievementStars++;

				var fData = achievement.unlock;
				if (!string.IsNullOrEmpty(fData) && regExArch.IsMatch(fData))
				{
					var match = regExArch.Match(fData);
					if (match.Groups[1].Value == Achievement.UNLOCK_WORKER)
					{
						var fUid = match.Groups[2].Value;
						// Stripping the comma leaves the level digits. If group 3 is absent the
						// result is an empty string, and Convert.ToInt64 throws FormatException
						// for it.
						var level = match.Groups[3].Value.Replace(",", string.Empty);

						var data = new WorkerUnlockData(WorkerUnlockData.Type.Achievement, Convert.ToInt64(level), achievement);

						Utils.AddValueToList(_WorkerUnlocks, fUid, data);
					}
					else if (match.Groups[1].Value == Achievement.UNLOCK_HERO)
					{
						var fUid = match.Groups[2].Value;
						var level = match.Groups[3].Value.Replace(",", string.Empty);

						var data = new HeroUnlockData(HeroUnlockData.Type.Achievement, Convert.ToInt64(level), achievement);

						Utils.AddValueToList(_HeroUnlocks, fUid, data);
					}
				}
			}
		}

		/// <summary>
		/// Recognises a two-part bonus whose first part is price, time, quality or power. It
		/// outputs that keyword, the separator character that followed it and the value part.
		/// Example: "price*1.25" gives "price", "*" and "1.25".
		/// </summary>
		private bool MatchItemBonusUnlock(string       itemBonus,
										  ref string[] split,
										  ref string   matchGroups1Value,
										  ref string   matchGroups2Value,
										  ref string   matchGroups3Value)
		{
			var hasMatched = false;
			if (split.Length == 2)
			{
				if (split[0] == "price" || split[0] == "time" || split[0] == "quality" || split[0] == "power")
				{
					matchGroups1Value = split[0];
					// The separator is read from the original string at the keyword's length,
					// since Split discards it.
					matchGroups2Value = itemBonus[matchGroups1Value.Length].ToString();
					matchGroups3Value = split[1];
					hasMatched        = true;
				}
			}

			return hasMatched;
		}

		/// <summary>
		/// Recognises name-quantity bonuses, where exactly two parts are joined by '-'. Example:
		/// "wood-3" gives "wood" and "3".
		/// </summary>
		private bool MatchItemBonusResource(string       itemBonus,
		                                    ref string[] split,
		                                    ref string   matchGroups1Value,
		                                    ref string   matchGroups2Value)
		{
			var hasMatched = false;
			if (split.Length == 2)
			{
				if (itemBonus[split[0].Length] == '-')
				{
					matchGroups1Value = split[0];
					matchGroups2Value = split[1];
					hasMatched        = true;
				}
			}

			return hasMatched;
		}

		/// <summary>
		/// Sets each item's parent, meaning the worker that starts with it or the item whose bonus
		/// unlocks it. It parses five level bonuses per craftable item, lists chests and special
		/// items, and stamps an origin on every item.
		/// </summary>
		private void BuildItems()
		{
			string matchGroups1Value = null;
			string matchGroups2Value = null;
			string matchGroups3Value = null;

			_ItemParents = new Dictionary<string, ItemParentData>(items.Values.Count);
			_ItemUnlocks = new Dictionary<string, List<ItemUnlockData>>(items.Values.Count);

			_Chests      = new List<ItemData>();
			_SpecialItems = new List<ItemData>();

			// Maps a recipe uid to the first worker whose startingRecipes lists it. Later workers
			// that list the same recipe are ignored.
			var workerUnlocks = new Dictionary<string, WorkerData>();
			foreach (var worker in workers.Values)
			{
				if(string.IsNullOrEmpty(worker.startingRecipes))
					continue;
				
				var recipes = worker.startingRecipes.Split(',');
				for (var i = 0; i < recipes.Length; i++)
				{
					if (!workerUnlocks.ContainsKey(recipes[i]))
						workerUnlocks.Add(recipes[i], worker);
				}
			}
			foreach (var item in items.Values)
			{
				// Items already claimed as another item's recipe reward skip this step, so their
				// Item parent is not overwritten.
				if (!item.buildItemsParentDone)
				{
					WorkerData worker;
					if (workerUnlocks.TryGetValue(item.uid, out worker))
					{
						_ItemParents.Add(item.uid, new ItemParentData(ItemParentData.Type.Worker, worker.uid));
					}
					else
					{
						_ItemParents.Add(item.uid, new ItemParentData(ItemParentData.Type.Secret, null));
					}

					item.buildItemsParentDone = true;
				}
				
				if (item.type == "ch")
					_Chests.Add(item);
				if (item.type == "si")
					_SpecialItems.Add(item);
				if (item.type == "si" || item.type == "ch")
					continue;

				// Chests and special items skip unlock parsing, which is why FindItemUnlock
				// returns null for them.
				_ItemUnlocks.Add(item.uid, new List<ItemUnlockData>());
				// Parse bonus for each level
				for (var level = 1; level <= 5; ++level)
				{
					string bonus;
					int required;

					// Get the needed data
					item.GetBonusAndRequiredForLevel(level, out bonus, out required);
					
					var itemUnlockData = new ItemUnlockData();

					// If there's bonus, analyze it
					if (!string.IsNullOrEmpty(bonus))
					{
						// Splitting on all operator characters means a value that itself contains
						// one, such as a negative number, gives more than two parts. Neither
						// matcher accepts that, so it falls through to the recipe branch.
						var split = bonus.Split(itemBonusSeparators);

						if (MatchItemBonusUnlock(bonus, ref split, ref matchGroups1Value, ref matchGroups2Value, ref matchGroups3Value))
						{
							if (matchGroups1Value == "price")
							{
								itemUnlockData.type = ItemUnlockData.Type.Price;
								// Stored as a whole percent: a multiplier of 1.25 becomes "25".
								// Parsing uses the invariant culture so the decimal point reads
								// the same on every locale.
								itemUnlockData.bonus = Mathf.Round((Convert.ToSingle(matchGroups3Value, System.Globalization.CultureInfo.InvariantCulture) - 1f) * 100f).ToString();
							}
							else if (matchGroups1Value == "time")
							{
								itemUnlockData.type = ItemUnlockData.Type.Time;
								// A "*" multiplier is shown as a reduction, so 0.8 becomes "20".
								// Any other separator treats the value as a fraction, so 0.1
								// becomes "10".
								if (matchGroups2Value == "*")
									itemUnlockData.bonus = Mathf.Round((Convert.ToSingle(matchGroups3Value, System.Globalization.CultureInfo.InvariantCulture) - 1f) * -100f).ToString();
								else
									itemUnlockData.bonus = Mathf.Round(Convert.ToSingle(matchGroups3Value, System.Globalization.CultureInfo.InvariantCulture) * 100f).ToString();
							}
							else if (matchGroups1Value == "power")
							{
								itemUnlockData.type = ItemUnlockData.Type.Power;
								// The value holds a power uid and a count, separated by a comma
								// that itemBonusSeparators does not split on. Example:
								// "power=xyz,3" gives "xyz" with quantity 3.
								var powers = matchGroups3Value.Split(',');
								itemUnlockData.bonus = powers[0];
								itemUnlockData.bonusQuantity = Convert.ToInt64(powers[1]);
							}
							else
							{
								itemUnlockData.type = ItemUnlockData.Type.Quality;
								itemUnlockData.bonus = matchGroups3Value;
							}
						}
						else if (MatchItemBonusResource(bonus, ref split, ref matchGroups1Value, ref matchGroups2Value))
						{
							itemUnlockData.type = ItemUnlockData.Type.Resource;
							itemUnlockData.bonus = matchGroups1Value;
							itemUnlockData.bonusQuantity = Convert.ToInt64(matchGroups2Value);
						}
						else
						{
							itemUnlockData.type = ItemUnlockData.Type.Recipe;
							itemUnlockData.bonus = bonus;

							// Any other bonus is taken as an item uid. Its parent is set to this
							// item, replacing a Worker or Secret parent it may already have. An
							// unknown uid throws on the items lookup just after.
							_ItemParents[bonus] = new ItemParentData(ItemParentData.Type.Item, item.uid);
							items[bonus].buildItemsParentDone = true; // avoid future lookup
						}
					}

					itemUnlockData.required = required;
					_ItemUnlocks[item.uid].Add(itemUnlockData);
				}
			}

			// Runs after parsing so every item, chests included, gets an origin: Package when pack
			// is set, Default otherwise.
			foreach (var item in items.Values)
			{
				if (item.pack == null)
				{
					item.origin = new ItemOriginData(ItemOriginData.Origin.Default, null);
				}
				else
				{
					item.origin = new ItemOriginData(ItemOriginData.Origin.Package, item.pack);
				}
			}
		}

		/// <summary>
		/// Groups shopkeeper customizations by family and sorts each group by ascending level for
		/// ShopkeeperCustomizationsByFamily.
		/// </summary>
		private void BuildShopKeeperCustomizationsData()
		{
			_CustomizationsByFamily = new Dictionary<string, List<ShopkeeperCustomizationData>>();
			// First group family
			foreach (var customizationData in shopkeeperCustomizationsData)
			{
				var family = customizationData.Value.family;
				if (!_CustomizationsByFamily.ContainsKey(family))
					_CustomizationsByFamily[family] = new List<ShopkeeperCustomizationData>();
				_CustomizationsByFamily[family].Add(customizationData.Value);
			}
			// Second sort
			foreach (var customizationDataList in _CustomizationsByFamily.Values)
			{
				customizationDataList.Sort((x, y) => x.level.CompareTo(y.level));
			}
		}

		/// <summary>
		/// Builds six Item rewards per adventure from its q0 to q5 ranges, and one parsed reward
		/// per quest. Both maps are keyed by the record's own uid, so duplicate uids throw on Add.
		/// </summary>
		private void BuildQuestAdventureRewards()
		{
			_AdventureRewardsData = new Dictionary<string, List<AdventureRewardData>>();
			foreach (var adventureData in adventures.Select(x => x.Value))
			{ // Build rewards values
				_AdventureRewardsData.Add(adventureData.uid, new List<AdventureRewardData>());
				// Types 0 to 5 map to the fields q0 to q5. Each must be a non-null "min-max"
				// string. Example: "2-5" stores 2 and 5, and a value without a dash throws on
				// split[1].
				for (var type = 0; type <= 5; ++type)
				{
					var rewardType = AdventureRewardData.Type.Item;
					string q = null;
					if (type == 0) q = adventureData.q0;
					else
					if (type == 1) q = adventureData.q1;
					else
					if (type == 2) q = adventureData.q2;
					else
					if (type == 3) q = adventureData.q3;
					else
					if (type == 4) q = adventureData.q4;
					else
					if (type == 5) q = adventureData.q5;
					
					var split = q.Split('-');
					_AdventureRewardsData[adventureData.uid].Add(new AdventureRewardData(rewardType,
																						 adventureData.reward,
																						 Convert.ToInt64(split[0]),
																						 Convert.ToInt64(split[1])));
				}
			}

			_QuestRewardData = new Dictionary<string, QuestRewardData>();
			foreach (var questData in quests.Select(x => x.Value))
			{ // Build rewards values
				var rewardType = QuestRewardData.Type.Gold;
				var reward = questData.reward;

				// Empty rewards still get a None entry, so FindQuestRewardData finds every quest.
				if (string.IsNullOrEmpty(reward))
				{
					_QuestRewardData.Add(questData.uid,
					                     new QuestRewardData(QuestRewardData.Type.None,
					                                         null,
					                                         0,
					                                         0));
					continue;
				}

				// Rewards have the form kind:value, optionally followed by comma parts. Example:
				// "item:xyz,3" gives type Item, value "xyz", quantity 3 and percentage 0. A first
				// part without a colon throws on firstSplitter[1].
				var splitReward = reward.Split(',');
				var first = splitReward[0];
				var firstSplitter = first.Split(':');

				// An unrecognised kind keeps the default Gold type.
				switch (firstSplitter[0])
				{
					case "gold":
						rewardType = QuestRewardData.Type.Gold;
						break;
					case "gems":
						rewardType = QuestRewardData.Type.Gems;
						break;
					case "item":
						rewardType = QuestRewardData.Type.Item;
						break;
					case "recipe":
						rewardType = QuestRewardData.Type.Recipe;
						break;
					default:
						Debug.Assert(true);
						break;
				}
				var secondValue = firstSplitter[1];
				// The quantity defaults to 1 and is read from the second comma part only when
				// there are exactly two parts.
				long thirdValue = 1;
				if (splitReward.Length == 2)
				{
					thirdValue = Convert.ToInt64(splitReward[1]);
				}

				long percentageValue = 0;
				if (splitReward.Length == 3)
				{
					percentageValue = Convert.ToInt64(splitReward[2]);
				}

				_QuestRewardData.Add(questData.uid,
				                     new QuestRewardData(rewardType,
				                                         secondValue,
				                                         thirdValue,
				                                         percentageValue));
			}
		}

		/// <summary>
		/// Orders packages ascending by gems per day, as computed from the two fields.
		/// </summary>
		private void BuildGemPackages()
		{
			_GemPackagesList = gemPackages.Values.OrderBy(x => x.gems / x.days).ToList();
		}

		private void BuildPowers()
		{
			foreach (var power in powers.Values)
			{
				power.ParseModifies();
			}
		}

		/// <summary>
		/// Collects roulette-eligible items (rare below 3) in a deterministic order, then lets each
		/// streak and level record build its own data.
		/// </summary>
		public void BuildRoulette()
		{
			_RouletteItems = Items.Select(x => x.Value).Where(x => x.rare < 3).ToList();
			_RouletteItems.Sort((a, b) =>
			                    {
			                    	// Sorts by level first and breaks ties by uid, so items of
			                    	// equal level always come in the same order.
			                    	if (a.level < b.level) return -1;
			                    	if (a.level > b.level) return +1;
			                    	return a.uid.CompareTo(b.uid);
			                    });

			foreach (var rouletteStreakData in rouletteStreaks)
			{
				rouletteStreakData.BuildStreak();
			}

			foreach (var rouletteLevelData in rouletteLevels)
			{
				rouletteLevelData.BuildItems();
			}
		}

		private void BuildBulks()
		{
			foreach (var bulkData in bulks.Values)
			{
				bulkData.Build();
			}
		}

		private void BuildPve()
		{
			foreach (var pveData in pve.Values)
			{
				pveData.Build();
			}
		}

		/// <summary>
		/// Every customer with a non-empty isPackage gets a Package hero unlock capped at the
		/// maximum hero level. It has no source record, which is why null is passed.
		/// </summary>
		private void BuildHeroes()
		{
			foreach (var customer in customers.Values)
			{
				if (!string.IsNullOrEmpty(customer.isPackage))
				{
					var heroUnlock = new HeroUnlockData(HeroUnlockData.Type.Package,
														constants.maximumHeroLevel,
														null);
					Utils.AddValueToList(_HeroUnlocks, customer.uid, heroUnlock);
				}
			}
		}

		/// <summary>
		/// Registers each shop customization after its own Build. Uids and identifiers are added
		/// with Add, so a duplicate uid, or a duplicate identifier within floors or within walls,
		/// throws.
		/// </summary>
		private void BuildShopCustomizations()
		{
			_ShopCustomizations = new List<ShopCustomizationData>();
			_ShopCustomizationsMap = new Dictionary<string, ShopCustomizationData>();
			_ShopCustomizationsFloorIdentifiers = new Dictionary<string, ShopCustomizationData>();
			_ShopCustomizationsWallIdentifiers = new Dictionary<string, ShopCustomizationData>();

			foreach (var shopCustomization in shopCustomizations.Values)
			{
				shopCustomization.Build();
				this._ShopCustomizations.Add(shopCustomization);
				this._ShopCustomizationsMap.Add(shopCustomization.uid, shopCustomization);

				if (shopCustomization.type == ShopCustomizationData.Type.Floor)
				{
					this._ShopCustomizationsFloorIdentifiers.Add(shopCustomization.identifier, shopCustomization);
				}
				else
				{
					this._ShopCustomizationsWallIdentifiers.Add(shopCustomization.identifier, shopCustomization);
				}
			}
		}

		public static readonly List<string> CUSTOMERS = new List<string>()
		{
			"theor",
			"garreth",
			"minh",
			"melina",
			"karal",
			"clovis",
			"palash",
			"albert",
			"gauvin",
			"irena",
			"mila",
			"nya",
			"darthos",
			"oneira",
			"lancaster",
			"reina",
			"kurul",
			"fiora",
			"azula",
			"francesca",
			"louca",
			"kuroshobi",
			"alicia",
			"mojian",
			"edward"
		};

		public static readonly List<string> WORKERS = new List<string>()
		{
			"blacksmith",
			"leatherworker",
			"carpenter",
			"druid",
			"tailor",
			"armorer",
			"sorceress",
			"jeweler",
			"bowyer",
			"tinker",
			"luthier",
			"enchanter",
			"master",
			"wizard",
			"sculptor",
			"seamstress",
			"alchemist",
			"artisan",
			"giant",
			"jack"
		};

		public static readonly List<string> RESOURCES = new List<string>()
		{
			"iron",
			"wood",
			"leather",
			"herb",
			"steel",
			"hardwood",
			"fabric",
			"oil",
			"mana",
			"gems"
		};

		/// <summary>
		/// The order must match DISCIPLINES_INDEX, whose values index this list.
		/// </summary>
		public static readonly List<string> DISCIPLINES = new List<string>()
		{
			"metalworking",
			"woodworking",
			"textileworking",
			"alchemy",
			"channeling",
			"weaponcrafting",
			"armormaking",
			"craftsmanship",
			"jewelry",
			"enchanting",
			"tinkering",
			"mastery"
		};

		public enum DISCIPLINES_INDEX
		{
			METALWORKING,
			WOODWORKING,
			TEXTILEWORKING,
			ALCHEMY,
			CHANNELING,
			WEAPONCRAFTING,
			ARMORMAKING,
			CRAFTSMANSHIP,
			JEWELRY,
			ENCHANTING,
			TINKERING,
			MASTERY
		}

		/// <summary>
		/// Fixed prices for each chest and its key, keyed by uid.
		/// </summary>
		public static readonly Dictionary<string, long> CH_PRICES =
			new Dictionary<string, long>()
			{
				// CHEST
				{"chest_wood", 2500},
				{"chest_leather", 10000},
				{"chest_iron", 50000},
				{"chest_gold", 500000},
				{"chest_magic", 10000000},
				{"chest_dwarvish", 50000000},
				{"chest_primal", 250000000},
				// KEY
				{"key_chest_wood", 25000},
				{"key_chest_leather", 250000},
				{"key_chest_iron", 2000000},
				{"key_chest_gold", 10000000},
				{"key_chest_magic", 50000000},
				{"key_chest_dwarvish", 250000000},
				{"key_chest_primal", 500000000}
			};

		/// <summary>
		/// Three fixed groups of short type codes: heavy, medium and light.
		/// </summary>
		public static readonly List<string> BLUEPRINTS_HEAVY =
			new List<string>()
			{
				"ws",
				"wa",
				"wm",
				"wp",
				"ah",
				"hh",
				"gh",
				"bh",
				"s"
			};

		public static readonly List<string> BLUEPRINTS_MEDIUM =
			new List<string>()
			{
				"wd",
				"wb",
				"wg",
				"am",
				"uw",
				"xr",
				"xp",
				"xl"
			};

		public static readonly List<string> BLUEPRINTS_LIGHT =
			new List<string>()
			{
				"wt",
				"al",
				"hl",
				"gl",
				"bl",
				"us",
				"up",
				"uh"
			};

		#region data pool (private variables)
		/// <summary>
		/// Derived indexes are filled only by Init's Build steps. They stay null until Init has
		/// run, so the accessors need Init first.
		/// </summary>
		private Dictionary<string, List<ModuleData>>                    _FamilyModuleMap;
		private int                                                     _AchievementStars;
		private List<AchievementData>                                   _AchievementsList;
		private Dictionary<string, List<ModuleData>>                    _ModulesList;
		private List<ModuleData>                                        _FirstModulesList;
		private Dictionary<string, List<AchievementData>>               _AchievementFamilies;
		private Dictionary<string, List<ImprovementData>>               _ImprovementFamilies;
		private LayoutData                                              _storeFrontLayouts;
		private Dictionary<string, List<ItemUnlockData>>                _ItemUnlocks;
		private Dictionary<string, ItemParentData>                      _ItemParents;
		private Dictionary<string, List<WorkerUnlockData>>              _WorkerUnlocks;
		private Dictionary<string, List<ModuleSpecialityData>>         _ModuleSpecialities;
		private Dictionary<string, List<ImprovementUnlockData>>         _ImprovementUnlocks;
		private List<ImprovementUnlockData>                             _PveUnlocks;
		private Dictionary<string, List<HeroUnlockData>>                _HeroUnlocks;
		private Dictionary<string, HeroUnlockData>                      _PvpHeroUnlocks;
		private Dictionary<string, List<long>>                          _ImprovementMaxResourceRates;
		private Dictionary<string, List<AdventureRewardData>>           _AdventureRewardsData;
		private Dictionary<string, QuestRewardData>                     _QuestRewardData;
		private List<GemPackageData>                                    _GemPackagesList;
		private Dictionary<string, List<ShopkeeperCustomizationData>>   _CustomizationsByFamily;
		private List<ItemData>                                          _Chests;
		private List<ItemData>                                          _SpecialItems;
		private List<ItemData>                                          _RouletteItems;
		private List<ShopCustomizationData>                             _ShopCustomizations;
		private Dictionary<string, ShopCustomizationData>               _ShopCustomizationsMap;
		private Dictionary<string, ShopCustomizationData>               _ShopCustomizationsFloorIdentifiers;
		private Dictionary<string, ShopCustomizationData>               _ShopCustomizationsWallIdentifiers;
		#endregion

		/// <summary>
		/// Operator characters that split item bonus strings in BuildItems. The matchers recover
		/// which separator was used from the original string.
		/// </summary>
		private static readonly char[] itemBonusSeparators = {'+', '-', '*', '/', '='};

		#region Deserialize

		/// <summary>
		/// Reads every table in one fixed order that must match the writer exactly, because nothing
		/// marks where one table ends. Each table starts with a UInt16 count, so none can hold more
		/// than 65535 records. Dictionary records are preceded by their uid string, and Add throws
		/// on a duplicate uid.
		/// </summary>
		public void DeSerialize(BinaryReader reader)
		{
			var achievementsDictionarySize = reader.ReadUInt16();
			achievements = new Dictionary<string, AchievementData>(achievementsDictionarySize);
			for (var i = 0; i < achievementsDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new AchievementData();
				data.DeSerialize(reader);

				achievements.Add(uid, data);
			}

			var adventuresDictionarySize = reader.ReadUInt16();
			adventures = new Dictionary<string, AdventureData>(adventuresDictionarySize);
			for (var i = 0; i < adventuresDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new AdventureData();
				data.DeSerialize(reader);

				adventures.Add(uid, data);
			}

			var bulksDictionarySize = reader.ReadUInt16();
			bulks = new Dictionary<string, BulkData>(bulksDictionarySize);
			for (var i = 0; i < bulksDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new BulkData();
				data.DeSerialize(reader);

				bulks.Add(uid, data);
			}

			// City and constants are single records with no count prefix, read in place between
			// the counted tables.
			city = new CityData();
			city.DeSerialize(reader);

			var cityCustomizationsDataDictionarySize = reader.ReadUInt16();
			cityCustomizationsData = new Dictionary<string, CityCustomizationData>(cityCustomizationsDataDictionarySize);
			for (var i = 0; i < cityCustomizationsDataDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new CityCustomizationData();
				data.DeSerialize(reader);

				cityCustomizationsData.Add(uid, data);
			}

			constants = new ConstantsData();
			constants.DeSerialize(reader);

			var investCurveSize = reader.ReadUInt16();
			// List loops run to Capacity, which equals the count passed to the constructor, so
			// exactly that many records are read.
			investCurve = new List<CurveData>(investCurveSize);
			for (var i = 0; i < investCurve.Capacity; ++i)
			{
				var data = new CurveData();
				data.DeSerialize(reader);
				investCurve.Add(data);
			}

			var craftingCurvesSize = reader.ReadUInt16();
			craftingCurves = new List<CurveData>(craftingCurvesSize);
			for (var i = 0; i < craftingCurves.Capacity; ++i)
			{
				var data = new CurveData();
				data.DeSerialize(reader);
				craftingCurves.Add(data);
			}

			var goldCurvesSize = reader.ReadUInt16();
			goldCurves = new List<CurveData>(goldCurvesSize);
			for (var i = 0; i < goldCurves.Capacity; ++i)
			{
				var data = new CurveData();
				data.DeSerialize(reader);
				goldCurves.Add(data);
			}

			var questCurvesSize = reader.ReadUInt16();
			questCurves = new List<CurveData>(questCurvesSize);
			for (var i = 0; i < questCurves.Capacity; ++i)
			{
				var data = new CurveData();
				data.DeSerialize(reader);
				questCurves.Add(data);
			}

			var repairCurvesSize = reader.ReadUInt16();
			repairCurves = new List<CurveData>(repairCurvesSize);
			for (var i = 0; i < repairCurves.Capacity; ++i)
			{
				var data = new CurveData();
				data.DeSerialize(reader);
				repairCurves.Add(data);
			}

			var resourceT1CurvesSize = reader.ReadUInt16();
			resourceT1Curves = new List<CurveData>(resourceT1CurvesSize);
			for (var i = 0; i < resourceT1Curves.Capacity; ++i)
			{
				var data = new CurveData();
				data.DeSerialize(reader);
				resourceT1Curves.Add(data);
			}

			var resourceT2CurvesSize = reader.ReadUInt16();
			resourceT2Curves = new List<CurveData>(resourceT2CurvesSize);
			for (var i = 0; i < resourceT2Curves.Capacity; ++i)
			{
				var data = new CurveData();
				data.DeSerialize(reader);
				resourceT2Curves.Add(data);
			}

			var resourceT3CurvesSize = reader.ReadUInt16();
			resourceT3Curves = new List<CurveData>(resourceT3CurvesSize);
			for (var i = 0; i < resourceT3Curves.Capacity; ++i)
			{
				var data = new CurveData();
				data.DeSerialize(reader);
				resourceT3Curves.Add(data);
			}

			var healCurvesSize = reader.ReadUInt16();
			healCurves = new List<CurveData>(healCurvesSize);
			for (var i = 0; i < healCurves.Capacity; ++i)
			{
				var data = new CurveData();
				data.DeSerialize(reader);
				healCurves.Add(data);
			}

			var customersDictionarySize = reader.ReadUInt16();
			customers = new Dictionary<string, CustomerData>(customersDictionarySize);
			for (var i = 0; i < customersDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new CustomerData();
				data.DeSerialize(reader);

				customers.Add(uid, data);
			}

			var dailygoalsDictionarySize = reader.ReadUInt16();
			dailygoals = new Dictionary<string, DailyGoalData>(dailygoalsDictionarySize);
			for (var i = 0; i < dailygoalsDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new DailyGoalData();
				data.DeSerialize(reader);

				dailygoals.Add(uid, data);
			}

			var fameLevelsSize = reader.ReadUInt16();
			fameLevels = new List<FameLevelData>(fameLevelsSize);
			for (var i = 0; i < fameLevels.Capacity; ++i)
			{
				var data = new FameLevelData();
				data.DeSerialize(reader);
				fameLevels.Add(data);
			}

			var gemPackagesDictionarySize = reader.ReadUInt16();
			gemPackages = new Dictionary<string, GemPackageData>(gemPackagesDictionarySize);
			for (var i = 0; i < gemPackagesDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new GemPackageData();
				data.DeSerialize(reader);

				gemPackages.Add(uid, data);
			}

			var heroLevelsSize = reader.ReadUInt16();
			heroLevels = new List<HeroLevelData>(heroLevelsSize);
			for (var i = 0; i < heroLevels.Capacity; ++i)
			{
				var data = new HeroLevelData();
				data.DeSerialize(reader);
				heroLevels.Add(data);
			}

			var improvementsDictionarySize = reader.ReadUInt16();
			improvements = new Dictionary<string, ImprovementData>(improvementsDictionarySize);
			for (var i = 0; i < improvementsDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new ImprovementData();
				data.DeSerialize(reader);

				improvements.Add(uid, data);
			}

			var itemLevelsSize = reader.ReadUInt16();
			itemLevels = new List<ItemLevelData>(itemLevelsSize);
			for (var i = 0; i < itemLevels.Capacity; ++i)
			{
				var data = new ItemLevelData();
				data.DeSerialize(reader);
				itemLevels.Add(data);
			}

			var itemsDictionarySize = reader.ReadUInt16();
			items = new Dictionary<string, ItemData>(itemsDictionarySize);
			for (var i = 0; i < itemsDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new ItemData();
				data.DeSerialize(reader);

				items.Add(uid, data);
			}

			var layoutsStoreFrontDictionarySize = reader.ReadUInt16();
			layoutsStoreFront = new Dictionary<string, LayoutRawData>(layoutsStoreFrontDictionarySize);
			for (var i = 0; i < layoutsStoreFrontDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new LayoutRawData();
				data.DeSerialize(reader);

				layoutsStoreFront.Add(uid, data);
			}

			var modulesDictionarySize = reader.ReadUInt16();
			modules = new Dictionary<string, ModuleData>(modulesDictionarySize);
			for (var i = 0; i < modulesDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new ModuleData();
				data.DeSerialize(reader);

				modules.Add(uid, data);
			}

			var powersDictionarySize = reader.ReadUInt16();
			powers = new Dictionary<string, PowerData>(powersDictionarySize);
			for (var i = 0; i < powersDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new PowerData();
				data.DeSerialize(reader);

				powers.Add(uid, data);
			}

            // Profanity records use the same uid-keyed layout as the other dictionary tables.
            var profanitiesDictionarySize = reader.ReadUInt16();
            profanities = new Dictionary<string, ProfanityData>(profanitiesDictionarySize);
            for (var i = 0; i < profanitiesDictionarySize; ++i)
            {
                var uid = reader.ReadString();

                var data = new ProfanityData();
                data.DeSerialize(reader);

                profanities.Add(uid, data);
            }
            
			var pveDictionarySize = reader.ReadUInt16();
			pve = new Dictionary<string, PveData>(pveDictionarySize);
			for (var i = 0; i < pveDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new PveData();
				data.DeSerialize(reader);

				pve.Add(uid, data);
			}

			var pveDifficultiesSize = reader.ReadUInt16();
			pveDifficulties = new List<PveDifficultyData>(pveDifficultiesSize);
			for (var i = 0; i < pveDifficulties.Capacity; ++i)
			{
				var data = new PveDifficultyData();
				data.DeSerialize(reader);
				pveDifficulties.Add(data);
			}

			var pveLevelsSize = reader.ReadUInt16();
			pveLevels = new List<PveLevelData>(pveLevelsSize);
			for (var i = 0; i < pveLevels.Capacity; ++i)
			{
				var data = new PveLevelData();
				data.DeSerialize(reader);
				pveLevels.Add(data);
			}

			var pvpCoinLevelsSize = reader.ReadUInt16();
			pvpCoinLevels = new List<PvPCoinLevelData>(pvpCoinLevelsSize);
			for (var i = 0; i < pvpCoinLevels.Capacity; ++i)
			{
				var data = new PvPCoinLevelData();
				data.DeSerialize(reader);
				pvpCoinLevels.Add(data);
			}

			var pvpEloLevelsSize = reader.ReadUInt16();
			pvpEloLevels = new List<PvPEloLevelData>(pvpEloLevelsSize);
			for (var i = 0; i < pvpEloLevels.Capacity; ++i)
			{
				var data = new PvPEloLevelData();
				data.DeSerialize(reader);
				pvpEloLevels.Add(data);
			}

			var pvpPowersDictionarySize = reader.ReadUInt16();
			pvpPowers = new Dictionary<string, PvpPowerData>(pvpPowersDictionarySize);
			for (var i = 0; i < pvpPowersDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new PvpPowerData();
				data.DeSerialize(reader);

				pvpPowers.Add(uid, data);
			}

			var pvPSeasonRewardsSize = reader.ReadUInt16();
			pvPSeasonRewards = new List<PvPSeasonRewards>(pvPSeasonRewardsSize);
			for (var i = 0; i < pvPSeasonRewards.Capacity; ++i)
			{
				var data = new PvPSeasonRewards();
				data.DeSerialize(reader);
				pvPSeasonRewards.Add(data);
			}

			var questsDictionarySize = reader.ReadUInt16();
			quests = new Dictionary<string, QuestData>(questsDictionarySize);
			for (var i = 0; i < questsDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new QuestData();
				data.DeSerialize(reader);

				quests.Add(uid, data);
			}

			var rouletteLevelsSize = reader.ReadUInt16();
			rouletteLevels = new List<RouletteLevelData>(rouletteLevelsSize);
			for (var i = 0; i < rouletteLevels.Capacity; ++i)
			{
				var data = new RouletteLevelData();
				data.DeSerialize(reader);
				rouletteLevels.Add(data);
			}

			var rouletteStreaksSize = reader.ReadUInt16();
			rouletteStreaks = new List<RouletteStreakData>(rouletteStreaksSize);
			for (var i = 0; i < rouletteStreaks.Capacity; ++i)
			{
				var data = new RouletteStreakData();
				data.DeSerialize(reader);
				rouletteStreaks.Add(data);
			}

			var shopCustomizationsDictionarySize = reader.ReadUInt16();
			shopCustomizations = new Dictionary<string, ShopCustomizationData>(shopCustomizationsDictionarySize);
			for (var i = 0; i < shopCustomizationsDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new ShopCustomizationData();
				data.DeSerialize(reader);

				shopCustomizations.Add(uid, data);
			}

			var shopLevelsSize = reader.ReadUInt16();
			shopLevels = new List<ShopLevelData>(shopLevelsSize);
			for (var i = 0; i < shopLevels.Capacity; ++i)
			{
				var data = new ShopLevelData();
				data.DeSerialize(reader);
				shopLevels.Add(data);
			}

			var shopkeeperCustomizationsDataDictionarySize = reader.ReadUInt16();
			shopkeeperCustomizationsData = new Dictionary<string, ShopkeeperCustomizationData>(shopkeeperCustomizationsDataDictionarySize);
			for (var i = 0; i < shopkeeperCustomizationsDataDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new ShopkeeperCustomizationData();
				data.DeSerialize(reader);

				shopkeeperCustomizationsData.Add(uid, data);
			}

			var craftSlotLevelsSize = reader.ReadUInt16();
			craftSlotLevels = new List<SlotData>(craftSlotLevelsSize);
			for (var i = 0; i < craftSlotLevels.Capacity; ++i)
			{
				var data = new SlotData();
				data.DeSerialize(reader);
				craftSlotLevels.Add(data);
			}

			var fusionSlotLevelsSize = reader.ReadUInt16();
			fusionSlotLevels = new List<SlotData>(fusionSlotLevelsSize);
			for (var i = 0; i < fusionSlotLevels.Capacity; ++i)
			{
				var data = new SlotData();
				data.DeSerialize(reader);
				fusionSlotLevels.Add(data);
			}

			var questSlotLevelsSize = reader.ReadUInt16();
			questSlotLevels = new List<SlotData>(questSlotLevelsSize);
			for (var i = 0; i < questSlotLevels.Capacity; ++i)
			{
				var data = new SlotData();
				data.DeSerialize(reader);
				questSlotLevels.Add(data);
			}

			var employeeSlotLevelsSize = reader.ReadUInt16();
			employeeSlotLevels = new List<SlotData>(employeeSlotLevelsSize);
			for (var i = 0; i < employeeSlotLevels.Capacity; ++i)
			{
				var data = new SlotData();
				data.DeSerialize(reader);
				employeeSlotLevels.Add(data);
			}

			var tradeSlotLevelsSize = reader.ReadUInt16();
			tradeSlotLevels = new List<SlotData>(tradeSlotLevelsSize);
			for (var i = 0; i < tradeSlotLevels.Capacity; ++i)
			{
				var data = new SlotData();
				data.DeSerialize(reader);
				tradeSlotLevels.Add(data);
			}
			
			// City trade slots are read last among the slot tables and have no Find accessor here.
			var cityTradeSlotLevelsSize = reader.ReadUInt16();
			cityTradeSlotLevels = new List<SlotData>(cityTradeSlotLevelsSize);
			for (var i = 0; i < cityTradeSlotLevels.Capacity; ++i)
			{
				var data = new SlotData();
				data.DeSerialize(reader);
				cityTradeSlotLevels.Add(data);
			}

			var starterPackagesDictionarySize = reader.ReadUInt16();
			starterPackages = new Dictionary<string, StarterPackageData>(starterPackagesDictionarySize);
			for (var i = 0; i < starterPackagesDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new StarterPackageData();
				data.DeSerialize(reader);

				starterPackages.Add(uid, data);
			}

			var temporaryPowersDictionarySize = reader.ReadUInt16();
			temporaryPowers = new Dictionary<string, TemporaryPowerData>(temporaryPowersDictionarySize);
			for (var i = 0; i < temporaryPowersDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new TemporaryPowerData();
				data.DeSerialize(reader);

				temporaryPowers.Add(uid, data);
			}

			var tutorialsDictionarySize = reader.ReadUInt16();
			tutorials = new Dictionary<string, TutorialData>(tutorialsDictionarySize);
			for (var i = 0; i < tutorialsDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new TutorialData();
				data.DeSerialize(reader);

				tutorials.Add(uid, data);
			}

			var workerLevelsSize = reader.ReadUInt16();
			workerLevels = new List<WorkerLevelData>(workerLevelsSize);
			for (var i = 0; i < workerLevels.Capacity; ++i)
			{
				var data = new WorkerLevelData();
				data.DeSerialize(reader);
				workerLevels.Add(data);
			}

			// Workers are read last. BuildItems scans them through startingRecipes, so Init must
			// come after this.
			var workersDictionarySize = reader.ReadUInt16();
			workers = new Dictionary<string, WorkerData>(workersDictionarySize);
			for (var i = 0; i < workersDictionarySize; ++i)
			{
				var uid = reader.ReadString();

				var data = new WorkerData();
				data.DeSerialize(reader);

				workers.Add(uid, data);
			}
		}
		#endregion
    }
}
