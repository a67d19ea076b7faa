/*
 * Popup that lists every season reward band, building one row per reward entry from the last entry
 * down to entry 1. It highlights the band that contains the user's season rank. Entry 0 of the
 * reward table is never shown. The rows are destroyed together with the popup.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class PvpSeasonRewardsControl : Control
	{
		public TextMeshProUGUI title;
		public TextMeshProUGUI description;
		public ButtonController exitButton;
		public RectTransform    content;
		public PvpSeasonRewardControl rewardPrefab;

		protected override void Start()
		{
			base.Start();
			this.exitButton.onClick.AddListener(this.OnExit);
			this.title.text = Game.instance.text.GetText("season_reward_title", true, true, false);
			this.description.text = Game.instance.text.GetText("season_reward_description", true, true, false);

			// Counts down and stops before 0, so entry 0 never gets a row.
			for(int i = Game.instance.data.pvPSeasonRewards.Count - 1; i > 0; --i)
			{
				PvpSeasonRewardControl clonedControl = this.rewardPrefab.Clone();
				// Highlights the entry whose rank is at least the user's rank and whose previous
				// entry's rank is below it; with bands 1, 3 and 10, a user rank of 5 matches only
				// the 10 entry, and a rank of 0 matches none.
				clonedControl.isPlayerRank = Game.instance.user.AchievementStats.pvpSeasonRank.value > 0
						&& Game.instance.user.AchievementStats.pvpSeasonRank.value <= Game.instance.data.pvPSeasonRewards[i].rank
						&& (i - 1 == 0 || Game.instance.user.AchievementStats.pvpSeasonRank.value > Game.instance.data.pvPSeasonRewards[i - 1].rank);
				// isPlayerRank is assigned ahead of data so the row has both when it draws.
				clonedControl.data = Game.instance.data.pvPSeasonRewards[i];
				clonedControl.SetParent(this.content);
			}
		}

		protected override void OnDestroy()
		{
			this.exitButton.onClick.RemoveListener(this.OnExit);
			// Destroys the cloned rows with the popup.
			Utils.DestroyChildren(this.content, true);
			base.OnDestroy();
		}

		public void OnExit()
		{
			WindowManager.instance.RemovePopupWindow(this);
		}
	}
}
