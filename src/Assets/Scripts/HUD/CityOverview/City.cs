/*
 * Holds a city's server-synced state and answers questions about it: members, votes, the mayor,
 * investments, improvements, customizations and notifications. Investments and Improvements are
 * throwaway wrappers over the raw investmentsData and improvementsData fields. Improvement lookups
 * combine those fields with the family lists in Game.instance.data. Init must run once after the
 * fields exist, so that server changes raise onChange and onMayorChange. UpdateForeignCity
 * refreshes a city that arrives as plain dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class City : NetworkObject
	{
		// The gold invested per family: {family: amount}.
		public class Investments
		{
			readonly City _city;

			public Investments(City city)
			{
				_city = city;
			}

			public bool ContainInvestment(string family)
			{
				// A missing dictionary and a missing family both count as no investment.
				return _city.investmentsData.value != null && _city.investmentsData.value.ContainsKey(family);
			}

			public long GetInvestment(string family)
			{
				// Convert.ToInt64 accepts whatever numeric type the boxed value arrived as, so an
				// absent family reads 0.
				return ContainInvestment(family) ? Convert.ToInt64(_city.investmentsData.value[family]) : 0;
			}
		}

		// The improvement uids the city has built.
		public class Improvements
		{
			readonly City _city;

			public Improvements(City city)
			{
				_city = city;
			}

			public bool ContainsImprovement(string uid)
			{
				return _city.improvementsData.value != null && _city.improvementsData.value.Contains(uid);
			}

			public bool ContainsFamily(string family)
			{
				if (_city.improvementsData.value == null)
					return false;
				// Each built uid is resolved through the static improvement table; a uid missing
				// from that table is skipped.
				foreach (object uid in _city.improvementsData.value)
				{
					ImprovementData data;
					if (Game.instance.data.Improvements.TryGetValue(uid as string, out data) && data.family == family)
						return true;
				}
				return false;
			}
		}

		[NetworkObjectAttributeAlias("_id")]             public string id;
		[NetworkObjectAttributeAlias("name")]            public Field<string> name;
		[NetworkObjectAttributeAlias("emblem")]          public Field<long> emblem;
		[NetworkObjectAttributeAlias("minLevel")]        public Field<long> minLevel;
		[NetworkObjectAttributeAlias("pop")]             public Field<long> pop;
		[NetworkObjectAttributeAlias("cap")]             public Field<long> cap;
		[NetworkObjectAttributeAlias("free")]            public Field<long> free;
		[NetworkObjectAttributeAlias("fameStars")]       public Field<long> fameStars;
		[NetworkObjectAttributeAlias("loyaltyRatio")]    public Field<double> loyaltyRatio;
		[NetworkObjectAttributeAlias("members")]         public FieldList<CityMember> members;
		[NetworkObjectAttributeAlias("investments")]     public Field<Dictionary<string, object>> investmentsData;
		[NetworkObjectAttributeAlias("improvements")]    public Field<List<object>> improvementsData;
		[NetworkObjectAttributeAlias("boosts")]          public FieldList<CityBoost> boosts;
		[NetworkObjectAttributeAlias("customizations")]  public FieldList<CityCustomization> customizations;
		[NetworkObjectAttributeAlias("mayorId")]         public Field<string> mayorId;
		[NetworkObjectAttributeAlias("mayorPick")]       public Field<string> mayorPick;
		[NetworkObjectAttributeAlias("mayorLastPick")]   public Field<long> mayorLastPick;
		[NetworkObjectAttributeAlias("mayorMessage")]    public Field<string> mayorMessage;
		[NetworkObjectAttributeAlias("mayorCoins")]      public Field<long> mayorCoins;
		[NetworkObjectAttributeAlias("pveUid")]          public Field<string> pveUid;
		[NetworkObjectAttributeAlias("pveStart")]        public Field<long> pveStart;
		[NetworkObjectAttributeAlias("pveEnd")]          public Field<long> pveEnd;
		[NetworkObjectAttributeAlias("pveEnded")]        public Field<bool> pveEnded;
		[NetworkObjectAttributeAlias("pveItem")]         public Field<long> pveItem;
		[NetworkObjectAttributeAlias("pveMembers")]      public FieldList<CityPveMember> pveMembers;
		[NetworkObjectAttributeAlias("unlockedHeroes")]  public Field<long> unlockedHeroes;
		[NetworkObjectAttributeAlias("unlockedWorkers")] public Field<long> unlockedWorkers;
		[NetworkObjectAttributeAlias("unlockedResources")] public Field<long> unlockedResources;

		/// <summary>
		/// Raw notification entries that Init turns into notifications when it is given a user.
		/// </summary>
		public List<object> initNotifications;
		public List<CityNotification> notifications = new List<CityNotification>();
		public long lastSeenPveItems;

		public event EventHandler onChange;
		public event Action onMayorChange;

		/// <summary>
		/// A new wrapper on each read holds only the city reference, so it always sees the current
		/// field values.
		/// </summary>
		public Investments investments { get { return new Investments(this); } }
		public Improvements improvements { get { return new Improvements(this); } }

		public void Init(User user = null)
		{
			// Nothing here unsubscribes, so each further call to Init adds another handler and
			// raises the events again per change.
			callbackContext.onChanges += OnCityChanges;
			mayorId.onChange += OnMayorIdChange;
			if (user != null && initNotifications != null)
			{
				// Entries the user's own city already lists are dropped by MergeNotifications.
				notifications.AddRange(MergeNotifications(initNotifications));
			}
		}

		void OnCityChanges(object sender, CallbackArgs e)
		{
			if (onChange != null)
				onChange(this, EventArgs.Empty);
		}

		void OnMayorIdChange(object sender, CallbackArg e)
		{
			if (onMayorChange != null)
				onMayorChange();
		}

		public void UpdateForeignCity(Dictionary<string, object> city, Dictionary<string, object> investmentsDict, List<object> improvementsList)
		{
			if (city != null)
			{
				UpdateFrom(city);
				object cityId;
				// id is a plain field rather than a Field, so it is copied out of the dictionary
				// by hand.
				if (city.TryGetValue("_id", out cityId))
					id = cityId as string;
			}
			// Missing data becomes empty collections, so a foreign city reads zero investment and
			// no improvements instead of keeping the previous city's values.
			investmentsData.value = investmentsDict ?? new Dictionary<string, object>();
			improvementsData.value = improvementsList ?? new List<object>();
		}

		public string GetName()
		{
			return GetName((string)name);
		}

		// A stored name may carry a "#tag" after the name shown.
		public static string GetName(string storedName)
		{
			if (string.IsNullOrEmpty(storedName))
				return string.Empty;
			int tag = storedName.IndexOf('#');
			// "Ab#12" gives "Ab", "#x" gives an empty string, and a name without '#' is returned
			// whole.
			return tag >= 0 ? storedName.Substring(0, tag) : storedName;
		}

		public static long GemsCostForGoldInvestment(long gold)
		{
			// Rounds up per started thousand: 0 costs 0, 1 and 1000 cost 1, 1001 costs 2.
			return (long)Math.Ceiling(gold / 1000.0);
		}

		public long totalInvestments
		{
			get
			{
				long total = 0;
				if (investmentsData.value != null)
				{
					// Sums every family's amount; with {a: 200, b: 300} the total is 500.
					foreach (object amount in investmentsData.value.Values)
						total += Convert.ToInt64(amount);
				}
				return total;
			}
		}

		public string mayorPlayerName
		{
			get
			{
				CityMember mayor = GetMemberFromId(mayorId);
				// Null when no member has the mayor's id; otherwise the name is lower-cased.
				return mayor != null && mayor.playername != null ? mayor.playername.ToLower() : null;
			}
		}

		public CityMember GetMemberFromId(string memberId)
		{
			return members.FirstOrDefault(x => x.id == memberId);
		}

		public CityMember GetMemberFromName(string playerName)
		{
			return members.FirstOrDefault(x => x.playername != null && string.Equals(x.playername, playerName, StringComparison.OrdinalIgnoreCase));
		}

		public long VoteCount(string memberId)
		{
			// Counts the members whose vote holds this id.
			return members.Count(x => x.vote == memberId);
		}

		// who: a member's player name or id
		public bool isOffline(string who)
		{
			// The name match is tried first and ignores case, and the id match is the fallback.
			CityMember member = GetMemberFromName(who) ?? GetMemberFromId(who);
			if (member == null)
				return true;
			// An unknown member counts as offline; an empty signout counts as online; otherwise
			// the stamps are compared as ordinal strings, and equal stamps count as offline.
			return !string.IsNullOrEmpty(member.signout) && string.CompareOrdinal(member.signout, member.signin) >= 0;
		}

		public bool HasSeenMayorMessage()
		{
			// An empty message counts as seen. One PlayerPrefs key serves every city, so marking
			// another city's message seen replaces the stored one.
			return string.IsNullOrEmpty(mayorMessage) || PlayerPrefs.GetString("ccmayormessage", string.Empty) == mayorMessage;
		}

		public void SetSeenMayorMessage()
		{
			PlayerPrefs.SetString("ccmayormessage", mayorMessage.value ?? string.Empty);
		}

		public ImprovementData GetImprovementData(string family)
		{
			// a level is reached at its amount (as GetNextFamilyImprovementData counts); FindImprovementLevel counts it above
			return Game.instance.data.FindImprovementLevel(family, investments.GetInvestment(family) + 1);
		}

		List<ImprovementData> GetFamily(string family)
		{
			List<ImprovementData> list;
			// A null or unknown family gives null, and every caller checks for that.
			return family != null && Game.instance.data.ImprovementFamilies.TryGetValue(family, out list) ? list : null;
		}

		public ImprovementData GetNextFamilyImprovementData(string family)
		{
			List<ImprovementData> list = GetFamily(family);
			if (list == null)
				return null;
			long investment = investments.GetInvestment(family);
			foreach (ImprovementData data in list)
			{
				// The first step in family list order whose amount is above the investment. With
				// amounts 100, 300 and 600 and 300 invested, this returns the 600 step; with 600
				// invested it returns null.
				if (data.amount > investment)
					return data;
			}
			return null;
		}

		public ImprovementData GetPreviousImprovementData(ImprovementData improvement)
		{
			List<ImprovementData> list = GetFamily(improvement.family);
			if (list == null)
				return null;
			int index = list.IndexOf(improvement);
			// Null for the family's first step and for an improvement not found in its family
			// list.
			return index > 0 ? list[index - 1] : null;
		}

		public bool IsImprovementFirstStep(ImprovementData improvement)
		{
			List<ImprovementData> list = GetFamily(improvement.family);
			return list != null && list.Count > 0 && list[0] == improvement;
		}

		public ImprovementData GetNextStepToUnlock(ImprovementData target)
		{
			ImprovementData next = GetNextFamilyImprovementData(target.family);
			// Returns the target itself when the family has no further step, or when the family's
			// next step sits above the target's level. A target at level 3 whose family's next
			// step is level 2 gives that level 2 step.
			return next == null || next.level > target.level ? target : next;
		}

		public List<string> currentImprovementsUid
		{
			get
			{
				List<string> uids = new List<string>();
				foreach (string family in Game.instance.data.ImprovementFamilies.Keys)
				{
					// Only families that have an investment entry are listed, even when that entry
					// is zero; a null level is skipped.
					if (!investments.ContainInvestment(family))
						continue;
					ImprovementData data = GetImprovementData(family);
					if (data != null)
						uids.Add(data.uid);
				}
				return uids;
			}
		}

		public List<string> nextImprovementsUid
		{
			get
			{
				List<string> uids = new List<string>();
				foreach (string family in Game.instance.data.ImprovementFamilies.Keys)
				{
					// Every family with a further step contributes that step; completed families
					// add nothing.
					ImprovementData data = GetNextFamilyImprovementData(family);
					if (data != null)
						uids.Add(data.uid);
				}
				return uids;
			}
		}

		public bool IsCustomizationUnlocked(CityCustomizationData data)
		{
			// Owning a customization is enough to count as unlocked, whether or not it is active.
			return customizations.Any(x => x.uid == data.uid);
		}

		public bool IsCustomizationEquiped(CityCustomizationData data)
		{
			return customizations.Any(x => x.uid == data.uid && x.active);
		}

		public CityCustomization GetCustomizationByFamily(string family)
		{
			// Only active customizations count, and the first one in the list for the family wins.
			return customizations.FirstOrDefault(x => x.active && x.data.family == family);
		}

		public static List<CityNotification> MergeNotifications(List<object> list)
		{
			List<CityNotification> merged = new List<CityNotification>();
			if (list == null)
				return merged;
			// The user's own city notifications are the reference for duplicates; with no city,
			// every entry is kept.
			List<CityNotification> known = Game.instance.user.City != null ? Game.instance.user.City.notifications : null;
			foreach (object entry in list)
			{
				Dictionary<string, object> dict = entry as Dictionary<string, object>;
				// Entries that are not dictionaries are skipped.
				if (dict == null)
					continue;
				CityNotification notification = new CityNotification();
				notification.UpdateFrom(dict);
				// A duplicate is an entry that matches a known one on score, name and type
				// together; duplicates inside the incoming list itself are all kept.
				if (known != null && known.Any(x => x.score == notification.score && x.name == notification.name && x.type == notification.type))
					continue;
				merged.Add(notification);
			}
			return merged;
		}
	}
}
