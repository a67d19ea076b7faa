/*
 * Abstract networked NPC base with uid, experience and level. Each subclass defines the experience
 * needed for the next level.
 */
using UnityEngine;

namespace Bellanor {
	[NetworkObjectMetaData]
	public abstract class BaseNpc : NetworkObject {
		[NetworkObjectAttributeAlias("uid")]				public Field<string> Uid;
		[NetworkObjectAttributeAlias("xp")]					public Field<long> Xp;
		[NetworkObjectAttributeAlias("level")]				public Field<long> Level;

		public abstract long nextLevelXp { get; }
	}
}
