/*
 * Networked bulk job keyed by uid, with a state code, start and end times, three item flags and a
 * local completion time. It resolves its static BulkData and exposes the raw state as an enum.
 */
using UnityEngine;

namespace Bellanor {
	[NetworkObjectMetaData]
	public class Bulk : NetworkObject {
		[NetworkObjectAttributeAlias("uid")]									public Field<string> uid;
		[NetworkObjectAttributeAlias("state")]									public Field<long> state;
		[NetworkObjectAttributeAlias("start")]									public Field<long> start;
		[NetworkObjectAttributeAlias("end")]									public Field<long> end;
		[NetworkObjectAttributeAlias("item1")]									public Field<bool> item1;
		[NetworkObjectAttributeAlias("item2")]									public Field<bool> item2;
		[NetworkObjectAttributeAlias("item3")]									public Field<bool> item3;
		[NetworkObjectAttributeAlias("secondsEndsIn")]							public FieldTime localCompleteAt;

		/// <summary>
		/// Looked up on every access with no caching.
		/// </summary>
		public BulkData data {
			get {
				return Game.instance.data.FindBulk(uid);
			}
		}

		/// <summary>
		/// Member order defines the numeric codes, from None = 0 to Ack = 3, so reordering would
		/// change how stored states are read.
		/// </summary>
		public enum State {
			None,
			Visit,
			Wait,
			Ack,
		}

		public State currentState {
			get {
				// The cast is unchecked. For example, a value of 2 reads as Wait, while 7 yields
				// an unnamed State value.
				return (State)state.value;
			}
		}
	}
}
