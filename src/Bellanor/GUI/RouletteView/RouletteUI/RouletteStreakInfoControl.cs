/*
 * Shows the details of one roulette streak bonus. Assigning streak stores the data and redraws at
 * once. For each streak type it picks a main icon, an icon for the kind of bonus, a localized name
 * key and a formatted value. A null assignment leaves whatever was shown before.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor 
{
	public class RouletteStreakInfoControl : Control
	{
		public ImageLoader streakType;
		public ImageLoader streakTypeCenter;
		public ImageLoader streakBonusType;

		public TextMeshProUGUI streakBonusName;
		public TextMeshProUGUI streakBonus;
		public Material[] itemMatQuality;
		
		public RouletteStreakData streak {
			get{return _streak;}
			set{
				_streak = value;
				UpdateUI();
			}
		}

		private RouletteStreakData _streak;
		/// <summary>
		/// Adds up across assignments and is never reset. Assigning two GemsAdd streaks with add 50
		/// each displays "+100".
		/// </summary>
		private long _bonusAmount;

		private void UpdateUI()
		{
			if(streak != null){

				// Hidden first so that only the SiQuantity branch, which turns it back on, shows
				// the centered icon.
				streakTypeCenter.gameObject.SetActive(false);

				switch(streak.streakType)
				{
					case RouletteStreakData.StreakType.GemsAdd:

						streakType.LoadAsync("icon_gem");
						streakBonusType.LoadAsync("icon_arrow_up");
						_bonusAmount += streak.add;
						streakBonus.text = string.Format("+{0}", Utils.FormatNumber(_bonusAmount, ','));

						streakBonusName.text = Game.instance.text.GetText("streak_gem_bonus");

						break;

					case RouletteStreakData.StreakType.GoldMultiplier:

						streakType.LoadAsync("icon_coin");
						streakBonusType.LoadAsync("icon_arrow_up");
						// mult is a factor: 1.25 gives (1.25 - 1) * 100 = 25, shown as "+25%".
						streakBonus.text = string.Format("+{0}%", Utils.FormatNumber(Utils.RealRound((streak.mult - 1f) * 100f), ','));

						streakBonusName.text = Game.instance.text.GetText("streak_gold_bonus");

						break;

					case RouletteStreakData.StreakType.ItemQuality:

						streakType.LoadAsync("level_items");
						streakBonusType.LoadAsync("icon_star");
						// streak.max picks both the text key and the material, so it must be a
						// valid index into itemMatQuality. For example, max 3 reads
						// "item_quality_3" and itemMatQuality[3].
						streakBonus.text = Game.instance.text.GetText("item_quality_" + streak.max);
						streakBonus.fontSharedMaterial = itemMatQuality[streak.max];

						streakBonusName.text = Game.instance.text.GetText("streak_quality_max");

						break;

					case RouletteStreakData.StreakType.ItemQuantity:
						
						streakType.LoadAsync("level_items");
						streakBonusType.LoadAsync("icon_hashtag");

						// Shows the range as "min - max", for example "2 - 5".
						streakBonus.text = string.Format("{0} - {1}", streak.min, streak.max);

						streakBonusName.text = Game.instance.text.GetText("streak_items");

						break;

					case RouletteStreakData.StreakType.SiQuantity:

						streakType.LoadAsync("level_items_empty");
						streakTypeCenter.LoadAsync("itemtype_si");
						streakTypeCenter.gameObject.SetActive(true);

						streakBonusType.LoadAsync("icon_hashtag");
						streakBonus.text = string.Format("{0} - {1}", streak.min, streak.max);

						streakBonusName.text = Game.instance.text.GetText("streak_special_items");

						break;

					case RouletteStreakData.StreakType.SpinQuantity:
						streakType.LoadAsync("icon_free_spin");
						streakBonusType.LoadAsync("icon_hashtag");
						streakBonus.text = string.Format("{0}", Utils.FormatNumber(streak.max, ','));
						
						streakBonusName.text = Game.instance.text.GetText("streak_spin");
						
						break;

					case RouletteStreakData.StreakType.BlueprintFragmentQuantity:
						streakType.LoadAsync("fragment.$ns");
						streakBonusType.LoadAsync("icon_hashtag");
						streakBonus.text = string.Format("{0}", Utils.FormatNumber(streak.max, ','));
						
						streakBonusName.text = Game.instance.text.GetText("streak_fragments");
						
						break;

					case RouletteStreakData.StreakType.KeyQuantity:
						streakType.LoadAsync("icon_key_chest_wood");
						streakBonusType.LoadAsync("icon_hashtag");
						streakBonus.text = string.Format("{0}", Utils.FormatNumber(streak.max, ','));
						
						streakBonusName.text = Game.instance.text.GetText("streak_keys");
						
						// There is no default branch, so a type not listed here keeps the icons
						// and texts from the previous streak.
						break;
				}
			}
		}

		private void UpdateValues()
		{
		}
	}
}
