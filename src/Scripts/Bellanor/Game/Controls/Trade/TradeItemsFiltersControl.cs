/*
 * Builds one column of filter rows, for levels or for qualities, from the shared static filter
 * data arrays. It keeps the first row, "show all", exclusive with the specific rows. Each toggle
 * is answered with onTradeFilter so listeners can filter the list again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Bellanor
{
	public class TradeItemsFiltersControl : Control
	{
		public TextMeshProUGUI title;
		public TextMeshProUGUI filterText;
		public RectTransform content;

		public TradeItemsFilterControl filterPrefab;

		private List<TradeItemsFilterControl> filters;

		public TradeItemsFilterControl.FilterType filterType {
			get; set;
		}

		public System.Action onTradeFilter;

		public static bool showAllQuality;
		public static bool showAllLevels;

		protected override void Start ()
		{

			base.Start();

			filterText.text = Game.instance.text.GetText("filter");
			title.text = filterType == TradeItemsFilterControl.FilterType.Level ? Game.instance.text.GetText("improvement_new_levels") : Game.instance.text.GetText("trade_quality_title");

			filters = new List<TradeItemsFilterControl>();

			// Rows are created in array order, so filters[0] is the row whose data index the
			// handler treats as 0, the "show all" entry.
			TradeFilterData[] levelsRanges = filterType == TradeItemsFilterControl.FilterType.Level ? InventoryFiltersControl.levelFilterDatas : InventoryFiltersControl.qualityFilterDatas;

			foreach (var data in levelsRanges) {
				TradeItemsFilterControl f = Clone(filterPrefab, false);
				f.SetParent(content);
				filters.Add(f);
				f.onToggle += OnFilterWasToggled;
				f.data = data;
			}

		}

		protected override void OnDestroy() {
			base.OnDestroy();

			foreach(var f in filters){
				f.onToggle -= OnFilterWasToggled;
			}

		}

		/// <summary>
		/// Turning on "show all" turns off every specific row, and turning on a specific row turns
		/// off "show all". Turning a row off rechecks whether "show all" should come back. Because
		/// ToggleTo raises onToggle for any row it changes, one click can lead to nested calls and
		/// more than one onTradeFilter.
		/// </summary>
		private void OnFilterWasToggled(TradeFilterData data) {
			if (data.index == 0 && data.isSelected) {
				for (int i = 1; i < filters.Count; i++) {
					filters[i].ToggleTo(false);
				}
			} else if (data.index == 0) {
				UpdateSelectAll();
			} else if (data.isSelected) {
				filters[0].ToggleTo(false);
			} else {
				UpdateSelectAll();
			}

			Utils.Fire(onTradeFilter);

		}

		/// <summary>
		/// "Show all" is turned on exactly when no specific row is selected. Example: the user
		/// turns off the last selected range, none remain, and row 0 is toggled on, which raises
		/// this handler again for index 0. The same rule means "show all" can't be turned off while
		/// nothing else is on.
		/// </summary>
		private void UpdateSelectAll() {
			bool selectAllLevels = true;
			for (int i = 1; i < filters.Count; i++) {
				if (filters[i].filterData.isSelected) {
					selectAllLevels = false;
					break;
				}
			}
			filters[0].ToggleTo(selectAllLevels);
		}
	}
}
