/*
 * One equipment piece of a customer as sent by the server under short keys: uid, quality, broken
 * and copy.
 */
namespace Bellanor
{
	[NetworkObjectMetaData]
	public class CustomerEquipment : NetworkObject
	{
		[NetworkObjectAttributeAlias("u")] public Field<string> uid;
		[NetworkObjectAttributeAlias("q")] public Field<long> quality;
		[NetworkObjectAttributeAlias("b")] public Field<bool> broken;
		[NetworkObjectAttributeAlias("c")] public Field<bool> copy;
	}
}
