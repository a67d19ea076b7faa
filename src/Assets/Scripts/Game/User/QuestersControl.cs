/*
 * Shows six quester slots for a quest and, when the user's settings allow, fills them from an
 * automatically chosen party. The questInfo setter moves event subscriptions to the new quest and
 * refreshes the slots. Manual leader or quester changes turn auto-filling off, while PvE
 * difficulty changes refresh the slots only while it is on. CreateAutoParty seeds one candidate
 * party per free, ready hero and grows each with heroes ranked by closeness to the required
 * individual power. It stops at the group requirement or a full party, then returns the
 * best-ranked party. PartyInfo caches its leader and power between member additions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	public class QuestersControl : Control
	{
		public QuesterControl[] questers
		{
			get
			{
				return _questers;
			}
		}

		/// <summary>
		/// Fixed at six slots; UpdateUI fills indices 0 to 5 lazily by cloning questerPrefab.
		/// </summary>
		private QuesterControl[] _questers = new QuesterControl[6];
		public RectTransform questersContent;
		public QuesterControl questerPrefab;
		private QuestInfo _questInfo;
		private bool _updateParty;
		private static float MIN_LEADER_RATIO = 0.75f;
		private static float MAX_LEADER_RATIO = 1.5f;
		private bool _isFirstUpdate = true;
		private long _currentRequiredGroupPower;
		private long _currentRequiredIndivPower;

		public QuestInfo questInfo
		{
			get
			{
				return _questInfo;
			}
			set
			{
				// Handlers are removed from the old quest before switching, so a replaced quest no
				// longer drives this control; OnDestroy assigns null for the same reason.
				if (_questInfo != null)
				{
					_questInfo.onQuestLeaderChange -= this.OnPartyChange;
					_questInfo.onQuestersChange -= this.OnPartyChange;
					if (_questInfo.pveInfo != null)
					{
						_questInfo.pveInfo.onDifficultyChange -= OnPveChange;
					}
				}
				_questInfo = value;
				if (_questInfo != null)
				{
					_questInfo.onQuestLeaderChange += this.OnPartyChange;
					_questInfo.onQuestersChange += this.OnPartyChange;
					if (_questInfo.pveInfo != null)
					{
						_questInfo.pveInfo.onDifficultyChange += OnPveChange;
					}
				}
				UpdateUI();
			}
		}

		protected override void Start()
		{
			base.Start();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			questInfo = null;
		}

		private void OnPartyChange()
		{
			// Any manual party change stops later refreshes from overwriting the slots with the
			// auto party.
			_updateParty = false;
		}

		private void OnPveChange()
		{
			if (_updateParty)
				UpdateUI();
		}

		private void UpdateUI()
		{
			if (questInfo != null)
			{
				PartyInfo party = null;
				if (Game.instance.user.CanAutoCreateParty())
				{
					if (questInfo.adventureData != null || questInfo.pveInfo != null)
					{
						if (Game.instance.user.Settings.auto_quest_select)
						{
							party = CreateAutoParty(_questInfo);
						}
					}
				}
				// Local snapshot: firing onQuestLeaderChange below runs OnPartyChange, which
				// clears _updateParty. The snapshot keeps this pass filling slots and is written
				// back afterwards.
				bool updateParty = _updateParty;
				for (int i = 0; i <= 5; i++)
				{
					if (_questers[i] == null)
					{
						_questers[i] = Clone<QuesterControl>(questerPrefab, false);
						_questers[i].SetParent(questersContent);
						_questers[i].questerIndex = i;
					}
					// A slot without data is new, so the auto party is applied to it as on a first
					// update.
					if (_questers[i].data == null)
					{
						_isFirstUpdate = true;
						_questers[i].data = questInfo;
					}
					if (party != null)
					{
						if (updateParty || _isFirstUpdate)
						{
							if (i == 0 && updateParty)
							{
								Utils.Fire(_questInfo.onQuestLeaderChange);
							}
							_questers[i].hero = null;
							// Locked slots and slots beyond the party size get no hero and are
							// only redrawn; for example, a three-member party fills slots 0 to 2.
							if (!_questers [i].isLocked && party != null && party.NumberOfMembers > i)
							{
								_questers [i].hero = party.GetMemberAt (i);
							} else
							{
								_questers[i].UpdateUI();
							}
							continue;
						}
					}
					_questers[i].UpdateUI();
				}
				// After a first pass that applied a party, auto-filling stays on for later
				// refreshes; otherwise the pre-loop value is restored, undoing the clear caused by
				// the fired leader event.
				if (_isFirstUpdate && party != null)
				{
					_updateParty = true;
				} else
				{
					_updateParty = updateParty;
				}
				_isFirstUpdate = false;
			}
		}

		private PartyInfo CreateAutoParty(QuestInfo info)
		{
			if (info.adventureData != null)
			{
				AdventureData data = info.adventureData;
				AdventureStatus status = Game.instance.user.FindAdventureStatusByUid(data.uid);
				double score = Quest.GetAdventureScore(data);
				// The individual requirement is the adventure score raised to the configured
				// power, times 100, times the difficulty multiplier when a status exists, then
				// rounded to a nice number. The group requirement comes straight from the
				// adventure data.
				score = Math.Pow(score, Game.instance.data.Constants.questDifficultyPower);
				score *= 100.0;
				score *= ((status != null) ? status.GetDifficultyMultiplier(info.isBoss) : 1f);
				score = Utils.roundToNiceNumber(score);
				_currentRequiredIndivPower = (long)score;
				_currentRequiredGroupPower = data.required;
			} else if (info.pveInfo != null)
			{
				_currentRequiredIndivPower = info.pveInfo.requiredPower;
				_currentRequiredGroupPower = info.pveInfo.requiredPower;
			}
			List<Customer> sortedMembers = new List<Customer>();
			List<PartyInfo> possibleParties = new List<PartyInfo>();
			var takenHeroUids = new List<string>();
			// Heroes already in any of the user's quest parties are excluded from every candidate
			// party.
			foreach (Quest q in Game.instance.user.Quests)
			{
				foreach (string uid in q.Party)
				{
					if (!takenHeroUids.Contains(uid))
						takenHeroUids.Add(uid);
				}
			}
			foreach (Customer customer in Game.instance.user.Customers)
			{
				// Every eligible hero leads one candidate party and is also a possible companion
				// in all the others.
				if (!customer.isLocked && customer.IsReady && !customer.HasBrokenItems && !takenHeroUids.Contains(customer.Uid))
				{
					PartyInfo p = new PartyInfo();
					p.AddMember(customer);
					possibleParties.Add(p);
					sortedMembers.Add(customer);
				}
			}
			sortedMembers.Sort(SortByRequiredPowerDistance);
			foreach(PartyInfo p in possibleParties)
			{
				var started = 0;
				// Companions are taken in sorted order, skipping the leader, until the party is
				// full, the list runs out or power reaches the group requirement. The check comes
				// after each step, so a leader who already meets the requirement still gets the
				// first candidate unless that candidate is the leader itself.
				while (p.NumberOfMembers < p.MaximumMembers)
				{
					if (started < sortedMembers.Count)
					{
						var candidate = sortedMembers[started];
						if (candidate != p.Leader)
							p.AddMember(candidate);
					}
					else
						break;
					if (p.Power >= _currentRequiredGroupPower) {
						break;
					}
					++started;
				}
			}
			possibleParties.Sort(SortPartiesByPower);
			// Null when no hero is eligible.
			return possibleParties.FirstOrDefault();
		}

		private int SortByRequiredPowerDistance(Customer a, Customer b)
		{
			var apower = a.GetHeroPowerInfo(null);
			var bpower = b.GetHeroPowerInfo(null);
			float aDist = Math.Abs(apower.power - _currentRequiredIndivPower);
			float bDist = Math.Abs(bpower.power - _currentRequiredIndivPower);
			// The float difference is rounded to an int, so distances less than half a point apart
			// compare as equal.
			return Convert.ToInt32(aDist - bDist);
		}

		private bool powerInRange(long power) {
			// Example: a required individual power of 1000 gives an accepted leader range of 750
			// to 1500.
			float min = _currentRequiredIndivPower * MIN_LEADER_RATIO;
			float max = _currentRequiredIndivPower * MAX_LEADER_RATIO;
			return (power >= min && power <= max);
		}

		private int SortPartiesByPower(PartyInfo a, PartyInfo b) {
			var apower = a.Power;
			var bpower = b.Power;
			var aLeadPower = a.Leader.GetHeroPowerInfo(null).power;
			var bLeadPower = b.Leader.GetHeroPowerInfo(null).power;
			float aDist = Math.Abs(apower - _currentRequiredGroupPower);
			float bDist = Math.Abs(bpower - _currentRequiredGroupPower);
			// Parties meeting the group requirement sort ahead of those that don't.
			if (apower < _currentRequiredGroupPower && bpower >= _currentRequiredGroupPower)
				return 1;
			if (apower >= _currentRequiredGroupPower && bpower < _currentRequiredGroupPower)
				return -1;
			//we would like to make sure the quest leader is near the indiv power preference of the quest
			if (powerInRange(aLeadPower) && !powerInRange(bLeadPower) || !powerInRange(aLeadPower) && powerInRange(bLeadPower)) {
				// Reached only when exactly one of the two leaders is in range; the pair is then
				// ordered by each leader's distance to the individual requirement.
				return Convert.ToInt32(Math.Abs(aLeadPower - _currentRequiredIndivPower) - Math.Abs(bLeadPower - _currentRequiredIndivPower));
			} 
			// Otherwise parties are ordered by the distance of party power to the group
			// requirement, and a leader with leader powers divides its party's distance by 1.5,
			// for example 300 becomes 200.
			if (a.Leader.powers.hasLeaderPowers)
				aDist /= 1.5f;
			if (b.Leader.powers.hasLeaderPowers)
				bDist /= 1.5f;
			return Convert.ToInt32(aDist - bDist);
		}
	}

	public class PartyInfo
	{
		public List<Customer> _members;

		public PartyInfo()
		{
			_members = new List<Customer>();
		}

		public void AddMember(Customer hero)
		{
			_members.Add(hero);
			// Zero marks the cached power as stale, so Power recomputes with the new member.
			_power = 0;
		}

		public Customer GetMemberAt(int index)
		{
			if (index >= 0 && index < NumberOfMembers)
			{
				return _members[index];
			}
			return null;
		}

		public Customer Leader
		{
			get
			{
				// Cached from the first member on first read; appending members doesn't change who
				// is first.
				if (_leader == null)
				{
					_leader = _members.FirstOrDefault();
				}
				return _leader;
			}
		}

		public long NumberOfMembers
		{
			get
			{
				return _members.Count;
			}
		}

		public long MaximumMembers
		{
			get
			{
				// Example: a leader allowing 3 companions gives a maximum of 4, and an empty party
				// allows 1.
				if (Leader != null)
				{
					//the leader member always counts
					return Leader.maximumQuestCompanions + 1;
				}
				return 1;
			}
		}

		public double DurationMultiplier
		{
			get
			{
				// Reading Power is also what computes _durationMultiplier, so the leader's value
				// is returned only after that computation and only while the party has power.
				if (Power > 0)
				{
					return _durationMultiplier;
				}
				return 1.0;
			}
		}

		public long Power
		{
			get
			{
				// Zero means not computed, so a party whose real total is zero is recomputed on
				// every read.
				if (_power == 0)
				{
					var powers = new Quest.CompiledPowers(_members.ToList());
					for (var i = 0; i < _members.Count; i++)
					{
						var customer = _members[i];
						var powerData = powers.heroes[i];
						var heroPower = customer.GetHeroPowerInfo(powerData);
						var power = (double)heroPower.power;
						// Each member's power grows with party size: power 100, party_survival 0.1
						// and three members give 100 × 1.2 = 120, which is floored before summing.
						power *= 1.0 + powerData.party_survival * (_members.Count - 1);
						_power += Convert.ToInt64(Math.Floor(power));
						// Only the first member's speedrun powers at or below its level set the
						// duration multiplier; if several match, the last one wins.
						if (i == 0 && customer.PowersInfo != null)
						{
							foreach (var pInfo in customer.PowersInfo)
							{
								if (pInfo.power.uid.StartsWith("speedrun") && customer.Level >= pInfo.levelReq)
								{
									_durationMultiplier = pInfo.power.modifierValue;
								}
							}
						}
					}
				}
				return _power;
			}
		}

		private Customer _leader;
		private long _power;
		private double _durationMultiplier = 1f;
	}
}
