/*
 * Builds the shopkeeper's achievement list, one row per achievement family, whenever its tab is
 * toggled on, or straight away when the owning shopkeeper control is in _Self mode. RefreshItems
 * groups the user's achievements by family and chooses one achievement per family to show. It
 * attaches each family's unclaimed rewards to that row and sorts the rows before adding them to
 * the ListView. Start subscribes RefreshItems to the tab's toggle event and OnDestroy removes it,
 * so the handler does not outlive the control.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Bellanor
{
    public class DetailShopkeeperAchievementsControl : Control
    {
        public ListView listView;
        public DetailShopkeeperControl skControl;
        public ButtonToggleController tabButton;
        public ButtonController googlePlayButton;
        public TMPro.TextMeshProUGUI totalStars;

        /// <summary>
        /// The Google Play button starts hidden. The tab handler covers later toggles, and the
        /// direct call fills the list at once for the player's own shopkeeper; RefreshItems still
        /// returns early unless the tab is toggled on.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            googlePlayButton.gameObject.SetActive(false);
            tabButton.onToggled += RefreshItems;
            if (skControl.mode == DetailShopkeeperControl.Mode._Self)
            {
                RefreshItems();
            }
        }

        void GPGManagerUserSignedOutEvent()
        {
            googlePlayButton.gameObject.SetActive(false);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            tabButton.onToggled -= RefreshItems;
            if (!BellanorNative.isAmazon)
            {
                if (AuthManager.instance != null)
                    AuthManager.instance.OnSignedOut -= GPGManagerUserSignedOutEvent; 
            }
        }

        void OnGooglePlay()
        {

        }

        /// <summary>
        /// The list is cleared and rebuilt from scratch on each call, so repeated toggles never
        /// duplicate rows.
        /// </summary>
        void RefreshItems()
        {
            if (!tabButton.isToggled)
                return;
            // The left number counts every non-hidden achievement the user holds, claimed or not.
            // The right number is the configured star total.
            totalStars.text = string.Format("{0} / {1}", Game.instance.user.Achievements.Count(x => !x.data.hidden), Game.instance.data.AchievementStars);
            listView.DeleteAll();

            // _achievements holds all of the user's achievements per family. familyRewards holds
            // only the non-hidden, unclaimed ones, and each row receives that list as its pending
            // rewards.
            var familyRewards = new Dictionary<string, List<AchievementData>>();
            var achievementInfos = new List<DetailShopkeeperAchievementControl.Info>();
            var _achievements = new Dictionary<string, List<Achievement>>();
            foreach (var iter in Game.instance.user.Achievements)
            {
                Utils.AddValueToList(_achievements, iter.data.family, iter);
                if (!iter.data.hidden && !iter.claimed)
                    Utils.AddValueToList(familyRewards, iter.data.family, iter.data);
            }
            // Sorting each family by level in descending order makes First() below the user's
            // highest achieved level in that family.
            foreach (string key in _achievements.Keys)
            {
                _achievements[key].Sort((a, b) =>
                {
                    return b.data.level.CompareTo(a.data.level);
                });
            }

            foreach (var achievementFamily in Game.instance.data.AchievementFamilies.Keys)
            {
                if (_achievements.ContainsKey(achievementFamily))
                {
                    var achievementData = _achievements[achievementFamily].First().data;
                    if (achievementData.hidden)
                        continue;
                    // A level is used as the index of the next entry, so level n sits at index
                    // n-1. For example, highest level 2 in a five-entry family shows entry index
                    // 2, the third entry. A family whose last level is reached shows that achieved
                    // entry instead.
                    if (achievementData.level < Game.instance.data.AchievementFamilies[achievementFamily].Count)
                    {
                        var nextAchievement = Game.instance.data.AchievementFamilies[achievementFamily][Convert.ToInt32(achievementData.level)];
                        achievementInfos.Add(new DetailShopkeeperAchievementControl.Info(nextAchievement, 
                            familyRewards.ContainsKey(nextAchievement.family) ? familyRewards[nextAchievement.family] : Enumerable.Empty<AchievementData>().ToList()));
                    }
                    else
                    {
                        achievementInfos.Add(new DetailShopkeeperAchievementControl.Info(achievementData, 
                            familyRewards.ContainsKey(achievementData.family) ? familyRewards[achievementData.family] : Enumerable.Empty<AchievementData>().ToList()));
                    }
                }
                else
                {
                    // The user has nothing in this family yet, so the first entry is shown unless
                    // it is hidden.
                    var achievementData = Game.instance.data.AchievementFamilies[achievementFamily][0];
                    if (achievementData.hidden)
                        continue;
                    achievementInfos.Add(new DetailShopkeeperAchievementControl.Info(achievementData, 
                        familyRewards.ContainsKey(achievementData.family) ? familyRewards[achievementData.family] : Enumerable.Empty<AchievementData>().ToList()));
                }
            }

            // Rows with more unclaimed rewards come first. Ties are broken by offset, the stat
            // still needed to reach the row's threshold. List.Sort is unstable, so rows that
            // compare equal can appear in any order.
            achievementInfos.Sort((a, b) =>
            {
                if (a.unclaimedAchievements.Count < b.unclaimedAchievements.Count)
                    return 1;
                if (a.unclaimedAchievements.Count > b.unclaimedAchievements.Count)
                    return -1;

                var offsetA = a.achievementData.threshold - Game.instance.user.AchievementStats.GetValue(a.achievementData.family);
                var offsetB = b.achievementData.threshold - Game.instance.user.AchievementStats.GetValue(b.achievementData.family);
                // A reached threshold (offset of zero or less) sorts after one not yet reached.
                // Two reached rows count as equal. When neither is reached, the smaller gap comes
                // first, so offsets 10 and 50 put the 10 row ahead.
                if (offsetA <= 0 || offsetB <= 0)
                {
                    if (offsetA <= 0 && offsetB > 0)
                        return 1;
                    else if (offsetA > 0 && offsetB <= 0)
                        return -1;
                }
                else
                {
                    if (offsetA < offsetB)
                        return -1;
                    else if (offsetA > offsetB)            
                        return 1;
                }
                return 0;
            });

            foreach (var info in achievementInfos)
                listView.AddItem(info);
        }
    }
}
