/*
 * Shows the city's fame star count in the HUD. The count is the city's stored stars plus stars
 * derived from the PvE tier reached, plus endless levels once every tier is cleared. It refreshes
 * whenever the city's PvE id, PvE item or fame stars change.
 */
using TMPro;

namespace Bellanor
{
	public class CityFameHudControl : Control
	{
		public TextMeshProUGUI fameStarts;

		private PveInfo _pveInfo;
		/// <summary>
		/// Built lazily and cached while the city has an unfinished PvE; OnCityPveUidChange resets
		/// it so the next read rebuilds it.
		/// </summary>
		private PveInfo pveInfo
		{
			get
			{
				if (_pveInfo == null && !string.IsNullOrEmpty(Game.instance.currentCity.pveUid) && !Game.instance.currentCity.pveEnded)
				{
					_pveInfo = new PveInfo(Game.instance.data.FindPve(Game.instance.currentCity.pveUid));
				}
				return _pveInfo;
			}
		}

		#region Control Unity

		protected override void Start()
		{
			base.Start();

			Game.instance.user.City.pveUid.onChange += OnCityPveUidChange;
			Game.instance.user.City.pveItem.onChange += OnCityChange;
			Game.instance.user.City.fameStars.onChange += OnCityChange;

			UpdateUI();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			Game.instance.user.City.pveUid.onChange -= OnCityPveUidChange;
			Game.instance.user.City.pveItem.onChange -= OnCityChange;
			Game.instance.user.City.fameStars.onChange -= OnCityChange;
		}

		#endregion

		#region Game Event

		private void OnCityPveUidChange(object sender, CallbackArg e)
		{
			_pveInfo = null;
			UpdateUI();
		}

		private void OnCityChange(object sender, CallbackArg e)
		{
			UpdateUI();
		}

		#endregion

		#region Private Functions

		private void UpdateUI()
		{
			long stars = (long)Game.instance.currentCity.fameStars;
			if (pveInfo != null)
			{
				// This is integer division: each five tiers past the first add a star, so tier 12
				// adds 11/5 = 2.
				stars += (pveInfo.currentTier - 1) / 5;
				bool completedAllTiers = pveInfo.currentTier > pveInfo.pveLevels.Count;
				if (completedAllTiers)
				{
					// Past the last tier, the endless level adds one star per level beyond the
					// first.
					stars += pveInfo.endlessLevel - 1;
				}
			}
			fameStarts.text = Utils.FormatNumber(stars);
		}

		#endregion
	}
}
