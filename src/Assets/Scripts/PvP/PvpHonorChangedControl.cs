/*
 * Popup that reports a PvP honor result in one of two modes, picked from the type of its data. A
 * season-end event shows the reset honor and the matching rank icon. An honor-change event shows
 * the signed delta and the win/loss tally. The buttons close the popup, open the rankings, or show
 * a tooltip. When the popup is destroyed, a change that lifted the user into a higher rank opens a
 * new-rank popup.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class PvpHonorChangedControl : ObjectControl
	{
		public TextMeshProUGUI title;
		public TextMeshProUGUI description;
		public TextMeshProUGUI amountText;
		public TextMeshProUGUI bottomText;
		public ImageLoader rankIcon;
		public RectTransform infoContent;
		public ButtonController infoButton;
		public ButtonController continueButton;
		public ButtonController viewButton;
		public PvPRankingsControl pvpRankingsPrefab;
		public TooltipControl tooltipPrefab;

		/// <summary>
		/// Only one of these two accessors is non-null for a given data object; the other yields
		/// null through the as cast.
		/// </summary>
		public PvpEloChangeEvent changeEvent { get { return this.data as PvpEloChangeEvent; } }
		public PvpSeasonEndEvent seasonEndEvent { get { return this.data as PvpSeasonEndEvent; } }

		protected override void Start()
		{
			base.Start();
			this.infoButton.onClick.AddListener(this.OnInfo);
			this.continueButton.onClick.AddListener(this.OnContinue);
			this.viewButton.onClick.AddListener(this.OnViewRanks);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			this.infoButton.onClick.RemoveListener(this.OnInfo);
			this.continueButton.onClick.RemoveListener(this.OnContinue);
			this.viewButton.onClick.RemoveListener(this.OnViewRanks);
			// Runs the rank-up check on every destruction, whichever button or path removed the
			// popup.
			this.OnExit();
		}

		protected override void OnUpdateUI()
		{
			// Season end is tested first, so it wins if the data somehow matched both types.
			if (this.seasonEndEvent != null)
			{
				this.title.text = Game.instance.text.GetText("honor_reset_title", true, true, false);
				this.description.text = Game.instance.text.GetText("honor_reset_description", true, true, false);
				this.viewButton.text = Game.instance.text.GetText("view_ranks", true, true, false);
				this.bottomText.text = string.Empty;
				// This branch and the next only deactivate objects; what stays visible otherwise
				// comes from the prefab's starting state.
				this.infoButton.gameObject.SetActive(false);

				long newRankIndex = Game.instance.user.GetPvpRankByElo(this.seasonEndEvent.elo);
				this.amountText.text = this.seasonEndEvent.elo.ToString();
				// Rank indexes are zero-based while icon names count from 1.
				this.rankIcon.LoadAsync(string.Format("icon_rank{0}.$ns", newRankIndex + 1));
			}
			else if (this.changeEvent != null)
			{
				// Positive deltas get "+ " added, negative ones keep their own minus sign: 50
				// shows "+ 50", -30 shows "-30", 0 shows "0".
				this.amountText.text = string.Format("{0}{1}", this.changeEvent.delta > 0 ? "+ " : string.Empty, this.changeEvent.delta);
				this.title.text = Game.instance.text.GetText("honor_change_title", true, true, false);

				// A zero delta leaves the description empty.
				this.description.text = this.changeEvent.delta > 0
						? Game.instance.text.GetText("honor_gained", true, true, false) : this.changeEvent.delta < 0
						? Game.instance.text.GetText("honor_lost", true, true, false) : string.Empty;

				this.bottomText.text  = string.Format(
					"{0} {1} / {2} {3}",
					this.changeEvent.wins,
					Game.instance.text.GetText("pvp_streak_rewards_wins", true, true, false),
					this.changeEvent.losses,
					Game.instance.text.GetText("losses", true, true, false)
				);

				this.viewButton.gameObject.SetActive(false);
				this.rankIcon.gameObject.SetActive(false);
			}
		}

		private void OnContinue()
		{
			WindowManager.instance.RemovePopupWindow(this);
		}

		private void OnViewRanks()
		{
			PvPRankingsControl pvpRanksInstance = this.pvpRankingsPrefab.Clone();
			WindowManager.instance.SetPopupWindow(pvpRanksInstance, false, false);
		}

		private void OnInfo()
		{
			TooltipControl tooltipInstance = this.tooltipPrefab.Clone();
			tooltipInstance.Init(this.infoContent, Game.instance.text.GetText("honor_on_defense", true, true, false));
		}

		private void OnExit()
		{
			if (this.changeEvent != null)
			{
				// The pre-change honor is rebuilt by subtracting the delta: elo 1200 with delta 50
				// gives 1150, and the two ranks are compared.
				long oldRankIndex = Game.instance.user.GetPvpRankByElo(this.changeEvent.elo - this.changeEvent.delta);
				long newRankIndex = Game.instance.user.GetPvpRankByElo(this.changeEvent.elo);

				// Only a climb to a higher rank index opens the popup; a drop or no change does
				// nothing.
				if (newRankIndex > oldRankIndex)
				{
					// The rank index doubles as the index into the elo level table.
					PvPEloLevelData newLevelData = Game.instance.data.pvpEloLevels[Convert.ToInt32(newRankIndex)];
					PopupUtils.PvpNewRankPopup(newLevelData);
				}
			}
		}
	}
}
