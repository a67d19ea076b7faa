/*
 * Copies values from a string-keyed dictionary onto this object's public fields by reflection,
 * using the runtime type's metadata to decide which keys apply. Nested network objects are updated
 * recursively, list and wrapper fields update themselves, and other fields are assigned directly,
 * with a warning logged on a type mismatch. The whole pass runs between BeginUpdate and EndUpdate
 * on the object's callback context.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	public abstract class NetworkObject : ICallbackObject
	{
		/// <summary>
		/// Created once in the constructor and never reassigned.
		/// </summary>
		private CallbackContext _callbackContext;
		public CallbackContext callbackContext
		{
			get
			{
				return _callbackContext;
			}
		}
		public NetworkObject()
		{
			_callbackContext = new CallbackContext( this );
		}
		public void UpdateFrom( Dictionary<string, object> src )
		{
			callbackContext.BeginUpdate();
			var aMetaData = GetMetaData();
			var aMembers = aMetaData.memberInfos;
			foreach ( var it in src )
			{
				MemberInfo info;
				// Keys with no entry in the metadata member map are skipped without any warning.
				if ( aMembers.TryGetValue( it.Key, out info ) )
				{
					// The field is looked up by the member's name, which need not equal the
					// dictionary key.
					var field = GetType().GetField(info.Name);
					var oldValue = field.GetValue(this);
					bool nullValue = oldValue == null;
					if( GetType() == typeof(Trade) )
					{
						Debug.WriteLine("{0}", 1);
					}
					if ( typeof( NetworkObject ).IsAssignableFrom( field.FieldType ) )
					{
						// A null nested object is created, filled, and then stored back on the
						// field; an existing one is updated in place, so it needs no SetValue.
						if (nullValue)
							oldValue = Reflection.CreateInstance( field.FieldType );
						var networkObject = oldValue as NetworkObject;
						var nestedSrc = it.Value as Dictionary<string, object>;
						if ( nestedSrc != null )
							networkObject.UpdateFrom( nestedSrc );
						if (nullValue)
							field.SetValue( this, oldValue);
					}
					else if ( typeof( IFieldList ).IsAssignableFrom( field.FieldType ) )
					{
						Debug.Assert(!nullValue, "Field should never be assigned to null: {0}.{1}", field.DeclaringType.Name, field.Name);
						if ( it.Value is List<object> )
						{
							var fieldList = oldValue as IFieldList;
							fieldList.UpdateFrom( it.Value as List<object> );
						}
						else if ( it.Value is Dictionary<string, object> )
						{
							var fieldList = oldValue as IFieldList;
							// A dictionary payload is handled as a list of its values, and its
							// keys are dropped.
							fieldList.UpdateFrom( (it.Value as Dictionary<string, object>).Values.ToList() );
						}
					}
					else if ( typeof( Field ).IsAssignableFrom( field.FieldType  ) )
					{
						Debug.Assert(!nullValue, "Field should never be assigned to null: {0}.{1}", field.DeclaringType.Name, field.Name);
						var netField = oldValue as Field;
						if (!netField.TrySetValue( it.Value ))
						{
							Debug.Warning( "Cannot assign object of type {0} to {1} for member {2}.{3}", field.FieldType.ToString(), it.Value == null ? "null" : it.Value, field.DeclaringType.Name, field.Name );
						}
					}
					else
					{
						try
						{
							// A boxed long assigned to an int field makes SetValue throw
							// ArgumentException, which is logged here so that the remaining keys
							// still apply.
							field.SetValue( this, it.Value );
						}
						catch(ArgumentException)
						{
							Debug.Warning( "Cannot assign object of type {0} to {1} for member {2}.{3}", field.FieldType.Name, it.Value, field.DeclaringType.Name, field.Name );
						}
					}
				}
			}
			// Fired after every key is applied but before the update scope closes.
			callbackContext.Fire( new CallbackUpdatedFromArg() );
			callbackContext.EndUpdate();
		}
		
		/// <summary>
		/// Looked up by runtime type, so each subclass gets its own member map.
		/// </summary>
		public NetworkObjectMetaData GetMetaData()
		{
			return NetworkObjectMetaData.GetData( GetType() );
		}
	}
}
