/*
 * Holds one networked worker: its free field, its earnings, a pack flag and one skill value per
 * discipline, plus stats derived from static worker data and the user's modifier map. The static
 * data is looked up by Uid on first use and cached. Level-based values such as pay, next-level XP
 * and unlock info are recomputed on each read from the current Level. The change checks compare
 * values read through GetDiscipline against the static data's discipline table.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Worker : BaseNpc
	{
		// WORKER ATTRIBUTES
		[NetworkObjectAttributeAlias("free")]
		public Field<long> free;

		[NetworkObjectAttributeAlias("earned")]
		public long earned;

		[NetworkObjectAttributeAlias("pack")]
		public bool isPackUnlocked;

		// WORKER DISCIPLINES
		[NetworkObjectAttributeAlias("metalworking")]
		public long metalworking;
		[NetworkObjectAttributeAlias("woodworking")]
		public long woodworking;
		[NetworkObjectAttributeAlias("textileworking")]
		public long textileworking;
		[NetworkObjectAttributeAlias("alchemy")]
		public long alchemy;
		[NetworkObjectAttributeAlias("channeling")]
		public long channeling;
		[NetworkObjectAttributeAlias("weaponcrafting")]
		public long weaponcrafting;
		[NetworkObjectAttributeAlias("armormaking")]
		public long armormaking;
		[NetworkObjectAttributeAlias("craftsmanship")]
		public long craftsmanship;
		[NetworkObjectAttributeAlias("jewelry")]
		public long jewelry;
		[NetworkObjectAttributeAlias("enchanting")]
		public long enchanting;
		[NetworkObjectAttributeAlias("tinkering")]
		public long tinkering;
		[NetworkObjectAttributeAlias("mastery")]
		public long mastery;
		// END WORKER DISCIPLINES
	
		private WorkerData _data;

		/// <summary>
		/// A null lookup result isn't cached, so the lookup is tried again on the next read.
		/// </summary>
		public WorkerData data
		{
			get
			{
				if (_data == null)
				{
					_data = Game.instance.data.FindWorker(Uid);
				}
				return _data;
			}
		}

		/// <summary>
		/// The next level's base XP is scaled by this worker's xpScale and then rounded to a whole
		/// number.
		/// </summary>
		public override long nextLevelXp
		{
			get
			{
				return Convert.ToInt64(Game.instance.data.GetWorkerLevel(Level.value + 1).xp * data.xpScale);
			}
		}

		/// <summary>
		/// Read from a "&lt;Uid&gt;_max_level" modifier entry; the result is 0 when the user has no
		/// such entry.
		/// </summary>
		public long maxLevel
		{
			get
			{
				if (Game.instance.user.Modifier.value.ContainsKey(Uid + "_max_level"))
				{
					return Convert.ToInt64(Game.instance.user.Modifier.value[Uid + "_max_level"]);
				}
				return 0L;
			}
		}

		/// <summary>
		/// The "workers" modifier entry must exist and be a list; only its string elements are
		/// matched against Uid.
		/// </summary>
		public bool isUnlocked
		{
			get
			{
				return (Game.instance.user.Modifier.value["workers"] as List<object>).OfType<string>().Contains(Uid);
			}
		}

		public WorkerUnlockData unlock
		{
			get
			{
				return Game.instance.data.FindWorkerUnlock(Uid, Level.value);
			}
		}

		/// <summary>
		/// Example: payBase 100, payScale 0.5, level 3 and hireLevelPower 2 give 100 + floor(4 *
		/// 100 * 0.5) = 300 before Utils.roundToNiceNumber.
		/// </summary>
		public long pay
		{
			get
			{
				long pay = data.payBase;
				pay += (long)Mathf.Floor(Mathf.Pow(Level.value - 1, Game.instance.data.Constants.hireLevelPower) * data.payBase * data.payScale);
				return Utils.roundToNiceNumber(pay);
			}
		}

		public long resetCost
		{
			get
			{
				return (long)Mathf.Floor(pay * Game.instance.data.Constants.workerResetSkillsFactor);
			}
		}

		/// <summary>
		/// Buckets xpScale into tiers 1 to 5 at the inclusive bounds 1, 1.2, 1.5 and 2; for
		/// example, 1.3 is tier 3.
		/// </summary>
		public int tier
		{
			get
			{
				if (data.xpScale <= 1)
				{
					return 1;
				}
				else if (data.xpScale <= 1.2f)
				{
					return 2;
				}
				else if (data.xpScale <= 1.5f)
				{
					return 3;
				}
				else if (data.xpScale <= 2)
				{
					return 4;
				}
				return 5;
			}
		}

		/// <summary>
		/// Any name not listed gives 0.
		/// </summary>
		public long GetDiscipline(string discipline)
		{
			switch (discipline)
			{
				case "metalworking": return metalworking;
				case "woodworking": return woodworking;
				case "textileworking": return textileworking;
				case "alchemy": return alchemy;
				case "channeling": return channeling;
				case "weaponcrafting": return weaponcrafting;
				case "armormaking": return armormaking;
				case "craftsmanship": return craftsmanship;
				case "jewelry": return jewelry;
				case "enchanting": return enchanting;
				case "tinkering": return tinkering;
				case "mastery": return mastery;
			}
			return 0;
		}

		/// <summary>
		/// Only disciplines listed in the static data are checked, and it returns at the first one
		/// that differs.
		/// </summary>
		public bool HasDisciplinesBeenChanged
		{
			get
			{				
                foreach (KeyValuePair<string, long> kv in data.disciplines)
                {
					if (kv.Value != GetDiscipline(kv.Key))
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// The discipline must be a key in the static data, because the dictionary is indexed
		/// directly.
		/// </summary>
		public bool HasDisciplineBeenChanged(string discipline)
		{
			return data.disciplines[discipline] != GetDiscipline(discipline);
		}

		public string headTextureName {
			get {
				return Uid + "_head";
			}
		}
	}
}
