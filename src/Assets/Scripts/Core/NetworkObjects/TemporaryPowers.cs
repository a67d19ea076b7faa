/*
 * Declares networked timed boosts: each TemporaryPower carries a uid, begin and end values and a
 * local end time, and TemporaryPowers holds only the inventory expansion.
 */
namespace Bellanor
{
	[NetworkObjectMetaData]
	public class TemporaryPower : NetworkObject
	{
		[NetworkObjectAttributeAlias("uid")]
		public Field<string> Uid;
		[NetworkObjectAttributeAlias("begin")]
		public Field<long> Begin;
		[NetworkObjectAttributeAlias("end")]
		public Field<long> End;
		[NetworkObjectAttributeAlias("endsIn")]
		public FieldTime localEndsAt;
	}

	[NetworkObjectMetaData]
	public class TemporaryPowers : NetworkObject
	{
		[NetworkObjectAttributeAlias("expandInv")]
		public TemporaryPower ExpandInventory;
	}
}
