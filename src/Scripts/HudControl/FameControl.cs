/*
 * Shows the user's fame level, an icon chosen by PvP season rank, and XP progress toward the next
 * level. It refreshes on XP or level change.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class FameControl : Control
	{
		public Slider fameProgress;
		public TextMeshProUGUI fameLevel;
		public ImageLoader levelIcon;


		#region Control Lifecycle
		protected override void Start()
		{
			base.Start();

			Game.instance.user.Xp.onChange += OnUserUpdate;
			Game.instance.user.Level.onChange += OnLevelUpdate;

			UpdateUI();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			Game.instance.user.Xp.onChange -= OnUserUpdate;
			Game.instance.user.Level.onChange -= OnLevelUpdate;
		}
		#endregion

		#region Game Events
		private void OnUserUpdate(object sender, CallbackArg e)
		{
			UpdateUI();
		}

		private void OnLevelUpdate(object sender, CallbackArg e)
		{
			UpdateUI();
		}
		#endregion

		#region Private Functions
		private void UpdateUI()
		{
			long level = (long)Game.instance.user.Level;
			long pvpLevel = Game.instance.user.AchievementStats.pvpSeasonRank.value;
			levelIcon.LoadAsync(Game.instance.data.GetLevelIconName(pvpLevel));
			// The level number uses the epic material only when the PvP rank is above
			// pvpNoIconRanking and at most pvpEpicRanking; otherwise it uses the normal material.
			fameLevel.text = string.Format("{0}{1}", (pvpLevel > Game.instance.data.Constants.pvpNoIconRanking && pvpLevel <= Game.instance.data.Constants.pvpEpicRanking) ? StylesUtils.MATERIAL_LEVEL_EPIC : StylesUtils.MATERIAL_LEVEL_NORMAL, level);

			// At the maximum fame level there is no next level to measure against, so the progress
			// bar is hidden.
			if (level == Game.instance.data.Constants.maximumFameLevel)
			{
				fameProgress.gameObject.SetActive(false);
			}
			else
			{
				FameLevelData info = Game.instance.data.GetFameLevel(level + 1);
				fameProgress.minValue = 0;
				// The bar runs from 0 to the next level's xp value, with the user's raw Xp as the
				// current value.
				fameProgress.maxValue = info.xp;
				fameProgress.value = Game.instance.user.Xp.value;
			}
		}
		#endregion


	}
}
