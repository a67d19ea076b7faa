/*
 * Keeps one item of the user's inventory: its stock in 17 quality fields, a bitmask of disabled
 * qualities, and network-synced crafting data, plus the crafting checks built on them.
 * BuildRequirements turns the item's static data and per-uid cost modifiers into a bill keyed by
 * resource uid or by item uid and quality. With auto, a component the user lacks but can craft is
 * expanded one level into its own costs. HaveRequirements, GetHighestComponentsQuality and
 * MissingAutoItemRequirement compare that bill with the user's stock, and HaveDisciplines and
 * MissingAutoDisciplines do the same for disciplines. Static helpers scale price, power and repair
 * cost by quality multipliers from the game constants.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class InventoryItem : NetworkObject
	{
		/// <summary>
		/// One line of a crafting bill: a resource by uid, or an item by uid at a minimum quality,
		/// with the quantity summed over every source that adds it.
		/// </summary>
		public class Requirement
		{
			public enum Type
			{
				Resource,
				Item
			}

			public Type type;
			public string uid;
			public long quality;
			public long quantity;
		}

		/// <summary>
		/// What MissingAutoItemRequirement returns: the data and minimum quality of the first item
		/// requirement the stock cannot cover.
		/// </summary>
		public class MissingItemRequirement
		{
			public ItemData iData;
			public long quality;
		}

		/// <summary>
		/// The 17 qualities 0 to 16, one per stock field Q to Q16; TotalQuantity iterates these and
		/// GetHighestQuality uses the length as its upper bound.
		/// </summary>
		public static readonly int[] QUALITIES = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

		/// <summary>
		/// Item type codes grouped per equipment type, as GetRelatedItemTypes returns them; a type
		/// without an entry here makes that lookup throw KeyNotFoundException.
		/// </summary>
		public static readonly Dictionary<Customer.EquipmentType, string[]> ITEM_TYPES = new Dictionary<Customer.EquipmentType, string[]>()
		{
			{ Customer.EquipmentType.Weapon,      new string[] { "ws", "wd", "wa", "wp", "wm", "wt", "wb", "wg" } },
			{ Customer.EquipmentType.BodyArmor,   new string[] { "ah", "am", "al" } },
			{ Customer.EquipmentType.HelmetArmor, new string[] { "hh", "hl" } },
			{ Customer.EquipmentType.GloveArmor,  new string[] { "gh", "gl" } },
			{ Customer.EquipmentType.BootArmor,   new string[] { "bh", "bl" } },
			{ Customer.EquipmentType.Jewelry,     new string[] { "xl", "xp", "xr" } },
			{ Customer.EquipmentType.Usable,      new string[] { "s", "uh", "up", "us", "uw" } },
		};

		[NetworkObjectAttributeAlias("uid")]        public string Uid;
		[NetworkObjectAttributeAlias("level")]      public Field<long> Level;
		[NetworkObjectAttributeAlias("crafted")]    public Field<long> Crafted;
		[NetworkObjectAttributeAlias("canCraft")]   public Field<bool> CanCraft;
		[NetworkObjectAttributeAlias("minQuality")] public Field<long> MinQuality;
		[NetworkObjectAttributeAlias("price")]      public Field<long> Price;
		[NetworkObjectAttributeAlias("craftingTime")] public long craftingTime;
		[NetworkObjectAttributeAlias("favorite")]   public Field<bool> IsFavorite;
		/// <summary>
		/// Bit n set means quality n is disabled; see IsQualityDisabled and ToggleQuality.
		/// </summary>
		[NetworkObjectAttributeAlias("disabled")]   public Field<long> DisabledQualities;
		[NetworkObjectAttributeAlias("lastCraft")]  public Field<long> LastCraft;
		[NetworkObjectAttributeAlias("unlockDate")] public Field<long> UnlockDate;
		[NetworkObjectAttributeAlias("sold")]       public Field<long> SoldCount;
		[NetworkObjectAttributeAlias("traded")]     public Field<long> TradedCount;
		/// <summary>
		/// Per-uid amounts added to the per-unit cost of a resource or component when requirements
		/// are built; InitInventoryItem starts it empty.
		/// </summary>
		[NetworkObjectAttributeAlias("modRes")]     public Field<Dictionary<string, object>> ModifiedResources;
		[NetworkObjectAttributeAlias("powers")]     public Field<Dictionary<string, object>> EquipPowers;

		/// <summary>
		/// Stock count per quality: Q holds quality 0 and Q1 to Q16 the qualities of the same
		/// number; GetQuantityField maps a quality to its field.
		/// </summary>
		[NetworkObjectAttributeAlias("q")]   public Field<long> Q;
		[NetworkObjectAttributeAlias("q1")]  public Field<long> Q1;
		[NetworkObjectAttributeAlias("q2")]  public Field<long> Q2;
		[NetworkObjectAttributeAlias("q3")]  public Field<long> Q3;
		[NetworkObjectAttributeAlias("q4")]  public Field<long> Q4;
		[NetworkObjectAttributeAlias("q5")]  public Field<long> Q5;
		[NetworkObjectAttributeAlias("q6")]  public Field<long> Q6;
		[NetworkObjectAttributeAlias("q7")]  public Field<long> Q7;
		[NetworkObjectAttributeAlias("q8")]  public Field<long> Q8;
		[NetworkObjectAttributeAlias("q9")]  public Field<long> Q9;
		[NetworkObjectAttributeAlias("q10")] public Field<long> Q10;
		[NetworkObjectAttributeAlias("q11")] public Field<long> Q11;
		[NetworkObjectAttributeAlias("q12")] public Field<long> Q12;
		[NetworkObjectAttributeAlias("q13")] public Field<long> Q13;
		[NetworkObjectAttributeAlias("q14")] public Field<long> Q14;
		[NetworkObjectAttributeAlias("q15")] public Field<long> Q15;
		[NetworkObjectAttributeAlias("q16")] public Field<long> Q16;

		public ItemData itemData
		{
			// Looked up again from Uid on each access, so Uid must be set before anything that
			// reads item data.
			get { return Game.instance.data.FindItem(Uid); }
		}

		public bool IsNormalItem
		{
			get { return itemData.type != "si" && itemData.type != "ch"; }
		}

		public long LastActivity
		{
			get { return Math.Max((long)LastCraft, (long)UnlockDate); }
		}

		public ItemUnlockData currentUnlock
		{
			// Only levels below 5 have a next unlock; at level 3 this asks for unlock index 4, and
			// at 5 or above it is null.
			get { return Level < 5 ? GetUnlock(Level + 1) : null; }
		}

		public static InventoryItem InitInventoryItem(string uid, bool canCraft)
		{
			InventoryItem ii = new InventoryItem();
			// Uid has to be set through UpdateFrom before the next line, because Price reads
			// itemData, which is looked up by Uid.
			ii.UpdateFrom(new Dictionary<string, object>() { { "uid", uid } });
			ii.Price.Set((long)ii.itemData.price);
			ii.CanCraft.Set(canCraft);
			ii.ModifiedResources.value = new Dictionary<string, object>();
			Game.instance.user.Inventory.Add(ii);
			return ii;
		}

		public Field<long> GetQuantityField(long quality)
		{
			switch (quality)
			{
				case 1: return Q1;
				case 2: return Q2;
				case 3: return Q3;
				case 4: return Q4;
				case 5: return Q5;
				case 6: return Q6;
				case 7: return Q7;
				case 8: return Q8;
				case 9: return Q9;
				case 10: return Q10;
				case 11: return Q11;
				case 12: return Q12;
				case 13: return Q13;
				case 14: return Q14;
				case 15: return Q15;
				case 16: return Q16;
				// Quality 0 and any value outside 1 to 16 all fall to Q.
				default: return Q;
			}
		}

		public void AddQuantityForQuality(long quantity, long quality)
		{
			Field<long> field = GetQuantityField(quality);
			// A negative quantity takes stock away.
			field.Set(field + quantity);
		}

		/// <summary>
		/// Sums the stock of every quality at or above minQuality; the default 0 includes Q.
		/// Example: Q2=3, Q5=1 and minQuality 3 give 1.
		/// </summary>
		public long TotalQuantity(long minQuality = 0)
		{
			long total = 0;
			foreach (int q in QUALITIES)
			{
				if (q >= minQuality)
					total += GetQuantityField(q);
			}
			return total;
		}

		/// <summary>
		/// Walks qualities upward from the requested one, subtracting each stocked amount until
		/// quantity is covered, and returns the last quality that had stock, or the requested one
		/// if none had. Example: quality 2, quantity 3, Q2=1, Q3=0, Q4=5: quality 2 leaves 2,
		/// quality 3 is skipped, quality 4 covers the rest, so the result is 4. If stock never
		/// covers quantity, the walk runs on to 16.
		/// </summary>
		public long GetHighestQuality(long quality, long quantity)
		{
			long highest = quality;
			for (long q = quality; quantity > 0 && q < QUALITIES.Length; q++)
			{
				long count = GetQuantityField(q);
				if (count > 0)
				{
					highest = q;
					quantity -= count;
				}
			}
			return highest;
		}

		public bool IsQualityDisabled(long quality)
		{
			// Tests the bit for this quality: quality 3 tests 8, so a mask of 10 (bits 1 and 3)
			// reports qualities 1 and 3 disabled.
			return (DisabledQualities & (1L << (int)quality)) != 0;
		}

		public bool ToggleQuality(long quality)
		{
			// XOR flips only this quality's bit; the return value is the state after the flip.
			DisabledQualities.Set(DisabledQualities ^ (1L << (int)quality));
			return IsQualityDisabled(quality);
		}

		public ItemUnlockData GetUnlock(long index)
		{
			return Game.instance.data.FindItemUnlock(Uid, index);
		}

		public long GetUnlockRequirement(long level)
		{
			ItemUnlockData unlock = GetUnlock(level);
			// A level without unlock data needs 0.
			return unlock != null ? unlock.required : 0;
		}

		/// <summary>
		/// Extra per-unit cost for a uid, read from ModifiedResources; it is 0 when the map is null
		/// or has no entry, and the stored value is converted from whatever numeric type it holds.
		/// </summary>
		long ModifiedCost(string uid)
		{
			object value;
			if (ModifiedResources.value != null && ModifiedResources.value.TryGetValue(uid, out value))
				return Convert.ToInt64(value);
			return 0;
		}

		static void AddRequirement(Dictionary<string, Requirement> requirements, Requirement.Type type, string uid, long quality, long quantity)
		{
			// Zero or negative totals, such as a base cost cancelled by a negative modifier, add
			// nothing.
			if (quantity <= 0)
				return;
			// Resources merge by uid alone and items by uid and quality, so one item needed at two
			// qualities stays as two entries; item "x" at quality 2 has key "x_2".
			string key = type == Requirement.Type.Resource ? uid : uid + "_" + quality;
			Requirement req;
			if (!requirements.TryGetValue(key, out req))
			{
				req = new Requirement() { type = type, uid = uid, quality = quality };
				requirements.Add(key, req);
			}
			// Quantities add up, so a resource needed both by this item and by an auto-crafted
			// component ends up in one entry.
			req.quantity += quantity;
		}

		/// <summary>
		/// Fills or extends requirements with the cost of quantity units: each resource and both
		/// component slots cost (base + modifier) × quantity. Example: base 4, modifier −1 and
		/// quantity 3 give 9. Passing an existing dictionary merges into it, which
		/// BuildItemRequirement uses for nested components.
		/// </summary>
		public Dictionary<string, Requirement> BuildRequirements(long quantity, bool auto, Dictionary<string, Requirement> requirements = null)
		{
			if (requirements == null)
				requirements = new Dictionary<string, Requirement>();
			foreach (var kvp in itemData.resources)
			{
				AddRequirement(requirements, Requirement.Type.Resource, kvp.Key, 0, (kvp.Value + ModifiedCost(kvp.Key)) * quantity);
			}
			BuildItemRequirement(requirements, itemData.item1, itemData.i1q, (itemData.i1c + ModifiedCost(itemData.item1)) * quantity, auto);
			BuildItemRequirement(requirements, itemData.item2, itemData.i2q, (itemData.i2c + ModifiedCost(itemData.item2)) * quantity, auto);
			return requirements;
		}

		/// <summary>
		/// Without auto, or when stock at the quality covers the need, or when the component cannot
		/// be auto-crafted, the full amount is required as an item.
		/// </summary>
		void BuildItemRequirement(Dictionary<string, Requirement> requirements, string uid, long quality, long quantity, bool auto)
		{
			if (string.IsNullOrEmpty(uid) || quantity <= 0)
				return;
			InventoryItem component = Game.instance.user.FindInventoryItemByUid(uid);
			long owned = component != null ? component.TotalQuantity(quality) : 0;
			if (!auto || owned >= quantity || !CanAutoCraft(component, quality))
			{
				AddRequirement(requirements, Requirement.Type.Item, uid, quality, quantity);
				return;
			}
			// Otherwise only the owned part is required as an item and the rest becomes the
			// component's own costs. Example: need 5, own 2: an item entry of 2 plus the
			// component's costs for 3 units. With nothing owned, the zero entry is dropped. The
			// nested call passes auto false, so expansion goes one level deep.
			AddRequirement(requirements, Requirement.Type.Item, uid, quality, owned);
			component.BuildRequirements(quantity - owned, false, requirements);
		}

		static bool CanAutoCraft(InventoryItem component, long quality)
		{
			// The component must exist, be craftable and not be of type "si" or "ch", and the
			// required quality must not exceed its MinQuality.
			return component != null && component.CanCraft && component.IsNormalItem && quality <= component.MinQuality;
		}

		/// <summary>
		/// Builds the bill for quantity units and checks each entry against the user's stock:
		/// resources against Stored, items against TotalQuantity at the entry's quality, with
		/// onlyItems skipping resources. Any shortfall gives false; an empty bill gives true.
		/// </summary>
		public bool HaveRequirements(long quantity = 1, bool auto = false, bool onlyItems = false)
		{
			foreach (Requirement req in BuildRequirements(quantity, auto).Values)
			{
				if (req.type == Requirement.Type.Resource)
				{
					if (onlyItems)
						continue;
					Resource resource = Game.instance.user.FindResourceByUid(req.uid);
					if (resource == null || resource.Stored < req.quantity)
						return false;
				}
				else
				{
					InventoryItem component = Game.instance.user.FindInventoryItemByUid(req.uid);
					if (component == null || component.TotalQuantity(req.quality) < req.quantity)
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// For one unit without auto, finds for each item requirement the highest quality
		/// GetHighestQuality would draw from, and returns the largest one above its required
		/// quality. It returns 0 when every requirement is met at its own quality or has no stock.
		/// </summary>
		public long GetHighestComponentsQuality()
		{
			long highest = 0;
			foreach (Requirement req in BuildRequirements(1, false).Values)
			{
				if (req.type != Requirement.Type.Item)
					continue;
				InventoryItem component = Game.instance.user.FindInventoryItemByUid(req.uid);
				if (component == null)
					continue;
				long quality = component.GetHighestQuality(req.quality, req.quantity);
				if (quality > req.quality && quality > highest)
					highest = quality;
			}
			return highest;
		}

		/// <summary>
		/// The components BuildItemRequirement would expand for a single unit: those whose stock at
		/// the required quality is below count plus modifier and that CanAutoCraft allows.
		/// </summary>
		List<InventoryItem> AutoCraftedComponents()
		{
			List<InventoryItem> components = new List<InventoryItem>();
			string[] uids = new string[] { itemData.item1, itemData.item2 };
			long[] qualities = new long[] { itemData.i1q, itemData.i2q };
			long[] counts = new long[] { itemData.i1c, itemData.i2c };
			for (int i = 0; i < uids.Length; i++)
			{
				if (string.IsNullOrEmpty(uids[i]))
					continue;
				InventoryItem component = Game.instance.user.FindInventoryItemByUid(uids[i]);
				if (component != null && component.TotalQuantity(qualities[i]) < counts[i] + ModifiedCost(uids[i]) && CanAutoCraft(component, qualities[i]))
					components.Add(component);
			}
			return components;
		}

		/// <summary>
		/// Every discipline keyed in the item's data must be present and true in disciplines; with
		/// auto, each auto-crafted component is checked the same way, one level deep.
		/// </summary>
		public bool HaveDisciplines(Dictionary<string, bool> disciplines, bool auto)
		{
			foreach (string discipline in itemData.disciplines.Keys)
			{
				bool available;
				if (!disciplines.TryGetValue(discipline, out available) || !available)
					return false;
			}
			if (auto)
			{
				foreach (InventoryItem component in AutoCraftedComponents())
				{
					if (!component.HaveDisciplines(disciplines, false))
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Distinct disciplines missing from the user's current set, collected from auto-crafted
		/// components only; the item's own disciplines are not listed.
		/// </summary>
		public List<string> MissingAutoDisciplines
		{
			get
			{
				List<string> missing = new List<string>();
				Dictionary<string, bool> current = Game.instance.user.CurrentDisciplines;
				foreach (InventoryItem component in AutoCraftedComponents())
				{
					foreach (string discipline in component.itemData.disciplines.Keys)
					{
						bool available;
						if ((!current.TryGetValue(discipline, out available) || !available) && !missing.Contains(discipline))
							missing.Add(discipline);
					}
				}
				return missing;
			}
		}

		/// <summary>
		/// Builds the auto bill for one unit and returns the first item entry in the dictionary's
		/// enumeration that stock cannot cover, or null when all are covered.
		/// </summary>
		public MissingItemRequirement MissingAutoItemRequirement()
		{
			foreach (Requirement req in BuildRequirements(1, true).Values)
			{
				if (req.type != Requirement.Type.Item)
					continue;
				InventoryItem component = Game.instance.user.FindInventoryItemByUid(req.uid);
				if (component == null || component.TotalQuantity(req.quality) < req.quantity)
					return new MissingItemRequirement() { iData = Game.instance.data.FindItem(req.uid), quality = req.quality };
			}
			return null;
		}

		public static float GetQualityMultiplier(int quality)
		{
			ConstantsData c = Game.instance.data.Constants;
			switch (quality)
			{
				case 1: return c.quality1Multiplier;
				case 2: return c.quality2Multiplier;
				case 3: return c.quality3Multiplier;
				case 4: return c.quality4Multiplier;
				case 5: return c.quality5Multiplier;
				case 6: return c.quality6Multiplier;
				case 7: return c.quality7Multiplier;
				case 8: return c.quality8Multiplier;
				case 9: return c.quality9Multiplier;
				case 10: return c.quality10Multiplier;
				case 11: return c.quality11Multiplier;
				case 12: return c.quality12Multiplier;
				case 13: return c.quality13Multiplier;
				case 14: return c.quality14Multiplier;
				case 15: return c.quality15Multiplier;
				case 16: return c.quality16Multiplier;
				// Quality 0 and out-of-range values keep the base value.
				default: return 1f;
			}
		}

		static float GetQualityEquipMultiplier(long quality)
		{
			ConstantsData c = Game.instance.data.Constants;
			switch (quality)
			{
				case 1: return c.quality1EquipMultiplier;
				case 2: return c.quality2EquipMultiplier;
				case 3: return c.quality3EquipMultiplier;
				case 4: return c.quality4EquipMultiplier;
				case 5: return c.quality5EquipMultiplier;
				case 6: return c.quality6EquipMultiplier;
				case 7: return c.quality7EquipMultiplier;
				case 8: return c.quality8EquipMultiplier;
				case 9: return c.quality9EquipMultiplier;
				case 10: return c.quality10EquipMultiplier;
				case 11: return c.quality11EquipMultiplier;
				case 12: return c.quality12EquipMultiplier;
				case 13: return c.quality13EquipMultiplier;
				case 14: return c.quality14EquipMultiplier;
				case 15: return c.quality15EquipMultiplier;
				case 16: return c.quality16EquipMultiplier;
				// Unlike GetQualityMultiplier, quality 0 and out-of-range values use a constant of
				// their own.
				default: return c.quality0EquipMultiplier;
			}
		}

		public static long FindItemPriceByQuality(ItemData itemData, long quality)
		{
			// Example: price 100 at a multiplier of 1.5 gives 150; Math.Floor drops any fraction.
			return (long)Math.Floor(itemData.price * GetQualityMultiplier((int)quality));
		}

		public static double GetItemPower(ItemData itemData, long quality)
		{
			return itemData.power * GetQualityEquipMultiplier(quality);
		}

		public static string GetItemName(ItemData itemData, long quality)
		{
			// A positive quality is prefixed with the localized text for key "item_quality_" plus
			// the number; quality 0 keeps the plain name.
			if (quality > 0)
				return string.Format("{0} {1}", Game.instance.data.GetText("item_quality_" + quality), itemData.name);
			return itemData.name;
		}

		public static long CalculateRepairCost(ItemData itemData, int quality)
		{
			// The item level times the quality multiplier, divided by 5 and rounded up, with a
			// minimum of 1. Example: level 12 at multiplier 1 gives ceil(2.4) = 3, and level 0
			// still costs 1.
			return Math.Max(1L, (long)Math.Ceiling(itemData.level * GetQualityMultiplier(quality) / 5f));
		}

		public static long CalculateRepairCost(string uid, int quality)
		{
			return CalculateRepairCost(Game.instance.data.FindItem(uid), quality);
		}

		public static long CalculateRepairCost(InventoryItemProxy proxy)
		{
			return CalculateRepairCost(proxy.ItemData, proxy.Quality);
		}

		public static string[] GetRelatedItemTypes(Customer.EquipmentType type)
		{
			return ITEM_TYPES[type];
		}
	}
}
