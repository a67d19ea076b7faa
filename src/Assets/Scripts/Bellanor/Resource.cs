/*
 * Network-synced stock of one resource, with a stored count and a list of bins. Capacity and
 * storage limits come from the user's modifier table under keys formed from the uid. GemCost
 * converts an amount to gems through one of three tiered curves chosen by uid. IsBoosted reports
 * whether an active city boost targets this resource.
 */
using System;
using System.Linq;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Resource : NetworkObject
	{
		[NetworkObjectAttributeAlias("uid")]
		public String Uid;

		[NetworkObjectAttributeAlias("stored")]
		public Field<Int64> Stored;

		[NetworkObjectAttributeAlias("bins")]
		public FieldList<Bin> Bins;

		public String GetQuantityUiName()
		{
			return Uid + "ResourceQuantityControl";
		}
		
		public Boolean CanStore()
		{
			// Storing is possible only while the storage limit is strictly above the stored count.
			// At Storage 100 and Stored 100, this returns false.
			return this.Storage - this.Stored > 0;
		}

		public Boolean IsBoosted
		{
			get
			{
				foreach( var boost in Game.instance.user.City.boosts.Where(x => x.isActive && x.improvementData != null) )
				{
					// Any single active boost with improvement data whose resource equals this uid
					// is enough.
					if (boost.improvementData.resource == Uid)
						return true;
				}
				
				return false;
			}
		}

		public long Capacity
		{
			get
			{
				// Reads the "<uid>_capacity" entry from the user's modifier values and truncates
				// it to a whole number.
				return (long)(Game.instance.user.Modifier.value[Uid + "_capacity"]);
			}
		}

		public long Storage
		{
			get
			{
				return (long)(Game.instance.user.Modifier.value[Uid + "_storage"]);
			}
		}

		public Int64 TotalAmount
		{
			get
			{
				var total = 0L;
				// Sums the quantities across all bins. With no bins the total is 0.
				foreach (var bin in this.Bins)
				{
					total += bin.Quantity.value;
				}
				return total;
			}
		}

		public Int64 GemCost(Int64 amount)
		{
			// gems and mana use the T3 curve. steel, hardwood, fabric and oil use T2. Every other
			// uid uses T1.
			var curveName =
				Uid == "gems" || Uid == "mana" ? Game.instance.data.resourceT3Curves :
				Uid == "steel" || Uid == "hardwood" || Uid == "fabric" || Uid == "oil" ? Game.instance.data.resourceT2Curves :
				Game.instance.data.resourceT1Curves;
			
			var gems = Utils.applySegmentedCurve(curveName, amount);
			
			// Rounds up and never returns below 1: a curve result of 2.3 costs 3, and 0.4 costs 1.
			return Math.Max(1L, (Int64)Math.Ceiling(gems));
		}
	}
}
