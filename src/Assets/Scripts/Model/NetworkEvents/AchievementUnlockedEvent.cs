/*
 * Applies a server notice that an achievement was unlocked, and offers static helpers that look up
 * achievements by Google Play id and derive the next id in a numbered series. Execute logs the
 * unlock to analytics and AppsFlyer. It then refreshes the user's existing achievement from the
 * payload, or builds a new one, adds it to the user's list and plays the unlock sound.
 */
using UnityEngine;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class AchievementUnlockedEvent: SequentialNetworkEvent
    {
        [NetworkEventAttribute(Alias="uid")]
        public string achievementUid;

        public AchievementUnlockedEvent(): base()
        {
        }

        /// <summary>
        /// Scans all game achievement data in order and returns the first uid whose Google Play id
        /// matches, or null when none does.
        /// </summary>
        public static string FindAchievmentByGoogleId(string googleId)
        {
            foreach (var a in Game.instance.data.achievements.Values)
            {
                if(a.googlePlayId == googleId)
                {
                    return a.uid;
                }
            }

            return null;
        }
        /// <summary>
        /// Treats the last two characters as a counter: "ach_07" gives "ach_08" and "ach_99" gives
        /// "ach_100". A non-numeric suffix returns null.
        /// </summary>
        public static string GetNextAchievment(string achId)
        {
            string achievementPrefix =  achId.Substring(0,achId.Length-2);
            string num = achId.Substring(achId.Length-2);

            int i;
            if(!int.TryParse(num,out i))
            {
                return null;
            }

            i++;

            return string.Format("{0}{1:D2}",achievementPrefix,i);
        }

        public static void RevealNextAchievement(string achId)
        {
            string nextAchievement = GetNextAchievment(achId);

            if(Game.instance.data.achievements.ContainsKey(nextAchievement))
            {
            }
        }

        public override NetworkEventExecuteResult Execute()
        {
            var achievement = Game.instance.user.FindAchievementByUid(achievementUid);

            Analytics.LogEvent("Player:Achievement:Completed:" + achievementUid);
			
            AppsFlyerWrapper.TrackAchievement(achievementUid);

            // Only a first unlock, with no existing entry, plays the sound.
            if (achievement == null)
            {
                achievement = new Achievement();
                achievement.UpdateFrom(data);

                Game.instance.user.Achievements.Add(achievement);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_AchievementUnlock);
            }
            else
            {
                achievement.UpdateFrom(data);
            }

            return NetworkEventExecuteResult.Stop;
        }

    }
}
