/*
 * One row of the season rewards table, filled from a PvPSeasonRewards record. The row picks a
 * highlighted background when isPlayerRank is set. It shows a localized rank-band label, a
 * grand-prize line for rank 1, an optional reward icon and the gem count.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class PvpSeasonRewardControl : ObjectControl
	{
		public TextMeshProUGUI gemsText;
		public TextMeshProUGUI ranksText;
		public TextMeshProUGUI extraText;
		public TextMeshProUGUI addText;
		public ImageLoader rewardIcon;
		public RectTransform regularBackground;
		public RectTransform highlightBackground;

		/// <summary>
		/// Set by PvpSeasonRewardsControl before data, because OnUpdateUI reads both.
		/// </summary>
		public bool isPlayerRank { get; set; }
		private PvPSeasonRewards  rewardData { get { return this.data as PvPSeasonRewards; } }

		protected override void OnUpdateUI()
		{
			this.regularBackground.gameObject.SetActive(!this.isPlayerRank);
			this.highlightBackground.gameObject.SetActive(this.isPlayerRank);
			// The label is looked up by rank, so rank 10 uses the key season_reward_10.
			this.ranksText.text = Game.instance.text.GetText(string.Format("season_reward_{0}", this.rewardData.rank), true, true, false);
			// Passing an empty string keeps only the text of the grand prize message.
			this.extraText.text = this.rewardData.rank == 1
					? string.Format(Game.instance.text.GetText("season_grand_prize", true, true, false), string.Empty)
					: string.Empty;
			this.rewardIcon.LoadAsync(this.rewardData.iconName);
			// An entry whose icon name is icon_level hides the icon, and the "+" is replaced by
			// blank lines.
			this.rewardIcon.gameObject.SetActive(this.rewardData.iconName != "icon_level");
			this.addText.text = this.rewardData.iconName != "icon_level" ? "+" : " \n ";
			// Gems are grouped with commas, so 25000 shows "x25,000".
			this.gemsText.text = string.Format("x{0}", Utils.FormatNumber(this.rewardData.gems, ','));
		}
	}
}
