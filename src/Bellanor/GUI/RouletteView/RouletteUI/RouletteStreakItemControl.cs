/*
 * Draws a compact streak entry with icons only and an optional requirement count. Assigning streak
 * redraws it immediately. The type-to-icon mapping matches the detailed streak view, minus any
 * bonus text or value.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Opencoding.Console;

namespace Bellanor
{
	public class RouletteStreakItemControl : Control 
	{
		public ImageLoader streakReward;
		public ImageLoader streakCenteredReward;
		public ImageLoader streakBonusType;
		public TextMeshProUGUI streakRequirement;

		/// <summary>
		/// The value must not be null, because UpdateUI reads its fields without checking.
		/// </summary>
		public RouletteStreakData streak {
			get{return _streak;}
			set{
				_streak = value;
				UpdateUI();
			}
		}
		private RouletteStreakData _streak;

		protected override void OnDestroy ()
		{
			base.OnDestroy();
		}

		private void UpdateUI()
		{
			// Hidden on every redraw; only SiQuantity shows it again.
			streakCenteredReward.gameObject.SetActive(false);

			// The requirement label is optional on this prefab. When present, it shows the
			// formatted streak count wrapped in parentheses.
			if(streakRequirement != null) {
				streakRequirement.text = string.Format("({0})", Utils.FormatNumber(streak.streak, ','));
			}

			// Resets the tint on each ImageLoader and on its Image component to white. Nothing
			// else in this method sets a color, so a tint left from earlier would otherwise
			// persist.
			streakReward.SetColor(Color.white);
			streakReward.GetComponent<Image>().color = Color.white;
			streakCenteredReward.SetColor(Color.white);
			streakCenteredReward.GetComponent<Image>().color = Color.white;

			switch(streak.streakType)
			{
				case RouletteStreakData.StreakType.GemsAdd:
					streakReward.LoadAsync("icon_gem");
					streakBonusType.LoadAsync("icon_arrow_up");

					break;

				case RouletteStreakData.StreakType.GoldMultiplier:
					streakReward.LoadAsync("icon_coin");
					streakBonusType.LoadAsync("icon_arrow_up");
			
					break;

				case RouletteStreakData.StreakType.ItemQuality:

					streakReward.LoadAsync("level_items");
					streakBonusType.LoadAsync("icon_star");

					break;

				case RouletteStreakData.StreakType.ItemQuantity:
					streakReward.LoadAsync("level_items");
					streakBonusType.LoadAsync("icon_hashtag");

					break;

				case RouletteStreakData.StreakType.SiQuantity:

					streakReward.LoadAsync("level_items_empty");
					streakBonusType.LoadAsync("icon_hashtag");
					streakCenteredReward.LoadAsync("itemtype_si");
					streakCenteredReward.gameObject.SetActive(true);

					break;

				case RouletteStreakData.StreakType.SpinQuantity:
					streakReward.LoadAsync("icon_free_spin");
					streakBonusType.LoadAsync("icon_hashtag");

					break;

				case RouletteStreakData.StreakType.BlueprintFragmentQuantity:
					streakReward.LoadAsync("fragment.$ns");
					streakBonusType.LoadAsync("icon_hashtag");

					break;

				case RouletteStreakData.StreakType.KeyQuantity:
					streakReward.LoadAsync("icon_key_chest_wood");
					streakBonusType.LoadAsync("icon_hashtag");

					break;
			}
		}
	}
}
