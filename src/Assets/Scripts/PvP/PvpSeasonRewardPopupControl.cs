/*
 * Popup that announces the gems the user earned for a season place. The place is a localized rank
 * label nested into the place_reward text. The info button opens the full season rewards list
 * above this popup.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class PvpSeasonRewardPopupControl : ObjectControl
	{
		public TextMeshProUGUI amountText;
		public TextMeshProUGUI rankingText;
		public ButtonController infoButton;

		private PvPSeasonRewards  reward { get { return this.data as PvPSeasonRewards; } }

		protected override void Start()
		{
			base.Start();
			this.infoButton.onClick.AddListener(this.OnInfo);
		}

		protected override void OnDestroy()
		{
			this.infoButton.onClick.RemoveListener(this.OnInfo);
			base.OnDestroy();
		}

		protected override void OnUpdateUI()
		{
			// The gem count is shown raw, with no digit grouping.
			this.amountText.text = string.Format("x{0}", this.reward.gems);
			// The inner key season_reward_{rank} is resolved first and then used as the argument
			// of the place_reward text.
			this.rankingText.text = string.Format(Game.instance.text.GetText("place_reward", true, true, false), Game.instance.text.GetText(string.Format("season_reward_{0}", this.reward.rank), true, true, false));
		}

		private void OnInfo()
		{
			PvpSeasonRewardsControl clonedPopup = WindowManager.instance.PopupsControls.pvpSeasonRewardsPrefab.Clone();
			WindowManager.instance.SetPopupWindow(clonedPopup, false, false);
		}
	}
}
