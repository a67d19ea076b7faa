/*
 * Network-synced record of one hero's outcome, holding seven per-slot flags plus a loot list and
 * an xp amount. Both members below read only the seven flags: hasBrokenItems reports whether any
 * flag is set, and GetBrokenItemsAmount counts them. With weapon and boot set, for example, they
 * give true and 2.
 */
using System;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class HeroStatus : NetworkObject
	{

		[NetworkObjectAttributeAlias("liv")]
		public Boolean alive;

		[NetworkObjectAttributeAlias("wp")]
		public Boolean weapon;

		[NetworkObjectAttributeAlias("bd")]
		public Boolean body;

		[NetworkObjectAttributeAlias("ht")]
		public Boolean helmet;
		
		[NetworkObjectAttributeAlias("gv")]
		public Boolean glove;

		[NetworkObjectAttributeAlias("bt")]
		public Boolean boot;

		[NetworkObjectAttributeAlias("us")]
		public Boolean usable;
		
		[NetworkObjectAttributeAlias("jw")]
		public Boolean jewel;
		
		[NetworkObjectAttributeAlias("l")]
		public FieldList<QuestReward> loot;
		
		[NetworkObjectAttributeAlias("x")]
		public Int64 xp;
		
		public Boolean hasBrokenItems
		{
			get
			{
				// The loot and xp fields play no part here. A status with all seven flags false
				// reports false even when loot is present.
				return this.weapon || this.body || this.helmet || this.glove || this.boot || this.usable || this.jewel;
			}
		}
		
		public Int32 GetBrokenItemsAmount()
		{
			// Each set flag adds one, so the result always falls between 0 and 7.
			return (this.weapon ? 1 : 0) + (this.body ? 1 : 0) + (this.helmet ? 1 : 0) + (this.glove ? 1 : 0) + (this.boot ? 1 : 0) + (this.usable ? 1 : 0) + (this.jewel ? 1 : 0);
		}
	}
}
