/*
 * Builds and runs a PvP rankings popup that shows the player's honor, rank, league reward,
 * win-streak rewards and a countdown to the monthly reset. Start fills the fixed texts, works out
 * the next reset time and prepares two countdown formats. It then wires up the tabs and buttons
 * and calls UpdateUI once. Update rewrites the countdown every frame, and OnDestroy removes the
 * same handlers that Start added.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class PvPRankingsControl : Control
    {
		public TMPro.TextMeshProUGUI title;

		public TMPro.TextMeshProUGUI playerHonorTitle;
		public TMPro.TextMeshProUGUI playerHonor;
		public ButtonToggleController myRankTab;
		public ButtonToggleController allRanksTab;
		public RectTransform myRankPanel;
		public RectTransform allRanksPanel;
		public ButtonController exitButton;
		public ImageLoader rankImage;
		public TMPro.TextMeshProUGUI rank;
		public TMPro.TextMeshProUGUI rankName;
		public TMPro.TextMeshProUGUI rankReq;
		public TMPro.TextMeshProUGUI rewardsDescription;
		public TMPro.TextMeshProUGUI streakRewardsText;
		public TMPro.TextMeshProUGUI[] rewards;
		public TMPro.TextMeshProUGUI[] rewardsReq;
		public TMPro.TextMeshProUGUI leagueRewardText;
		public ImageLoader leagueRewardImage;
		public TMPro.TextMeshProUGUI resetHonorText;
		public ButtonController infoButton;
		public Image backgroundGradient;
		public Color[] tierBackgroundTints;

		public ListView listView;
		public PvpSeasonControl pvpSeasonPrefab;

		DateTime _nextReset;
		string _resetFormat;
		string _endFormat;

		protected override void Start ()
		{
			base.Start ();
			title.text = Game.instance.text.GetText ("pvp_ranking_title");
			myRankTab.text = Game.instance.text.GetText ("pvp_my_rank_tab");

			playerHonorTitle.text =  Game.instance.text.GetText ("current_honor");
			playerHonor.text = Game.instance.user.PvPElo.ToString ();

			allRanksTab.text = Game.instance.text.GetText ("pvp_all_ranks_tab");

			rewardsDescription.text = Game.instance.text.GetText ("pvp_streak_reward_desc");
			streakRewardsText.text =  Game.instance.text.GetText ("pvp_streak_rewards");
			leagueRewardText.text = Game.instance.text.GetText ("pvp_league_reward");

			// Midnight UTC on the first day of the next month; AddMonths carries a December date
			// into the next year.
			_nextReset = new DateTime (DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths (1);
			// The markup is passed in as an argument, so its own {0} placeholder survives in
			// _resetFormat and is filled with the remaining time in Update.
			_resetFormat = string.Format(Game.instance.text.GetText("pvp_honor_reset"), Game.instance.data.constants.pvpSeasonResetElo, "<sprite=0> <font=\"Trans800 SDF\" material=Trans800 Gold Outline DarkBlue>{0}");
			_endFormat = string.Format(Game.instance.text.GetText("season_end_time"), "<sprite=0> <font=\"Trans800 SDF\" material=Trans800 Gold Outline Black Underlay>{0}</font>");

			myRankTab.onToggled += UpdateVisibility;
			allRanksTab.onToggled += UpdateVisibility;
			exitButton.onClick.AddListener (OnExit);
			infoButton.onClick.AddListener (OnInfo);

			UpdateUI ();
		}

		protected override void OnDestroy ()
		{
			myRankTab.onToggled -= UpdateVisibility;
			allRanksTab.onToggled -= UpdateVisibility;
			exitButton.onClick.RemoveListener (OnExit);
			infoButton.onClick.RemoveListener (OnInfo);
			base.OnDestroy ();
		}

		void UpdateUI ()
		{
			int playerRankLevel = Game.instance.user.GetPvpRankByElo (Game.instance.user.PvPElo);
			// Rank levels are grouped in tiers of eight, so level 19 gives floor(19/8) = 2 and the
			// third tint.
			int topLevel = Mathf.FloorToInt (playerRankLevel / 8f);
			PvPEloLevelData data = Game.instance.data.pvpEloLevels [playerRankLevel];

			// Icon names count from 1, so rank level 0 loads icon_rank1.
			rankImage.LoadAsync (string.Format ("icon_rank{0}.$ns", playerRankLevel + 1));
			rankName.text = Utils.FormatTitle (Game.instance.text.GetItemNameByUid (data.league));
			rank.text = (playerRankLevel + 1).ToString();
			rankReq.text = string.Format ("{0}+", data.elo);
			leagueRewardImage.LoadAsync (data.bag);
			backgroundGradient.color = tierBackgroundTints [topLevel];

			// acumm holds the highest reward seen so far, so a slot is filled only at a win count
			// where the reward strictly rises. For example, rewards 0, 0, 5, 5, 10 for 0 to 4 wins
			// fill slots at 2 and 4 wins.
			int index = 0;
			int acumm = 0;
			for (int i = 0; i <= Game.instance.data.constants.pvpMaxArena ; ++i) {
				// coinLevel counts from 1, while the list is indexed from 0.
				int temp = (int) Game.instance.data.pvpCoinLevels [data.coinLevel - 1].GetCoinReward (i);
				if (temp > acumm) {
					acumm = temp;
					rewards [index].text = temp.ToString ();
					// The third slot is shown without the "+" suffix.
					rewardsReq [index].text = string.Format ("{0}{1} {2}", i, index == 2 ? string.Empty : "+" , Game.instance.text.GetText ("pvp_streak_rewards_wins"));
					index++;
				}
			}

			// One list item per tier of eight levels, rounded up, so 20 levels give 2.5 and then 3
			// items.
			double upperDiv = (Game.instance.data.pvpEloLevels.Count / 8d);
			int itemCount = (int) Math.Ceiling (upperDiv);

			for (int i = 0; i < itemCount; ++i) {
				listView.AddItem (i);
			}
		}

		void OnInfo ()
		{
			PvpSeasonControl infoControl = Control.Clone<PvpSeasonControl> (pvpSeasonPrefab, false);
			WindowManager.instance.SetPopupWindow (infoControl);
		}

		void OnExit ()
		{
			WindowManager.instance.RemovePopupWindow ();
		}

		void UpdateVisibility ()
		{
			// Each panel follows its own tab's toggle state.
			myRankPanel.gameObject.SetActive (myRankTab.isToggled);
			allRanksPanel.gameObject.SetActive (allRanksTab.isToggled);
		}

		void Update () {
			// Shows the reset text when honor is at or above the reset threshold, and the
			// season-end text otherwise.
			resetHonorText.text = string.Format (Game.instance.user.PvPElo >= Game.instance.data.Constants.pvpSeasonResetElo ? _resetFormat : _endFormat, Utils.FormatTimeSpan(_nextReset - DateTime.UtcNow));
		}
    }
}
