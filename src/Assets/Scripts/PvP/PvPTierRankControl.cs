/*
 * Shows one PvP tier as a card: its title, icon, entry honor, reward bag and the eight ranks it
 * spans, each rebuilt as a cloned row on every UI update. The tier index comes from the control's
 * data, and rank indexes into the elo level table start at tier times eight. One tier also shows a
 * countdown to the next monthly honor reset. OnUpdateUI prepares the countdown's target time and
 * format string, and Update rewrites the text every frame from them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class PvPTierRankControl : SelectableObjectControl
	{
		public TextMeshProUGUI title;
		public ImageLoader tierImage;
		public TextMeshProUGUI tierRequiredElo;
		public RectTransform tierRanksContent;
		public ImageLoader tierRewardImage;
		public TextMeshProUGUI tierRewardText;
		public RectTransform resetHonorContent;
		public TextMeshProUGUI resetHonorText;
		public PvPRankControl pvpRankPrefab;
		public Image backgroundImage;
		public Color[] tierBackgroundColors;

		/// <summary>
		/// Assumes data holds a boxed int; tier 0 covers level entries 0 to 7, tier 1 entries 8 to
		/// 15, and so on.
		/// </summary>
		private int tier { get { return (int) this.data; } }

		private List<PvPRankControl>  _tierRanks = new List<PvPRankControl>();
		private DateTime              _nextReset;
		private string                _resetFormat;

		protected override void OnUpdateUI ()
		{
			int firstRankIDX = this.tier * 8;

			this.title.text = string.Format(
				Game.instance.text.GetText("pvp_tier_title", true, true, false),
				this.tier + 1
			);
			this.tierImage.LoadAsync(string.Format("icon_division{0}", this.tier + 1));

			// The tier's entry honor is the elo of its first rank, so tier 2 reads entry 16.
			this.tierRequiredElo.text = string.Format("{0}+", Game.instance.data.pvpEloLevels[firstRankIDX].elo);
			
			this.tierRewardText.text = Game.instance.text.GetText("pvp_tier_reward", true, true, false);
			this.tierRewardImage.LoadAsync(Game.instance.data.pvpEloLevels[firstRankIDX].bag);

			// tierBackgroundColors needs an entry for every tier index shown.
			this.backgroundImage.color = this.tierBackgroundColors[this.tier];

			// Count / 8 is integer division, so 36 levels gives 4: only the tier holding ranks 33
			// to 36 gets the reset countdown.
			if (this.tier == Mathf.Floor(Game.instance.data.pvpEloLevels.Count / 8))
			{
				this.resetHonorContent.gameObject.SetActive(true);
				// Midnight UTC on the first day of the month after the current one.
				this._nextReset = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);
				// The constant fills {0} and the markup fills {1}, which still contains a literal
				// {0}, so the result is itself a format string waiting for the remaining time.
				this._resetFormat = string.Format(Game.instance.text.GetText("pvp_honor_reset", true, true, false), Game.instance.data.constants.pvpSeasonResetElo, @"<sprite=0> <font=""Trans800 SDF"" material=Trans800 Gold Outline DarkBlue>{0}");
			}
			else
			{
				this.resetHonorContent.gameObject.SetActive(false);
			}

			// Old rows are dropped from the list and destroyed before rebuilding, so repeated
			// updates do not stack rows.
			this._tierRanks.Clear();
			Utils.DestroyChildren(this.tierRanksContent, true);
			// Stops at the end of the table, so a partial last tier gets fewer than eight rows.
			for (int i = firstRankIDX; i < 8 + firstRankIDX && i < Game.instance.data.pvpEloLevels.Count; ++i)
			{
				PvPRankControl clonedPrefab = this.pvpRankPrefab.Clone(false);
				clonedPrefab.SetParent(this.tierRanksContent);

				clonedPrefab.rank.text = (i+1).ToString();
				clonedPrefab.rankImage.LoadAsync(string.Format("icon_rank{0}.$ns", i + 1));
				// Only the row matching the user's current rank by honor glows.
				clonedPrefab.glow.enabled = i == Game.instance.user.GetPvpRankByElo(Game.instance.user.PvPElo);

				this._tierRanks.Add(clonedPrefab);
			}
		}

		private void Update()
		{
			// Same test as in OnUpdateUI, which must have run first so that _resetFormat and
			// _nextReset are set.
			if (this.tier == Mathf.Floor(Game.instance.data.pvpEloLevels.Count / 8))
			{
				this.resetHonorText.text = string.Format(this._resetFormat, Utils.FormatTimeSpan(this._nextReset - DateTime.UtcNow));
			}
		}
	}
}
