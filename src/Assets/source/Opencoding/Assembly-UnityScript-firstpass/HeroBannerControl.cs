/*
 * Fills a hero selection banner in Attach. It reads mode, advData, pveInfo and isBoss, which must
 * be set before Attach is called. The top title shows only in Selector and PvPSelector modes. The
 * quest panel with a recommended power shows only when choosing a leader or a follower.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Bellanor
{
    public class HeroBannerControl : Control
    {
        public TMPro.TextMeshProUGUI topText;
        public RectTransform questPanel;
        public TMPro.TextMeshProUGUI questTitle;
        public TMPro.TextMeshProUGUI questRecommendedPowerTitle;
        public TMPro.TextMeshProUGUI questRecommendedPower;

        public HeroControl.Mode mode { get; set;}
        public AdventureData advData { get; set;}
        public PveInfo pveInfo { get; set;}
        public bool isBoss { get; set; }

        public override void Attach()
        {
            base.Attach();
            topText.text = (this.mode == HeroControl.Mode.Selector || this.mode == HeroControl.Mode.PvPSelector) ? Utils.FormatTitle(Game.instance.text.GetText("heroes")) : string.Empty;

            if(this.mode == HeroControl.Mode.LeaderSelector || this.mode == HeroControl.Mode.FollowerSelector) {
                
                questPanel.gameObject.SetActive(true);
                questTitle.text = Game.instance.text.GetText(this.mode == HeroControl.Mode.LeaderSelector ? "choose_leader" : "choose_follower");
                questRecommendedPowerTitle.text = string.Format("{0}:" , Game.instance.text.GetText("quest_recommanded"));
                if (this.advData != null) {

                    double questScore = 1;
                    AdventureStatus advStatus = Game.instance.user.FindAdventureStatusByUid(advData.uid);

                    questScore = Quest.GetAdventureScore(advData);

                    // The adventure score is raised to the difficulty power, scaled by 100, times
                    // the boss-aware difficulty multiplier, then rounded. E.g. score 2 and power
                    // 1.5 give about 2.83, then 283, then 566 with a multiplier of 2, before
                    // roundToNiceNumber.
                    questScore = System.Math.Pow(questScore, Game.instance.data.Constants.questDifficultyPower);
                    questScore *= 100 ;
                    // With no status for this adventure, the multiplier is 1.
                    questScore *= ((advStatus != null) ? advStatus.GetDifficultyMultiplier(isBoss) : 1);
                    questScore = Utils.roundToNiceNumber(questScore);
                    
                    questRecommendedPower.text = Utils.FormatNumber(questScore);
                }else if (this.pveInfo != null) {
                    questRecommendedPower.text = Utils.FormatNumber( this.pveInfo.recommendedPower );
                }

            } else {
                questPanel.gameObject.SetActive(false);
            }
        }
    }
}
