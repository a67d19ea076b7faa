/*
 * Fills an achievement card from a CardInfo that holds one achievement and a list of unclaimed
 * achievements. If that list has entries, the card shows the first one as claimable, with a green
 * back and a full progress bar. Otherwise it shows progress toward the current achievement from
 * the user's stats, or a completed state. Pressing claim sends a ClaimReward command for the first
 * unclaimed entry, and the response removes that entry and redraws the card. Initialize must run
 * before any click, because it creates the command and attaches the listener.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;
using System.Collections;

namespace Bellanor {
    public class AchievementCardControl : CardControl {
		public Image star1;
		public Image star2;
		public Image star3;
		public Image star4;
		public Image star5;
		public Image cardBack;
		public Image rewardPanel;

		public Sprite enabledStar;
		public Sprite disabledStar;
		public Sprite normalCard;
		public Sprite greenCard;

		public Material saturation;

		public TextMeshProUGUI achievementName;
		public Slider achievementProgress;
		public TextMeshProUGUI achievementProgressText;
		public TextMeshProUGUI rewardText;
		public TextMeshProUGUI gemsReward;
		public Image gemsIcon;
		public TextMeshProUGUI achievementDescription;
		public Button claimButton;
		public Image claimBackground;
		public TextMeshProUGUI claimText;

		/// <summary>
		/// Created in Initialize and cleared in Shutdown; its isInCall flag lets OnClaim refuse a
		/// second send while a claim is pending.
		/// </summary>
		private ServerCommand _command;

		public class CardInfo {
			public AchievementData achievementData;
			/// <summary>
			/// Stored by reference, so removing claimed entries changes the same list object that
			/// was passed to the constructor.
			/// </summary>
			public List<AchievementData> unclaimedAchievements;

			public CardInfo(AchievementData achievementData, List<AchievementData> unclaimedAchievements) {
				this.achievementData = achievementData;
				this.unclaimedAchievements = unclaimedAchievements;
			}
		}

		/// <summary>
		/// Requires data to hold a CardInfo; with anything else the as cast yields null and reading
		/// the field throws.
		/// </summary>
		private AchievementData achievementData {
            get { return (data as CardInfo).achievementData; }
        }

        private List<AchievementData> unclaimedRewards {
            get { return (data as CardInfo).unclaimedAchievements; }
        }

		/// <summary>
		/// Reads index level minus 2 of the family list, so level 3 reads index 1. Level 1 or lower
		/// returns null, which callers turn into a bar minimum of 0.
		/// </summary>
		private AchievementData GetPreviousAchievement(AchievementData aData) {
            if (aData.level > 1) {
                return Game.instance.data.AchievementFamilies[aData.family][Convert.ToInt32(aData.level - 2)];
            }
            return null;
        }

		protected override void Initialize() {
            base.Initialize();

            _command = new ServerCommand();
            claimButton.onClick.AddListener(OnClaim);
        }

        protected override void Shutdown() {
            base.Shutdown();

            _command = null;
            claimButton.onClick.RemoveListener(OnClaim);
        }

		private string GetName(AchievementData achData) {
            return Game.instance.text.GetAchievementsText(achData);
        }

        private string GetDescription(AchievementData achData) {
            return Game.instance.text.GetAchievementsDescription(achData);
        }

		protected override void OnUpdateUI() {
            rewardText.text = Game.instance.text.GetText("reward", true, true);
            gemsIcon.gameObject.SetActive(true);

            // Unclaimed rewards take priority over the current achievement, and only the first one
            // is shown.
            if (unclaimedRewards.Count > 0) {
                claimButton.interactable = true;
                claimBackground.enabled = true;
                claimText.gameObject.SetActive(true);
                rewardPanel.gameObject.SetActive(false);
                
                cardBack.sprite = greenCard;

                var val = unclaimedRewards[0];
                var prevVal = GetPreviousAchievement(val);

                achievementName.text = Utils.FormatTitle(GetName(val));
                
                // ActivateStars lights every star whose position is at most the argument, so level
                // 3 lights stars 1 and 2.
                ActivateStars(val.level - 1);

                // The bar spans from the previous threshold to this one and is set to its maximum,
                // so thresholds 100 and 250 display 250/250.
                achievementProgress.minValue = prevVal == null ? 0 : (float)prevVal.threshold;
                achievementProgress.maxValue = (float)val.threshold;
                achievementProgress.value = achievementProgress.maxValue;
                achievementProgressText.text = string.Format("{0}/{1}", Utils.FormatNumber(achievementProgress.maxValue, ','), Utils.FormatNumber(achievementProgress.maxValue, ','));

                // The description text is a format string whose {0} receives the threshold wrapped
                // in a green color tag.
                achievementDescription.text = string.Format(GetDescription(val), string.Format("<color=green>{0}</color>", Utils.FormatNumber(val.threshold, ',')));

                // The reward string is split on commas and its second field is parsed as the gem
                // count, so it needs at least two fields.
                gemsReward.text = Utils.FormatNumber(Convert.ToInt32(val.reward.Split(',')[1]), ',');       
            } else if (achievementData != null) {
                claimButton.interactable = false;
                claimBackground.enabled = false;
                claimText.gameObject.SetActive(false);
                rewardPanel.gameObject.SetActive(true);

                cardBack.sprite = normalCard;

                achievementName.text = Utils.FormatTitle(GetName(achievementData));
                var prev = GetPreviousAchievement(achievementData);
                
                achievementProgress.minValue = prev == null ? 0 : prev.threshold;
                achievementProgress.maxValue = achievementData.threshold;
                var currentNumber = Game.instance.user.AchievementStats.GetValue(achievementData.family);
                achievementProgress.value = currentNumber;
                
                
                // Once the stat reaches the threshold, all five stars light and the reward texts,
                // icon and panel are hidden; a stat of 500 against a threshold of 500 counts as
                // completed.
                if (currentNumber >= achievementData.threshold) {
                    ActivateStars(5);

                    achievementProgressText.text = string.Empty;
                    achievementDescription.text = string.Format("<color=green>{0}</color>", Game.instance.text.GetText("completed", true, true));

                    rewardText.text = string.Empty;
                    gemsReward.text = string.Empty;
                    gemsIcon.gameObject.SetActive(false);
                    rewardPanel.gameObject.SetActive(false);
                } else {
                    ActivateStars(achievementData.level - 1);

                    achievementProgressText.text = (string.Format("{0}/{1}", Utils.FormatNumber(currentNumber, ','), Utils.FormatNumber(achievementProgress.maxValue, ',')));
                    achievementDescription.text = (string.Format(GetDescription(achievementData), string.Format("<color=green>{0}</color>", Utils.FormatNumber(achievementData.threshold, ','))));

                    gemsReward.text = Utils.FormatNumber(Convert.ToInt32(achievementData.reward.Split(',')[1]), ',');
                }
            }
        }

        /// <summary>
        /// Passing 5 lights every star, and passing 0 or less lights none.
        /// </summary>
        private void ActivateStars(long numberToActivate) {
            foreach(var s in stars) {
                if (s.Key > numberToActivate) {
                    s.Value.sprite = disabledStar;
                } else {
                    s.Value.sprite = enabledStar;
                }
            }
        }

		/// <summary>
		/// Pairs each star image with its 1-based position, and the pairs are rebuilt on every
		/// enumeration.
		/// </summary>
		IEnumerable<KeyValuePair<long, Image>> stars {
            get {
                yield return new KeyValuePair<long, Image>(1, star1);
                yield return new KeyValuePair<long, Image>(2, star2);
                yield return new KeyValuePair<long, Image>(3, star3);
                yield return new KeyValuePair<long, Image>(4, star4);
                yield return new KeyValuePair<long, Image>(5, star5);
            }
        }

        private void OnClaim() {
            if (unclaimedRewards.Count > 0 && !_command.isInCall) {
                // The handler is subscribed before sending so the response is caught, and it
                // unsubscribes itself so each claim fires it once.
                _command.onServerResponseEvent += OnRewardClaimed;

                _command.Send("command", "ClaimReward", "uid", unclaimedRewards[0].uid);
            }
        }

        private void OnRewardClaimed() {
            _command.onServerResponseEvent -= OnRewardClaimed;

            // Removes index 0, the entry whose uid OnClaim sent; UpdateUI then shows the next
            // unclaimed entry or falls back to the progress view.
            unclaimedRewards.RemoveAt(0);

            UpdateUI();
        }
    }
}
