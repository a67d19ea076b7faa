/*
 * Network-synced slot in the player's PvP team: a position index and a hero uid. The hero Customer
 * is resolved lazily from that uid and cached. Init and Shutdown attach and detach the uid change
 * handler that clears the cache, so a Shutdown must follow every Init.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class PvPTeamMember : NetworkObject, IComparable
	{
		/// <summary>
		/// Cached lookup result. It is cleared by OnChange whenever uid changes.
		/// </summary>
		Customer _hero;

		[NetworkObjectAttributeAlias("index")]
		public Int64 index;

		[NetworkObjectAttributeAlias("uid")]
		public Field<String> uid;


		public void Init()
		{
			uid.onChange += OnChange;

		}

		public void Shutdown()
		{
			uid.onChange -= OnChange;
		}
		
		void OnChange(object sender, CallbackArg e)
		{
			// Dropping the cache forces the next hero read to look up the new uid.
			_hero = null;
		}

		public Customer hero
		{
			get
			{
				// A null or empty uid skips the lookup and returns null. A lookup that finds
				// nothing leaves the cache null, so it is retried on the next read.
				if ((_hero == null) && !String.IsNullOrEmpty(uid))
				{
					_hero = Game.instance.user.FindCustomerByUid(this.uid);
				}
				return _hero;
			}
		}

		public Int32 CompareTo( Object obj )
		{
			// Compares against a dictionary's "index" entry rather than another PvPTeamMember. The
			// argument must be a Dictionary<String, Object> that holds an Int64 under "index".
			var temp = obj as Dictionary<String, Object> ;
			var other = (Int64)temp["index"];
			return index.CompareTo(other);
		}
	}
}
