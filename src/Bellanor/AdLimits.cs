using System;
using UnityEngine;

namespace Bellanor
{
	// Daily caps on rewarded ads, counted on the device per day. Applovin is capped by the constants
	// (applovinPaidCap once the player has bought gems, applovinFreeCap otherwise); Tapjoy has no cap.
	public static class AdLimits
	{
		public enum Type
		{
			Applovin,
			Tapjoy,
		}

		public static bool HasReachedCap(Type type)
		{
			int cap = GetCap(type);
			// A negative cap means no limit.
			return cap >= 0 && GetCount(type) >= cap;
		}

		public static void Consume(Type type)
		{
			PlayerPrefs.SetInt(Key(type), GetCount(type) + 1);
			PlayerPrefs.Save();
		}

		private static int GetCap(Type type)
		{
			if (type != Type.Applovin)
				return -1;
			var constants = Game.instance.data.constants;
			// Without a user the free cap applies.
			bool paid = Game.instance.user != null && Game.instance.user.HasBoughtGems;
			return paid ? constants.applovinPaidCap : constants.applovinFreeCap;
		}

		private static int GetCount(Type type)
		{
			return PlayerPrefs.GetInt(Key(type), 0);
		}

		private static string Key(Type type)
		{
			// The key carries the local date as adlimit_Applovin_yyyyMMdd, so counts restart each
			// day; keys of past days stay in PlayerPrefs.
			return string.Format("adlimit_{0}_{1}", type, DateTime.Now.ToString("yyyyMMdd"));
		}
	}
}
