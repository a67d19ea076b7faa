/*
 * Season overview popup that shows localized prize text, a live countdown to the next monthly
 * reset and a server-filled list of the top players. Start fills the static text, subscribes to
 * the ranking reply, and then requests it. The reply is turned into row data and swapped into the
 * list view. Picking a row other than the user's own asks the server for that player's info. A
 * reply carrying an id opens a detail view of that player as a popup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class PvpSeasonControl : Control
	{
		public TextMeshProUGUI title;
		public TextMeshProUGUI seasonDescription;
		public TextMeshProUGUI prizesDescription;
		public TextMeshProUGUI gemsPrize;
		public TextMeshProUGUI iconPrize;
		public TextMeshProUGUI gemsAmount;
		public TextMeshProUGUI seasonEndText;
		public TextMeshProUGUI topPlayersText;
		public ButtonController rewardsButton;
		public ButtonController okButton;
		public ButtonController exitButton;
		public ListView         topPlayers;
		public PvpSeasonRankingControl seasonRankingPrefab;

		private DateTime    _nextReset;
		private string      _endFormat;

		/// <summary>
		/// Tracks whether a user-info request is still in flight, so selecting more rows before the
		/// reply arrives sends nothing.
		/// </summary>
		private ServerCommand _requireUserInfoCommand = new ServerCommand();

		protected override void Start ()
		{
			base.Start();
			// Set before any data reaches the list, so every row is built from the ranking prefab.
			this.topPlayers.itemPrefab = this.seasonRankingPrefab;

			this.rewardsButton.onClick.AddListener(this.OnInfo);
			this.okButton.onClick.AddListener(this.OnExit);
			this.exitButton.onClick.AddListener(this.OnExit);
			// First day of the following month at midnight UTC, the same target the tier card
			// counts down to.
			this._nextReset = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);
			// The markup fills {0} of the localized text and carries its own literal {0}, which
			// Update fills with the remaining time.
			this._endFormat = string.Format(Game.instance.text.GetText("season_end_time", true, true, false), @"<sprite=0> <font=""Trans800 SDF"" material=Trans800 Gold Outline Black Underlay>{0}</font>");

			this.UpdateUI();

			// The listener is registered before the request is sent, so a fast reply is not
			// missed.
			Game.instance.serverEventDispatcher.AddListener<GetPvPRanksEvent>(this.OnGetRankings, NetworkEventDispatcher.Priority.Normal);
			Game.instance.ServerSend("command", "GetPvPRanks");

			this.topPlayers.onObjectSelected += this.OnSelectedPlayer;
		}

		protected override void OnDestroy ()
		{
			this.rewardsButton.onClick.RemoveListener(this.OnInfo);
			this.okButton.onClick.RemoveListener(this.OnExit);
			this.exitButton.onClick.RemoveListener(this.OnExit);
			Game.instance.serverEventDispatcher.RemoveListener<GetPvPRanksEvent>(this.OnGetRankings);

			this.topPlayers.onObjectSelected -= this.OnSelectedPlayer;

			base.OnDestroy();
		}

		/// <summary>
		/// Each entry must be a string-keyed dictionary holding id, name, playername, level and
		/// city; level must be boxed as a long, or the direct cast throws, while the string fields
		/// become null if they hold another type.
		/// </summary>
		private void OnGetRankings(object sender, NetworkEventDispatcher.EventArgs e)
		{
			GetPvPRanksEvent eventData = e.evt as GetPvPRanksEvent;
			List<object> topPlayers = new List<object>();

			// Server order sets the rank, so the first entry is rank 1.
			for(int i = 0; i < eventData.users.Count; i++)
			{
				Dictionary<string, object>  userData = (Dictionary<string, object>) eventData.users[i];
				PvpSeasonRankingControl.TopPlayerData player = new PvpSeasonRankingControl.TopPlayerData(
						userData["id"] as string,
						userData["name"] as string,
						userData["playername"] as string,
						i + 1,
						(long)userData["level"],
						userData["city"] as string,
						i % 2 == 1 // is odd
				);

				topPlayers.Add(player);
			}

			// Replaces the list's contents with the new rows.
			this.topPlayers.SwapData(topPlayers, false);
		}

		private void Update()
		{
			// Rebuilt every frame, so the countdown stays current while the popup is open.
			this.seasonEndText.text = string.Format(this._endFormat, Utils.FormatTimeSpan(this._nextReset - DateTime.UtcNow));
		}

		private void UpdateUI()
		{
			this.title.text = Game.instance.text.GetText("new_season_title", true, true, false);
			this.seasonDescription.text = Game.instance.text.GetText("new_season_description", true, true, false);
			this.prizesDescription.text = string.Format(Game.instance.text.GetText("season_top_rewards", true, true, false), Game.instance.data.Constants.pvpTotalRewardedRanks);
			// Entry 1 of the season reward table supplies the grand prize gems here and in
			// gemsAmount below.
			this.gemsPrize.text = string.Format(Game.instance.text.GetText("season_grand_prize", true, true, false), Utils.abreviateNumber(Game.instance.data.pvPSeasonRewards[1].gems));
			this.iconPrize.text = Game.instance.text.GetText("season_prize_badges", true, true, false);
			this.topPlayersText.text = Game.instance.text.GetText("season_last_top", true, true, false);
			this.gemsAmount.text = string.Format("x{0}", Utils.abreviateNumber(Game.instance.data.pvPSeasonRewards[1].gems));
			this.rewardsButton.text = Game.instance.text.GetText("bulk_rewards", true, true, false);
			this.okButton.text = Game.instance.text.GetText("got_it", true, true, false);
		}

		private void OnExit()
		{
			WindowManager.instance.RemovePopupWindow(this);
		}

		private void OnInfo()
		{
			PvpSeasonRewardsControl clonedPopup = WindowManager.instance.PopupsControls.pvpSeasonRewardsPrefab.Clone();
			WindowManager.instance.SetPopupWindow(clonedPopup, false, false);
		}

		private void OnSelectedPlayer()
		{
			// Ignores selections that are not ranking rows.
			if (this.topPlayers.SelectedObject != null && this.topPlayers.SelectedObject is PvpSeasonRankingControl.TopPlayerData)
			{
				PvpSeasonRankingControl.TopPlayerData playerData = this.topPlayers.SelectedObject as PvpSeasonRankingControl.TopPlayerData;
				this.OnRequireUserInfo(playerData.playername);
			}
		}

		private void OnRequireUserInfo(string playername)
		{
			// Names are compared lowercased against the user's own player name, so picking
			// yourself sends no request; an empty name is skipped too.
			if (!this._requireUserInfoCommand.isInCall && !string.IsNullOrEmpty(playername) && Game.instance.user.PlayerName.value != playername.ToLower())
			{
				// The listener is added once per sent request and removed by the handler, keeping
				// it to one reply.
				Game.instance.serverEventDispatcher.AddListener<GetUserInfoEvent>(this.OnUserInfoEvent, NetworkEventDispatcher.Priority.Normal);
				this._requireUserInfoCommand.Send("command", "GetUserInfo", "playername", playername.ToLower());
			}
		}

		private void OnUserInfoEvent(object sender, NetworkEventDispatcher.EventArgs e){
			// Unsubscribes before anything else, so only the first reply is handled.
			Game.instance.serverEventDispatcher.RemoveListener<GetUserInfoEvent>(this.OnUserInfoEvent);
			GetUserInfoEvent evt = e.evt as GetUserInfoEvent;

			// An empty id means no player came back, and no view opens.
			if (!string.IsNullOrEmpty(evt.id))
			{
				WorldMember user = new WorldMember();
				user.id = evt.id;
				// The member object is filled from the raw reply data and shown through the
				// shopkeeper slot of the detail view.
				user.UpdateFrom(evt.data);

				ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
				viewDetail.isPopup = true;
				viewDetail.shopkeeper = user;
				viewDetail.ViewShow();
			}
		}
	}
}
