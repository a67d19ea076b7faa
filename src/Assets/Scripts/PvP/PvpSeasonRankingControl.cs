/*
 * One row in the season top-players list, drawn from a TopPlayerData record. The row shows rank,
 * name, city and level. Backgrounds and name material mark the local user, members of the user's
 * city and alternating rows. Its button only marks the row selected, and PvpSeasonControl reads
 * that choice through the list.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class PvpSeasonRankingControl : SelectableObjectControl
	{
		public TextMeshProUGUI rank;
		public TextMeshProUGUI playerName;
		public TextMeshProUGUI cityName;
		public TextMeshProUGUI playerLevel;
		public ImageLoader levelIcon;

		public RectTransform normalBackground;
		public RectTransform userBackground;
		public Material normalMaterial;
		public Material userMaterial;
		public Material cityMaterial;

		public ButtonController selectionButton;

		private TopPlayerData tpData { get{ return this.data as TopPlayerData; } }

		protected override void Initialize()
		{
			base.Initialize();
			this.selectionButton.onClick.AddListener(this.OnSelection);
		}

		protected override void Shutdown()
		{
			base.Shutdown();
			this.selectionButton.onClick.RemoveListener(this.OnSelection);
		}

		private void OnSelection()
		{
			// Selecting is the row's only action; opening player details is left to the list's
			// owner.
			this.selected = true;
		}

		protected override void OnUpdateUI()
		{
			// Shows only the part before the first '#', so "Rex#12" shows "Rex".
			this.playerName.text = this.tpData.name.Split('#')[0];
			this.cityName.text = this.tpData.cityName;
			this.playerLevel.text = this.tpData.level.ToString();
			this.rank.text = string.Format("{0}.", this.tpData.rank);
			// The icon is chosen from the list rank.
			this.levelIcon.LoadAsync(Game.instance.data.GetLevelIconName(this.tpData.rank));

			// The normal background appears only on even rows that are not the user's; odd rows
			// show neither background unless they are the user's.
			this.normalBackground.gameObject.SetActive(!this.tpData.isOdd && this.tpData.name != Game.instance.user.PlayerName);
			this.userBackground.gameObject.SetActive(this.tpData.name == Game.instance.user.PlayerName);
			// Material priority: the user's own row first, then a member of the user's city, then
			// the normal material.
			this.playerName.fontSharedMaterial = this.tpData.name == Game.instance.user.PlayerName
					? this.userMaterial : Game.instance.user.City.GetMemberFromName(this.tpData.name) != null
					? this.cityMaterial : this.normalMaterial;
		}

		/// <summary>
		/// Holds one entry of the server ranking; rank is 1-based and isOdd is set from the list
		/// position.
		/// </summary>
		public class TopPlayerData
		{
			public string id;
			public string name;
			public string playername;
			public long   rank;
			public long   level;
			public string cityName;
			public bool   isOdd;

			public TopPlayerData(string id, string name, string playername, long rank, long level, string cityName, bool isOdd)
			{
				this.id = id;
				this.name = name;
				this.playername = playername;
				this.rank = rank;
				this.level = level;
				this.cityName = cityName;
				this.isOdd = isOdd;
			}
		}
	}
}
