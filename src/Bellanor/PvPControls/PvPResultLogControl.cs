/*
 * Shows one row of the post-battle result list. It passes the wrapped PvPLogData to a nested
 * PvPLogControl and adds a row background, a victory counter and a stance icon.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class PvPResultLogControl : SelectableObjectControl
	{
		public PvPLogControl logControl;
		public RectTransform background;
		public Image victoryImage;
		public ImageLoader typeImage;
		public ImageLoader skillImage;
		public TMPro.TextMeshProUGUI victoryAmount;
		public Image victoryBackground;

		public PvPLogControl.PvPLogData logData { get { return (data as PvPResultLogData).data; } }
		public bool isOdd { get { return (data as PvPResultLogData).isOdd; } }
		/// <summary>
		/// This is the running victory count for the winning side at this row, or 0 when the row
		/// records no victory.
		/// </summary>
		public int victory { get { return (data as PvPResultLogData).victory; } }
		public bool isUser { get { return (data as PvPResultLogData).isUser; } }

		public class PvPResultLogData
		{
			public PvPLogControl.PvPLogData data;
			public bool isOdd;
			public int victory;
			public bool isUser;

			public PvPResultLogData (PvPLogControl.PvPLogData data, bool isOdd, int victory, bool isUser)
			{
				this.data = data;
				this.isOdd = isOdd;
				this.victory = victory;
				this.isUser = isUser;
			}
		}

		/// <summary>
		/// Only rows flagged isOdd show the background, which gives alternating row shading.
		/// </summary>
		protected override void OnUpdateUI ()
		{
			background.gameObject.SetActive (isOdd);
			logControl.data = logData;
			if (victory > 0) {
				victoryImage.gameObject.SetActive (true);
				// The count is tinted with the ally material when the user won and with the enemy
				// material otherwise.
				victoryAmount.text = (isUser ? StylesUtils.MATERIAL_PVP_ALLY : StylesUtils.MATERIAL_PVP_ENEMY) + victory.ToString ();
			} else {
				victoryImage.gameObject.SetActive (false);
				victoryAmount.text = string.Empty;
			}
			switch (logData.stance) {
			case PvPHeroView.FightStance.Buff:
				skillImage.gameObject.SetActive (false);
				typeImage.gameObject.SetActive (true);
				victoryBackground.gameObject.SetActive (false);
				typeImage.LoadAsync("arrow_boost_buff.$ns");
				break;
			case PvPHeroView.FightStance.Debuff:
				skillImage.gameObject.SetActive (false);
				typeImage.gameObject.SetActive (true);
				victoryBackground.gameObject.SetActive (false);
				typeImage.LoadAsync("arrow_boost_debuff.$ns");
				break;
			case PvPHeroView.FightStance.Break:
				skillImage.gameObject.SetActive (false);
				typeImage.gameObject.SetActive (true);
				victoryBackground.gameObject.SetActive (false);
				typeImage.LoadAsync("icon_equipment_broken.$ns");
				break;
			// The type icon is hidden here, and skillImage is shown without any image being loaded
			// in this method.
			case PvPHeroView.FightStance.Skill:
				skillImage.gameObject.SetActive (true);
				typeImage.gameObject.SetActive (false);
				victoryBackground.gameObject.SetActive (false);
				break;
			// Only Die rows show the victory background and the trophy icon.
			case PvPHeroView.FightStance.Die:
				skillImage.gameObject.SetActive (false);
				typeImage.gameObject.SetActive (true);
				victoryBackground.gameObject.SetActive (true);
				typeImage.LoadAsync("icon_trophy");
				break;
			}
		}
	}
}
