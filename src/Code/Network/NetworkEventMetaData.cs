/*
 * Defines attributes for network events. One is a class attribute whose GetData lazily maps alias
 * names to the members marked with NetworkEventAttributeAlias; the other is a class attribute that
 * gives an event its registry name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Bellanor
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public class NetworkEventMetaData : Attribute
	{
		Dictionary<string, MemberInfo> _memberInfos;
		public Dictionary<string, MemberInfo> memberInfos
		{
			get
			{
				return _memberInfos;
			}
		}
		
		public static NetworkEventMetaData GetData( Type type )
		{
			var data = Reflection.GetClassAttribute<NetworkEventMetaData>( type );
			// The map is built only when the returned attribute has none yet; a type without the
			// class attribute yields null.
			if (data != null && data._memberInfos == null)
			{
				data._memberInfos = new Dictionary<string, MemberInfo>();
				var aMembers = type.GetMembers( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
				foreach (var it in aMembers)
				{
					var attr = Reflection.GetMemberAttribute<NetworkEventAttributeAlias>( it );
					if (attr != null)
						data._memberInfos.Add( attr.Name, it );
				}
			}
			return data;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class NetworkEventAttributeAlias : Attribute
	{
		protected string _Name;
		
		/// <summary>
		/// Associates an alias with the field which should be used by Json..
		/// </summary>
		/// <param name="name">Name.</param>
		public NetworkEventAttributeAlias( string name)
		{
			_Name = name;
		}
		
		public string Name
		{
			get
			{
				return _Name;
			}
		}
	}
	
	[AttributeUsage(AttributeTargets.Class)]
	public class NetworkEventName : Attribute
	{
		private string _Name;
		
		public NetworkEventName( string name )
		{
			_Name = name;
		}
		
		public string Name
		{
			get
			{
				return _Name;
			}
		}
	}
}
