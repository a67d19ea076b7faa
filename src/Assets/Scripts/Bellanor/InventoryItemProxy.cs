/*
 * Wraps one InventoryItem together with a quality number so that callers can treat a single
 * quality tier as its own item. Quantity reads and writes the matching per-quality counter. Price
 * and DefaultPrice scale a base price by the quality's multiplier from the game constants. Power,
 * IsQualityDisabled, ToggleQuality and RepairGemCost pass the quality (or the proxy itself) on to
 * InventoryItem. The proxy stores only a reference and an int, so every read reflects the wrapped
 * item's current state.
 */
using System;

namespace Bellanor
{
	public class InventoryItemProxy
	{
		/// <summary>
		/// Shared reference to the wrapped item. The constructor does not copy it, so writes
		/// through Quantity change that item for every other holder.
		/// </summary>
		private InventoryItem _InventoryItem;
		/// <summary>
		/// Expected to range from 0 to 16, matching the Q through Q16 counters and the quality1
		/// through quality16 multipliers.
		/// </summary>
		private int _Quality;		
		
		public InventoryItemProxy(InventoryItem ii, int quality)
		{
			_InventoryItem = ii;
			_Quality = quality;
		}

		public InventoryItem InventoryItem { get { return _InventoryItem; } }
		public ItemData ItemData { get { return _InventoryItem.itemData; } }
		public int Quality { get { return _Quality; } }
		public string Uid { get { return _InventoryItem.Uid; } }
		public Int64 Quantity
		{
			get
			{
				// The default label sits together with case 0. Any quality outside 0 to 16,
				// negative ones included, therefore reads the base counter Q.
				switch (Quality)
				{
					default:
					case 0:
						return _InventoryItem.Q;
					case 1:
						return _InventoryItem.Q1;
					case 2:
						return _InventoryItem.Q2;
					case 3:
						return _InventoryItem.Q3;
					case 4:
						return _InventoryItem.Q4;
					case 5:
						return _InventoryItem.Q5;
					case 6:
						return _InventoryItem.Q6;
					case 7:
						return _InventoryItem.Q7;
					case 8:
						return _InventoryItem.Q8;
					case 9:
						return _InventoryItem.Q9;
					case 10:
						return _InventoryItem.Q10;
					case 11:
						return _InventoryItem.Q11;
					case 12:
						return _InventoryItem.Q12;
					case 13:
						return _InventoryItem.Q13;
					case 14:
						return _InventoryItem.Q14;
					case 15:
						return _InventoryItem.Q15;
					case 16:
						return _InventoryItem.Q16;
				}
			}
			set
			{
				// The same mapping as the getter. An out-of-range quality writes into Q, so a bad
				// quality silently changes the base stack.
				switch (Quality)
				{
					default:
					case 0:
						_InventoryItem.Q.value = value;
						break;
					case 1:
						_InventoryItem.Q1.value = value;
						break;
					case 2:
						_InventoryItem.Q2.value = value;
						break;
					case 3:
						_InventoryItem.Q3.value = value;
						break;
					case 4:
						_InventoryItem.Q4.value = value;
						break;
					case 5:
						_InventoryItem.Q5.value = value;
						break;
					case 6:
						_InventoryItem.Q6.value = value;
						break;
					case 7:
						_InventoryItem.Q7.value = value;
						break;
					case 8:
						_InventoryItem.Q8.value = value;
						break;
					case 9:
						_InventoryItem.Q9.value = value;
						break;
					case 10:
						_InventoryItem.Q10.value = value;
						break;
					case 11:
						_InventoryItem.Q11.value = value;
						break;
					case 12:
						_InventoryItem.Q12.value = value;
						break;
					case 13:
						_InventoryItem.Q13.value = value;
						break;
					case 14:
						_InventoryItem.Q14.value = value;
						break;
					case 15:
						_InventoryItem.Q15.value = value;
						break;
					case 16:
						_InventoryItem.Q16.value = value;
						break;
				}
			}
		}
		public Int64 Price
		{
			get
			{
				// Quality 0 or below skips scaling entirely and returns the item's price
				// unchanged.
				if (Quality > 0)
				{
					Double price = (Int64)InventoryItem.Price;
					// A quality above 16 matches no case, so price keeps its base value and is
					// only floored.
					switch (Quality)
					{
						case 1:
							price *= Game.instance.data.Constants.quality1Multiplier;
							break;
						case 2:
							price *= Game.instance.data.Constants.quality2Multiplier;
							break;
						case 3:
							price *= Game.instance.data.Constants.quality3Multiplier;
							break;
						case 4:
							price *= Game.instance.data.Constants.quality4Multiplier;
							break;
						case 5:
							price *= Game.instance.data.Constants.quality5Multiplier;
							break;
						case 6:
							price *= Game.instance.data.Constants.quality6Multiplier;
							break;
						case 7:
							price *= Game.instance.data.Constants.quality7Multiplier;
							break;
						case 8:
							price *= Game.instance.data.Constants.quality8Multiplier;
							break;
						case 9:
							price *= Game.instance.data.Constants.quality9Multiplier;
							break;
						case 10:
							price *= Game.instance.data.Constants.quality10Multiplier;
							break;
						case 11:
							price *= Game.instance.data.Constants.quality11Multiplier;
							break;
						case 12:
							price *= Game.instance.data.Constants.quality12Multiplier;
							break;
						case 13:
							price *= Game.instance.data.Constants.quality13Multiplier;
							break;
						case 14:
							price *= Game.instance.data.Constants.quality14Multiplier;
							break;
						case 15:
							price *= Game.instance.data.Constants.quality15Multiplier;
							break;
						case 16:
							price *= Game.instance.data.Constants.quality16Multiplier;
							break;
					}
					// Floor rather than round: a base of 99 with a multiplier of 1.25 gives
					// 123.75, which becomes 123.
					return (Int64)Math.Floor(price);
				}
				else
					return (Int64)InventoryItem.Price;
			}
		}
		/// <summary>
		/// Follows the same scaling as Price, but starts from the static catalogue price in
		/// itemData instead of the item's own Price.
		/// </summary>
		public Int64 DefaultPrice
		{
			get
			{
				if (Quality > 0)
				{
					Double price = InventoryItem.itemData.price;
					switch (Quality)
					{
						case 1:
							price *= Game.instance.data.Constants.quality1Multiplier;
							break;
						case 2:
							price *= Game.instance.data.Constants.quality2Multiplier;
							break;
						case 3:
							price *= Game.instance.data.Constants.quality3Multiplier;
							break;
						case 4:
							price *= Game.instance.data.Constants.quality4Multiplier;
							break;
						case 5:
							price *= Game.instance.data.Constants.quality5Multiplier;
							break;
						case 6:
							price *= Game.instance.data.Constants.quality6Multiplier;
							break;
						case 7:
							price *= Game.instance.data.Constants.quality7Multiplier;
							break;
						case 8:
							price *= Game.instance.data.Constants.quality8Multiplier;
							break;
						case 9:
							price *= Game.instance.data.Constants.quality9Multiplier;
							break;
						case 10:
							price *= Game.instance.data.Constants.quality10Multiplier;
							break;
						case 11:
							price *= Game.instance.data.Constants.quality11Multiplier;
							break;
						case 12:
							price *= Game.instance.data.Constants.quality12Multiplier;
							break;
						case 13:
							price *= Game.instance.data.Constants.quality13Multiplier;
							break;
						case 14:
							price *= Game.instance.data.Constants.quality14Multiplier;
							break;
						case 15:
							price *= Game.instance.data.Constants.quality15Multiplier;
							break;
						case 16:
							price *= Game.instance.data.Constants.quality16Multiplier;
							break;
					}
					return (Int64)Math.Floor(price);
				}
				else
					return InventoryItem.itemData.price;
			}
		}
		/// <summary>
		/// GetItemPower's result is rounded to the nearest whole number, so 12.6 reports as 13.
		/// </summary>
		public Int64 Power { get { return (Int64)Math.Round(InventoryItem.GetItemPower(ItemData, Quality)); } }
		public Boolean IsQualityDisabled { get { return InventoryItem.IsQualityDisabled(Quality); } }
		public Boolean ToggleQuality() { return InventoryItem.ToggleQuality(Quality); }
		/// <summary>
		/// Passes the whole proxy rather than just the quality, so the cost calculation can read
		/// both the item and its tier.
		/// </summary>
		public Int64 RepairGemCost { get { return InventoryItem.CalculateRepairCost(this); } }
	}
}
