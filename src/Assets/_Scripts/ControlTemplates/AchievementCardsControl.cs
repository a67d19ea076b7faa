/*
 * Builds one card per achievement family for the list view and re-raises the list's selection
 * through onAchievementCardSelected. RefreshItems groups the user's achievements by family and
 * takes the highest level held in each. It then shows the family entry indexed by that level, or
 * the held achievement once the level reaches the family's entry count. Families the user holds
 * nothing in show their first entry. Cards are ordered by unclaimed count and then by distance to
 * threshold. Start subscribes before the first fill, and OnDestroy unsubscribes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor {
    public class AchievementCardsControl : Control {
		public ListView listView;
		public Action<object> onAchievementCardSelected;

		protected override void Start() {
            base.Start();

            listView.onObjectSelected += OnSelectedObjectChange;

			RefreshItems();
        }
		
        protected override void OnDestroy() {
            base.OnDestroy();

            listView.onObjectSelected -= OnSelectedObjectChange;
        }

		public void RefreshItems() {
			listView.DeleteAll();

			// Only achievements that are neither hidden nor claimed go here, so a card's unclaimed
			// list can be empty while the family still has entries.
			var unclaimedAchievements = new Dictionary<string, List<AchievementData>>();
			var cards = new List<AchievementCardControl.CardInfo>();
			var achievementsGroupedByFamily = new Dictionary<string, List<Achievement>>();

			foreach(var achievement in Game.instance.user.Achievements) {
				Utils.AddValueToList(achievementsGroupedByFamily, achievement.data.family, achievement);
				if (!achievement.data.hidden && !achievement.claimed) {
					Utils.AddValueToList(unclaimedAchievements, achievement.data.family, achievement.data);
				}
			}

			foreach(var key in achievementsGroupedByFamily.Keys) {
				// Descending level, so First() below is the highest level the user holds in that
				// family.
				achievementsGroupedByFamily[key].Sort((Achievement a, Achievement b) => {
					return b.data.level.CompareTo(a.data.level);
				});
			}

			foreach(var key in Game.instance.data.AchievementFamilies.Keys) {
				if (achievementsGroupedByFamily.ContainsKey(key)) {
					var a = achievementsGroupedByFamily[key].First().data;

					if (!a.hidden) {
						// The level is used directly as an index. For example, level 2 in a family
						// of 4 entries shows index 2, while level 4 falls to the else branch.
						if (a.level < Game.instance.data.AchievementFamilies[key].Count) {
							var achData = Game.instance.data.AchievementFamilies[key][Convert.ToInt32(a.level)];
							cards.Add(new AchievementCardControl.CardInfo(achData, unclaimedAchievements.ContainsKey(achData.family) ? unclaimedAchievements[achData.family] : Enumerable.Empty<AchievementData>().ToList()));
						} else {
							cards.Add(new AchievementCardControl.CardInfo(a, unclaimedAchievements.ContainsKey(a.family) ? unclaimedAchievements[a.family] : Enumerable.Empty<AchievementData>().ToList()));
						}
					}
				} else {
					var a = Game.instance.data.AchievementFamilies[key][0];

					if (!a.hidden) {
						cards.Add(new AchievementCardControl.CardInfo(a, unclaimedAchievements.ContainsKey(a.family) ? unclaimedAchievements[a.family] : Enumerable.Empty<AchievementData>().ToList()));
					}
				}
			}
			
			// Cards with more unclaimed achievements sort first.
			cards.Sort((AchievementCardControl.CardInfo a, AchievementCardControl.CardInfo b) => {
				if (a.unclaimedAchievements.Count < b.unclaimedAchievements.Count) {
					return 1;
				} else if(a.unclaimedAchievements.Count > b.unclaimedAchievements.Count) {
					return -1;
				} else {
					// Remaining amount equals threshold minus the user's stat for the family; zero
					// or less means the threshold is reached.
					var aValue = a.achievementData.threshold - Game.instance.user.AchievementStats.GetValue(a.achievementData.family);
					var bValue = b.achievementData.threshold - Game.instance.user.AchievementStats.GetValue(b.achievementData.family);

					// Reached cards go after unreached ones. For example, a=0 and b=5 returns 1,
					// so b comes first. Two reached cards compare equal.
					if (aValue <= 0 || bValue <= 0) {
						if (aValue <= 0 && bValue > 0) {
							return 1;
						} else if (aValue > 0 && bValue <= 0) {
							return -1;
						}
					} else {
						// With both unreached, the one closer to its threshold comes first; for
						// example, 3 sorts before 10.
						if (aValue < bValue) {
							return -1;
						} else if (aValue > bValue) {
							return 1;
						}
					}

					return 0;
				}
			});
			
			foreach(var card in cards) {
				listView.AddItem(card);
			}
		}

		void OnSelectedObjectChange() {
            if (onAchievementCardSelected != null) {
                Utils.Fire(onAchievementCardSelected, listView.SelectedObject);
            }
        }
    }
}
