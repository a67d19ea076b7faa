/*
 * A base event whose data setter uses reflection to copy each entry whose key is an alias from the
 * class's NetworkEventMetaData into the matching field, then keeps the whole dictionary.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	public class NetworkEvent : INetworkEvent
	{
		public Dictionary<string, object> data
		{
			get
			{
				return _data;
			}
			set
			{
				var aMetaData = GetMetaData();
				var aNameToInfo = aMetaData.memberInfos;
				foreach ( var it in value )
				{
					System.Reflection.MemberInfo info;
					if ( aNameToInfo.TryGetValue( it.Key, out info ) )
					{
						var field = GetType().GetField( info.Name );
						// Values are assigned without conversion, so each must already fit the
						// field's type; keys with no alias are kept in data but set no field.
						field.SetValue( this, it.Value );
					}
				}
				_data = value;
			}
		}
		
		private Dictionary<string, object> _data;

		#region Networking
		public virtual NetworkEventExecuteResult Execute()
		{
			return NetworkEventExecuteResult.Stop;
		}
		#endregion
		
		public NetworkEventMetaData GetMetaData()
		{
			return NetworkEventMetaData.GetData( GetType() );
		}
	}
}
