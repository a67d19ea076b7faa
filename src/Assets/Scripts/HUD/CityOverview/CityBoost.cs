/*
 * Network-mapped city boost identified by uid, with its completion time; it reports whether the
 * boost is still running and looks up its improvement data.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Bellanor{
	[NetworkObjectMetaData()]
	public class CityBoost : NetworkObject, IComparable{
		[NetworkObjectAttributeAlias("uid")]
		public string uid;
		[NetworkObjectAttributeAlias("secondsCompletedIn")]
		public FieldTime localCompleteAt;
		
		public CityBoost (){}
		
		public bool isActive{get{return localCompleteAt > DateTime.Now;}}
		public ImprovementData improvementData{get{return Game.instance.user.City.GetImprovementData(uid);}}
		
		#region IComparable Implementation
		/// <summary>
		/// Compares against a raw dictionary's "uid" entry, not against another boost; a
		/// non-dictionary argument leaves dict null and the lookup throws.
		/// </summary>
		public int CompareTo (object obj){
			Dictionary<string,object> dict = obj as Dictionary<string,object>;
			return uid.CompareTo(dict["uid"]);
		}
		#endregion
	}
}
