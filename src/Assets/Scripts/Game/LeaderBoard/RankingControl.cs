/*
 * Draws one leaderboard row from a RankingInfo item bound through the data property. When the item
 * is swapped, the row stops listening to the old item's onUpdate and starts listening to the new
 * one, so OnUpdateUI redraws the row whenever its item changes. The row also redraws on OnEnable,
 * and its selection button marks the row as selected. The stored name is split into a display name
 * and an optional city, and text in an Asian language goes to a fallback Text that uses the game's
 * Asian font. The name is then matched against the user's city, player name and city members to
 * pick a highlight material and colour.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

namespace Bellanor
{
	public class RankingControl : SelectableObjectControl
	{
		public RectTransform cityNameLayout;
		public TMPro.TextMeshProUGUI scoreTxt;
		public TMPro.TextMeshProUGUI rankTxt;
		public Image mayorImage;
		public TMPro.TextMeshProUGUI nameTxt;
		public Text asianNameFallbackTxt;
		public TMPro.TextMeshProUGUI cityTxt;
		public Text asianCityFallbackTxt;

		public Material otherNameMaterial;
		public Material selfNameMaterial;
		public Material cityNameMaterial;

		public Color otherNameColor;
		public Color selfNameColor;
		public Color cityNameColor;

		public Image currencyIcon;

		public ButtonController selectionButton;

		public Image background;
		public Material light;
		public Material dark;

		private RankingInfo rankingInfo
		{
			get
			{
				if (data != null)
				{
					return data as RankingInfo;
				}
				return null;
			}
		}

		public override object data
		{
			get
			{
				return base.data;
			}
			set
			{
				// Unsubscribe before base.data is replaced; otherwise the previous item would keep
				// redrawing this row.
				if (data != null)
				{
					rankingInfo.onUpdate -= OnUpdateUI;
				}
				base.data = value;
				if (data != null)
				{
					rankingInfo.onUpdate += OnUpdateUI;
				}
			}
		}
		protected override void Start()
		{
			base.Start();
			// The listener added here is removed in OnDestroy, so each row holds one click
			// handler.
			selectionButton.onClick.AddListener(OnSelection);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			selectionButton.onClick.RemoveListener(OnSelection);
		}

		protected override void OnEnable()
		{
			OnUpdateUI();
		}

		protected override void Initialize()
		{
			base.Initialize();
		}

		protected override void Shutdown()
		{
			base.Shutdown();
		}

		private void OnSelection()
		{
			selected = true;
		}

		protected override void OnUpdateUI()
		{
			if (rankingInfo != null) {
				// Rows alternate by blockIndex: for example, 4 gives light and 3 gives dark.
				background.material = rankingInfo.blockIndex % 2 == 0 ? light : dark;
				background.SetMaterialDirty ();
				cityTxt.text = string.Empty;
				// A rank of 0 draws an empty row: all texts are blanked and every icon is hidden.
				// cityTxt was already cleared above.
				if (rankingInfo.rank == 0) {
					rankTxt.text = string.Empty;
					scoreTxt.text = string.Empty;
					nameTxt.text = string.Empty;
					asianNameFallbackTxt.gameObject.SetActive (false);
					currencyIcon.gameObject.SetActive (false);
					mayorImage.gameObject.SetActive (false);
				} else {
					rankTxt.text = Utils.FormatNumber (rankingInfo.rank, ',') + ".";
					// For example, "Ann#tag|Paris" splits into ["Ann", "tag|Paris"]. The display
					// name is "Ann", and the city comes from the part after the first '|' in the
					// second piece, here "Paris".
					string[] name = rankingInfo.name.Split (new char[]{ '#' });
					if (Game.instance.IsAsianLanguage (name [0])) {
						nameTxt.text = string.Empty;
						asianNameFallbackTxt.font = Game.instance.asianFont;
						asianNameFallbackTxt.gameObject.SetActive (true);
						asianNameFallbackTxt.text = name [0];
					} else {
						nameTxt.text = name [0];
						asianNameFallbackTxt.gameObject.SetActive (false);
					}
					// The match key is everything before the first '|', lowercased, so it keeps
					// the '#' part: "Ann#tag|Paris" becomes "ann#tag".
					string rankingName = rankingInfo.name.Split (new char[]{ '|' })[0].ToLower();
					if (name.Length > 1) {
						name = name [1].Split (new char[]{ '|' });
						if (name.Length > 1) {
							cityNameLayout.gameObject.SetActive (true);
							if (Game.instance.IsAsianLanguage (name [1])) {
								cityTxt.text = string.Empty;
								asianCityFallbackTxt.gameObject.SetActive (true);
								asianCityFallbackTxt.font = Game.instance.asianFont;
								asianCityFallbackTxt.text = name [1];
							} else {
								cityTxt.text = name [1];
								asianCityFallbackTxt.gameObject.SetActive (false);					
							}
						} else {
							cityNameLayout.gameObject.SetActive (false);
						}
					} else {
						cityNameLayout.gameObject.SetActive (false);
					}
					// The checks run in order: the user's own city name, then the player name,
					// then city membership. The first match decides the highlight, and anything
					// else gets the "other" style.
					if (!string.IsNullOrEmpty(Game.instance.user.City.name) && rankingName == Game.instance.user.City.name.value.ToLower()) {
						nameTxt.fontSharedMaterial = selfNameMaterial;
						asianNameFallbackTxt.color = selfNameColor;
	
					} else if (!string.IsNullOrEmpty(Game.instance.user.PlayerName) && rankingName == Game.instance.user.PlayerName.value) {
						nameTxt.fontSharedMaterial = selfNameMaterial;
						asianNameFallbackTxt.color = selfNameColor;
					} else {
						var cityMemberFound = Game.instance.user.City.members.SingleOrDefault (x => x.playername == rankingName);
						if (cityMemberFound != null) {
							nameTxt.fontSharedMaterial = cityNameMaterial;
							asianNameFallbackTxt.color = cityNameColor;
						} else {
							nameTxt.fontSharedMaterial = otherNameMaterial;
							asianNameFallbackTxt.color = otherNameColor;
						}
					}
					// The mayor icon shows only if the user has a city and its mayor's name equals
					// the row's match key.
					mayorImage.gameObject.SetActive (!string.IsNullOrEmpty (Game.instance.user.City.name) && Game.instance.user.City.mayorPlayerName == rankingName);
					scoreTxt.text = Utils.abreviateNumber (rankingInfo.score);
					// The currency icon appears only for Players and CityInvestment rankings.
					currencyIcon.gameObject.SetActive (rankingInfo.type == RankingsControl.Ranking.Players || rankingInfo.type == RankingsControl.Ranking.CityInvestment);
				}
			}
		}

		public class RankingInfo : ListViewStreamer.Item
		{
			public long rank;
			public string name;
			public long score;
			public RankingsControl.Ranking type;
		}
	}
}
