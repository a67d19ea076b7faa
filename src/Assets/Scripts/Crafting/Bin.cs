/*
 * Networked bin record with an id, a quantity, begin and end values, and a local next-time field.
 */
using UnityEngine;

namespace Bellanor {
	[NetworkObjectMetaData]
	public class Bin : NetworkObject, System.IComparable {
		[NetworkObjectAttributeAlias("id")]										public string Id;
		[NetworkObjectAttributeAlias("quantity")]								public Field<long> Quantity;
		[NetworkObjectAttributeAlias("begin")]									public Field<long> Begin;
		[NetworkObjectAttributeAlias("end")]									public Field<long> End;
		[NetworkObjectAttributeAlias("secondsNextIn")]							public FieldTime LocalNextAt;

		/// <summary>
		/// Ordering compares this Id against the "id" entry of a raw dictionary, not another Bin
		/// instance.
		/// </summary>
		public int CompareTo(object obj) {
			var that = obj as System.Collections.Generic.Dictionary<string, object>;
			return Id.CompareTo(that["id"]);
		}
	}
}
