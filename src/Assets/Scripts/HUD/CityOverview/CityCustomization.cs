/*
 * Network-mapped city customization with an active flag; its definition is fetched from game data
 * by uid on first use and then cached.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Bellanor{
	[NetworkObjectMetaData()]
	public class CityCustomization : NetworkObject, IComparable{
		[NetworkObjectAttributeAlias("uid")]
		public string uid;
		[NetworkObjectAttributeAlias("active")]
		public bool active;
		CityCustomizationData _data;
		public CityCustomizationData data{
			get{
				// Cached after the first read, so changing uid later does not refresh the returned
				// data.
				if(_data == null)
				{
					_data = Game.instance.data.cityCustomizationsData[uid];
				}
				return _data;
			}
		}
		
		#region IComparable Implementation
		public int CompareTo (object obj){
			Dictionary<string,object> dict = obj as Dictionary<string, object>;
			return uid.CompareTo(dict["uid"]);
		}
		#endregion
		
		public CityCustomization (){}
	}
}
