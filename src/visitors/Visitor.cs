/*
 * Holds one networked visitor slot, with its requested item, haggling state and leave time, and
 * derives prices and energy costs from it. Init registers a per-frame update that empties the slot
 * once its leave time has passed, and Shutdown unregisters it, so the two calls must be paired.
 * Prices start from an item or proxy price and are scaled by game constants. Energy costs go
 * through GetEnergyCost, which combines the item level, the customer's proficiency for the item
 * type and the customer's intelligence and patience.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Text.RegularExpressions;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Visitor : NetworkObject
	{
		public const string SELLER = "seller";
		public const string BUYER = "buyer";

		[NetworkObjectAttributeAlias("index")]
		public long Index;
		[NetworkObjectAttributeAlias("locked")]
		public bool IsLocked;

		// Customer info
		[NetworkObjectAttributeAlias("uid")]
		public Field<string> Uid;
		[NetworkObjectAttributeAlias("type")]
		public string Type;
		[NetworkObjectAttributeAlias("isCom")]
		public Field<bool> HasBeenComplimented;
		[NetworkObjectAttributeAlias("isDis")]
		public Field<bool> HasBeenDiscounted;
		[NetworkObjectAttributeAlias("isSur")]
		public Field<bool> HasBeenSurcharged;
		[NetworkObjectAttributeAlias("level")]
		public long Level;
		[NetworkObjectAttributeAlias("bargain")]
		public Field<long> BargainCount;
		[NetworkObjectAttributeAlias("surcharge")]
		public Field<long> Surcharge;
		[NetworkObjectAttributeAlias("discount")]
		public Field<long> Discount;
		[NetworkObjectAttributeAlias("reqUid")]
		public string RequestedUid;
		[NetworkObjectAttributeAlias("cCh")]
		public Field<long> CountChange;
		[NetworkObjectAttributeAlias("seed")]
		public long Seed;
		[NetworkObjectAttributeAlias("reqQual")]
		public long RequestedQuality;
		/// <summary>
		/// Read by GetRackBonus as comma-prefixed "type:number" entries.
		/// </summary>
		[NetworkObjectAttributeAlias("racks")]
		public string RackBonuses;
		/// <summary>
		/// Any value above zero makes the visitor impatient: GetSellPrice applies impatientRatio
		/// and ShouldLeave starts checking SecondsLeaveIn.
		/// </summary>
		[NetworkObjectAttributeAlias("leaveAt")]
		public long LeaveAt;
		[NetworkObjectAttributeAlias("secondsLeaveIn")]
		public FieldTime SecondsLeaveIn;

		public Action onTransactionSucceed;

		/// <summary>
		/// Looked up by Uid on every access rather than cached, so it follows Reset clearing Uid.
		/// </summary>
		public Customer Customer
		{
			get { return Game.instance.user.FindCustomerByUid(Uid); }
		}

		/// <summary>
		/// Empties the slot; Index, IsLocked, Seed, RackBonuses, Surcharge and Discount keep their
		/// values.
		/// </summary>
		public void Reset()
		{
			Uid.Set(null);
			Type = null;
			HasBeenComplimented.Set(false);
			HasBeenDiscounted.Set(false);
			HasBeenSurcharged.Set(false);
			Level = 0;
			BargainCount.Set(0);
			CountChange.Set(0);
			RequestedUid = null;
			RequestedQuality = 0;
			LeaveAt = 0;
			SecondsLeaveIn.Set(0);
		}

		public void Init()
		{
			Game.instance.gameScheduler.RegisterUpdate(UpdateVisitor, Scheduler.Priority.Ui);
		}

		public void Shutdown()
		{
			Game.instance.gameScheduler.UnregisterUpdate(UpdateVisitor);
		}

		/// <summary>
		/// Because Reset sets LeaveAt to 0, ShouldLeave turns false afterwards and the reset
		/// happens only once per departure.
		/// </summary>
		private void UpdateVisitor()
		{
			if (ShouldLeave) {
				Reset ();
			}
		}

		/// <summary>
		/// RequestedUid must resolve to item data, because its uid is compared against each
		/// candidate inside the filter.
		/// </summary>
		public List<InventoryItemProxy> GetSuggestableItems()
		{
			ItemData itemData = Game.instance.data.FindItem(RequestedUid);
			List<InventoryItemProxy> allItemsForCustomer = new List<InventoryItemProxy>(Game.instance.user.InventoryProxy.Where(
				(InventoryItemProxy item) =>
				{
					// Example: an item of level 12 and a visitor Level of 10 give a delta of 2,
					// which is kept only if it lies between the min and max suggest deltas.
					int delta = (int)(item.InventoryItem.itemData.level - Level);
					return item.Quantity > 0 &&
						Customer.CanUseItemType(item.ItemData.type) &&
                        (itemData.uid != item.InventoryItem.itemData.uid || item.Quality != RequestedQuality) &&
						(!item.IsQualityDisabled &&
						delta >= Game.instance.data.Constants.minCustomerSuggestLevelDelta &&
						delta <= Game.instance.data.Constants.maxCustomerSuggestLevelDelta);
				}));
			// Orders candidates by price per suggest energy cost, highest first, because y's ratio
			// is compared against x's. GetSuggestEnergyCost returns at least 1, so the divisor is
			// never zero.
			allItemsForCustomer.Sort
			(
				delegate (InventoryItemProxy x, InventoryItemProxy y)
				{
					float xValue = x.Price / GetSuggestEnergyCost(x.ItemData);
					return Convert.ToSingle(y.Price / GetSuggestEnergyCost(y.ItemData)).CompareTo(xValue);
				}
			);
			return allItemsForCustomer;
		}

		/// <summary>
		/// A surcharge takes precedence over a discount, and the impatience ratio then applies on
		/// top of either. Example: price 100 with surchargeRatio 1.2 gives 120, doubled to 240 by a
		/// multiplier of 2, and an impatientRatio of 0.9 brings it to 216 before rounding.
		/// </summary>
		public long GetSellPrice(ItemData itemData, InventoryItemProxy requestedItem)
		{
			double itemPrice = Convert.ToDouble((requestedItem != null) ? requestedItem.Price : itemData.price);
			if (HasBeenSurcharged)
			{
				itemPrice = Utils.RealRound((float)itemPrice * Game.instance.data.Constants.surchargeRatio);
				// The live-ops multiplier is applied after rounding, and only when it is positive.
				if (Game.instance.user.LiveOps.bonuses.visitorSurchargeMultiplier.value > 0)
				{
					itemPrice *= Game.instance.user.LiveOps.bonuses.visitorSurchargeMultiplier.value;
				}
			}
			else if (HasBeenDiscounted)
			{
				itemPrice = Utils.RealRound((float)itemPrice * Game.instance.data.Constants.discountRatio);
			}
			if (LeaveAt > 0)
			{
				itemPrice = Utils.RealRound((float)itemPrice * Game.instance.data.Constants.impatientRatio);
			}
			return (long)itemPrice;
		}

		/// <summary>
		/// Each bargain takes the price down to its rounded share of sellerBargainRatio, but always
		/// removes at least 1. Example: price 100 with a base ratio of 0.5 gives 50, and a bargain
		/// ratio of 0.8 gives 40 after one bargain and 32 after two.
		/// </summary>
		public long GetBuyPrice(ItemData itemData)
		{
			float sellPrice = Mathf.Floor((float)itemData.price * Game.instance.data.Constants.sellerBaseRatio);
			for (long nbBargain = 0; nbBargain < BargainCount; nbBargain++)
			{
				float bargainPrice = sellPrice - Utils.RealRound((float)sellPrice * Game.instance.data.Constants.sellerBargainRatio);
				sellPrice -= Mathf.Max(1, bargainPrice);
			}
			return (long)sellPrice;
		}

/// <summary>
/// Equals the rack bonus for the requested item's type, scaled and rounded by the live-ops energy
/// multiplier when that multiplier is positive. It is 0 when RequestedUid finds no item.
/// </summary>
public long SellEnergyCost 
{ get {
			ItemData itemData = Game.instance.data.FindItem(RequestedUid);
			if (itemData != null)
			{
				long rackBonuses = GetRackBonus(itemData.type);
				if (Game.instance.user.LiveOps.bonuses.visitorEnergyMultiplier.value > 0)
				{
					rackBonuses = Mathf.RoundToInt(rackBonuses * (float)Game.instance.user.LiveOps.bonuses.visitorEnergyMultiplier.value);
				}
				return rackBonuses;
			}
			return 0;
}}
		/// <summary>
		/// Adds the surcharge amount, subtracts the discount amount, and adds one BargainEnergyCost
		/// per bargain made. Example: surcharge 3 plus 2 bargains costing 4 each gives 11.
		/// </summary>
		public long RefuseEnergyCost
		{
			get
			{
				long cost = 0;
				if (HasBeenSurcharged && Surcharge > 0) cost += Surcharge;
				if (HasBeenDiscounted && Discount > 0) cost -= Discount;
				if (BargainCount != 0)
				{
					for (int i = 0; i < BargainCount; ++i) { cost += BargainEnergyCost; }
				}
				return cost;
			}
		}
		public long BuyEnergyCost { get { return SellEnergyCost; } }
		/// <summary>
		/// Surcharge multiplies by the proficiency factor, while discount and bargain divide by it,
		/// through the invertedProf flag.
		/// </summary>
		public long SurchargeEnergyCost { get { return GetEnergyCost(Game.instance.data.Constants.energySurchargeLevelRatio, false); } }
		public long DiscountEnergyCost { get { return GetEnergyCost(Game.instance.data.Constants.energyDiscountLevelRatio, true); } }
		/// <summary>
		/// The cost grows with CountChange + 1, is halved and floored when the suggested item
		/// shares the requested item's type, and never drops below 1. Example: a base of 6 after 2
		/// changes is 18, or 9 for the same type. A null item costs 1.
		/// </summary>
		public long GetSuggestEnergyCost(ItemData suggestedItem)
		{
			long cost = 0;
			if (suggestedItem != null)
			{
				cost = GetEnergyCost(suggestedItem, Game.instance.data.Constants.energySuggestLevelRatio, false) * (CountChange + 1);
				ItemData item = Game.instance.data.FindItem(RequestedUid);
				if(suggestedItem.type == item.type)
					cost = (long)Mathf.Floor(cost / 2f);
			}
			return System.Convert.ToInt64(Mathf.Max(1, cost));
		}

		public long BargainEnergyCost { get { return GetEnergyCost(Game.instance.data.Constants.energyBargainLevelRatio, true); } }

		/// <summary>
		/// Refills a share of the missing energy, worked in hundredths so the arithmetic stays in
		/// integers, with a floor of 2. Example: capacity 50, energy 30 and ratio 0.25 give 2000 *
		/// 25 / 10000 = 5.
		/// </summary>
		public long ComplimentEnergyGain
		{
			get
			{
				long energyMissing = (Convert.ToInt64(Game.instance.user.Modifier.value["energy_capacity"]) - Game.instance.user.Energy) * 100;
				long ratio = Convert.ToInt64(Game.instance.data.Constants.energyComplimentRefillRatio * 100);
				long total = (energyMissing * ratio) / 10000;
				return Math.Max(2, total);
			}
		}

		public void TransactionSucceed()
		{
			Utils.Fire(onTransactionSucceed);
		}

		/// <summary>
		/// True only when a leave time is set and the SecondsLeaveIn deadline is earlier than the
		/// local time now.
		/// </summary>
		public bool ShouldLeave
		{
			get
			{
				return LeaveAt > 0 && SecondsLeaveIn.Get() < DateTime.Now;
			}
		}

		private long GetEnergyCost(float levelRatio, bool invertedProf)
		{
			ItemData item = Game.instance.data.FindItem(RequestedUid);
			return GetEnergyCost(item, levelRatio, invertedProf);
		}
		/// <summary>
		/// Starts from item level times the ratio, then applies proficiency and stat adjustments,
		/// rounds, and keeps the result at least 1. Returns 0 when the item or customer data is
		/// missing.
		/// </summary>
		private long GetEnergyCost(ItemData itemData, float levelRatio, bool invertedProf)
		{
			CustomerData customerData = Game.instance.data.FindCustomer(Uid);
			Customer customer = this.Customer;
			if (itemData != null && customerData != null)
			{
				float cost = itemData.level * levelRatio;
				// energyProficiencies: energyProfBMult, energyProfCMult, energyProfDMult
				string prof = customer.GetProficiencyForType(itemData.type);
				// Proficiency B, C and an empty proficiency each have their own factor, divided
				// rather than multiplied when invertedProf is set; any other value leaves the cost
				// unchanged.
				if (prof == "B") {
					if (invertedProf) cost /= Game.instance.data.Constants.energyProfBMult;
					else cost *= Game.instance.data.Constants.energyProfBMult;
				} else if (prof == "C") {
					if (invertedProf) cost /= Game.instance.data.Constants.energyProfCMult;
					else cost *= Game.instance.data.Constants.energyProfCMult;
				} else if (string.IsNullOrEmpty(prof)) {
					if (invertedProf) cost /= Game.instance.data.Constants.energyProfDMult;
					else cost *= Game.instance.data.Constants.energyProfDMult;
				}
				// Each stat shifts the multiplier by its constant times (stat - 5) / 5. Example:
				// intelligence 10 with a constant of 0.2 adds 0.2, and patience 5 adds nothing,
				// giving 1.2.
				float intelMultiplier = 1;
				intelMultiplier += Game.instance.data.Constants.energyIntelligenceMultiplier * (System.Convert.ToSingle(customerData.intelligence) - 5) / 5;
				intelMultiplier += Game.instance.data.Constants.energyPatienceMultiplier * (System.Convert.ToSingle(customerData.patience) - 5) / 5;
				cost *= intelMultiplier;

				return Convert.ToInt64(Mathf.Max(1, Convert.ToSingle(Utils.RealRound(cost))));
			}
			return 0;
		}

		/// <summary>
		/// Returns the digits that follow ",type:" in RackBonuses, so every entry, the first
		/// included, needs a leading comma. Example: ",x:3,y:2" gives 2 for type y. The result is 1
		/// when the string is empty.
		/// </summary>
		private long GetRackBonus(string itemType)
		{
			if (!string.IsNullOrEmpty(RackBonuses))
			{
				Regex re = new Regex(string.Format(@"\,{0}:([0-9]+)", itemType));
				var values = re.Match(RackBonuses);
				if (values != null && values.Groups.Count == 2)
				{
					return Convert.ToInt64(values.Groups[1].Value);
				}
			}
			return 1;
		}
	}
}
