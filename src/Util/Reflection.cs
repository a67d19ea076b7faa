using System;
using System.Collections.Generic;
using System.Reflection;

namespace Bellanor
{
	// Attribute and instance helpers for the network metadata. A class attribute is read once per type and
	// the same instance is returned afterwards (NetworkObjectMetaData keeps its member table in it).
	public static class Reflection
	{
		private static readonly Dictionary<KeyValuePair<Type, Type>, Attribute> _classAttributes = new Dictionary<KeyValuePair<Type, Type>, Attribute>();

		public static T GetClassAttribute<T>(Type type) where T : Attribute
		{
			var key = new KeyValuePair<Type, Type>(type, typeof(T));
			lock (_classAttributes)
			{
				Attribute attribute;
				if (!_classAttributes.TryGetValue(key, out attribute))
				{
					attribute = Attribute.GetCustomAttribute(type, typeof(T), true);
					_classAttributes.Add(key, attribute);
				}
				return attribute as T;
			}
		}

		public static T GetMemberAttribute<T>(MemberInfo member) where T : Attribute
		{
			return Attribute.GetCustomAttribute(member, typeof(T), true) as T;
		}

		public static object CreateInstance(Type type)
		{
			return Activator.CreateInstance(type, true);
		}
	}
}
