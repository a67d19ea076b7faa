/*
 * Describes trade slots and their contents as networked objects: TradeItemData and TradeData
 * describe what is traded, and Trade holds one slot with its lock, premium, timing and city flags.
 * Trade also derives values from game constants and the current user: whether the slot counts as
 * going into cooldown, the gold and gem tax rates, and which chest keys the user's chest counts
 * have not reached the trade thresholds for.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class TradeItemData : NetworkObject
	{
		[NetworkObjectAttributeAlias("itemUid")]
		public string ItemUid;
		[NetworkObjectAttributeAlias("quality")]
		public long Quality;
		[NetworkObjectAttributeAlias("gold")]
		public long Gold;
		[NetworkObjectAttributeAlias("gems")]
		public long Gems;
		[NetworkObjectAttributeAlias("count")]
		public long Count;
		[NetworkObjectAttributeAlias("tradeKey")]
		public string TradeKey;
		[NetworkObjectAttributeAlias("userId")]
		public string UserId;

		private ItemData _itemData;

		public ItemData ItemData
		{
			get
			{
				// Only a non-null lookup is cached; if the lookup yields null, it runs again on
				// every read.
				if (_itemData == null)
				{
					_itemData = Game.instance.data.FindItem(ItemUid);
				}
				return _itemData;
			}
		}

		public long Power
		{
			get
			{
				// Math.Round uses banker's rounding, so a power of 12.5 becomes 12 and 13.5
				// becomes 14.
				return (long)(Math.Round(InventoryItem.GetItemPower(ItemData, Quality)));
			}
		}

	}

	[NetworkObjectMetaData]
	public class TradeData : NetworkObject
	{
		[NetworkObjectAttributeAlias("type")]
		public string Type;
		[NetworkObjectAttributeAlias("userName")]
		public string Username;
		[NetworkObjectAttributeAlias("userId")]
		public string UserId;
		[NetworkObjectAttributeAlias("uid")]
		public string Uid;
		[NetworkObjectAttributeAlias("gold")]
		public long Gold;
		[NetworkObjectAttributeAlias("oGold")]
		public long OriginalGold;
		[NetworkObjectAttributeAlias("gems")]
		public long Gems;
		[NetworkObjectAttributeAlias("oGems")]
		public long OriginalGems;
		[NetworkObjectAttributeAlias("quality")]
		public long Quality;
		[NetworkObjectAttributeAlias("quantity")]
		public long Quantity;
	}

	[NetworkObjectMetaData]
	public class Trade : NetworkObject
	{
		public const string REQUEST = "request";
		public const string OFFER = "offer";
		public const string CITY = "city";

		[NetworkObjectAttributeAlias("index")]
		public long Index;
		[NetworkObjectAttributeAlias("locked")]
		public Field<bool> Locked;
		[NetworkObjectAttributeAlias("premium")]
		public Field<bool> Premium;
		[NetworkObjectAttributeAlias("creation")]
		public Field<long> Creation;
		[NetworkObjectAttributeAlias("incoming")]
		public Field<long> Incoming;
		[NetworkObjectAttributeAlias("cooldown")]
		public Field<long> Cooldown;
		[NetworkObjectAttributeAlias("hasSold")]
		public Field<bool> hasSoldAny;
		[NetworkObjectAttributeAlias("isCity")]
		public Field<bool> IsCity;
		[NetworkObjectAttributeAlias("data")]
		public TradeData Data;
		[NetworkObjectAttributeAlias("cooldownCompletedIn")]
		public FieldTime CooldownLocalCompleteAt;

		public bool willBeInCooldown
		{
			get
			{
				// Premium slots never cool down, nor do non-city slots that have sold or hold a
				// request; otherwise a city slot that has sold always does.
				if (Premium)
				{
					return false;
				}
				else if (!IsCity)
				{
					 if (hasSoldAny || (Data != null && Data.Type == REQUEST))
						return false;
				}

				if (IsCity && hasSoldAny)
					return true;

				// Creation is in milliseconds and the constants are in seconds, hence the * 1000.
				// With a pre-delay of 60 and a delay of 300, a non-city offer counts only from 60
				// to 300 seconds after creation; a city slot instead needs the pre-delay to have
				// passed and the current time to be before Cooldown.
				DateTime delayedCooldown = Utils.FromUnixTime((Creation + (Game.instance.data.constants.tradeCancelDelayCooldown * 1000))).ToLocalTime();
				bool regCooldown = delayedCooldown >= DateTime.Now;

				DateTime delayedPreCooldown = Utils.FromUnixTime((Creation + (Game.instance.data.constants.tradeCancelPreDelayCooldown * 1000))).ToLocalTime();
				bool preCooldown = delayedPreCooldown >= DateTime.Now;

				if (IsCity)
				{
					return !preCooldown && (Utils.MsSinceEpoch() < Cooldown);
				}
				else
				{
					return regCooldown && !preCooldown;
				}
			}
		}

		static public float GoldTaxRate
		{
			get
			{
				// The rate starts at 1 minus level times the per-level increase, is capped at
				// tradeTaxGoldMin by Math.Min and then raised to at least tradeTaxGoldMax by
				// Math.Max.
				var gt = Game.instance.user.Level * Game.instance.data.Constants.tradeTaxGoldIncreasePerLevel;
				return Math.Max(Math.Min(1.0f - gt, Game.instance.data.Constants.tradeTaxGoldMin), Game.instance.data.Constants.tradeTaxGoldMax);
			}
		}

		static public float GemsTaxRate
		{
			get
			{
				if (Game.instance.user.Level >= Game.instance.data.Constants.tradeGemsMinLevel)
				{
					return Game.instance.data.Constants.tradeTaxGemsHigh;
				}

				return Game.instance.data.Constants.tradeTaxGemsLow;
			}
		}

		static public Dictionary<string, int> GetBannedKeys()
		{
			Dictionary<string, int> keys = new Dictionary<string, int>();

			// Each chest type adds its key uid with value 1 while the user's chest count is below
			// its constant: 3 wood chests against a threshold of 5 adds key_chest_wood.
			if (Game.instance.user.AchievementStats.woodChests < Game.instance.data.Constants.tradeKeyChestWood)
			{
				keys.Add( "key_chest_wood", 1 );
			}

			if (Game.instance.user.AchievementStats.leatherChests < Game.instance.data.Constants.tradeKeyChestLeather)
			{
				keys.Add( "key_chest_leather", 1 );
			}

			if (Game.instance.user.AchievementStats.ironChests < Game.instance.data.Constants.tradeKeyChestIron)
			{
				keys.Add( "key_chest_iron", 1 );
			}

			if (Game.instance.user.AchievementStats.goldChests < Game.instance.data.Constants.tradeKeyChestGold)
			{
				keys.Add( "key_chest_gold", 1 );
			}

			if (Game.instance.user.AchievementStats.magicChests < Game.instance.data.Constants.tradeKeyChestMagic)
			{
				keys.Add( "key_chest_magic", 1 );
			}

			if (Game.instance.user.AchievementStats.dwarvishChests < Game.instance.data.Constants.tradeKeyChestDwarvish)
			{
				keys.Add( "key_chest_dwarvish", 1 );
			}

			if (Game.instance.user.AchievementStats.primalChests < Game.instance.data.Constants.tradeKeyChestPrimal)
			{
				keys.Add( "key_chest_primal", 1 );
			}

			return keys;
		}
	}
}
