/*
 * Two attributes link alias names to the members of network object types. For a type marked with
 * NetworkObjectMetaData, GetData builds a map from each field's alias to its MemberInfo and stores
 * it on the returned attribute. If that instance already holds a map, GetData does not build it
 * again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Bellanor;
using WebSocketSharp;


namespace Bellanor
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public class NetworkObjectMetaData : Attribute
	{
		private Dictionary<string, MemberInfo> _memberInfos;

		public NetworkObjectMetaData ()
		{
		}
		
		public Dictionary<string, MemberInfo> memberInfos
		{
			get{return _memberInfos;}
		}
		
		public static NetworkObjectMetaData GetData (Type type)
		{
			NetworkObjectMetaData data = Reflection.GetClassAttribute<NetworkObjectMetaData> (type);
			// A type without the attribute yields null, and an instance that already has a map
			// skips the scan.
			if (data != null && data._memberInfos == null) {
				data._memberInfos = new Dictionary<string, MemberInfo> ();
				// Instance members of any visibility are scanned, and static members are left out.
				MemberInfo[] memberInfos = type.GetMembers (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				foreach (MemberInfo memberInfo in memberInfos) {
					NetworkObjectAttributeAlias attr = Reflection.GetMemberAttribute<NetworkObjectAttributeAlias> (memberInfo);
					if (attr != null) {
						// Dictionary.Add throws if two members carry the same alias.
						data._memberInfos.Add (attr.Name, memberInfo);
					}
				}
			}
			return data;
		}
	}
	
	/// <summary>
	/// Gives a field the key it is stored under in GetData's map.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class NetworkObjectAttributeAlias : Attribute
	{
		private string _Name;
		
		public NetworkObjectAttributeAlias (string name)
		{
			_Name = name;
		}
		
		public string Name
		{
			get{ return _Name;}
		}
	}
}
