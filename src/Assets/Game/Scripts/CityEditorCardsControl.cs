/*
 * Builds the editor's card list from all city customization data. It keeps entries whose family
 * the city has among its improvements and whose kind matches the editor's current filter, where
 * "all" lets every kind through. It keeps at most one card per family, clears the list's
 * selection, reports the count to the editor, sorts the cards by ascending cost and swaps them
 * into the list. Selections made in the list are passed on through onCardSelected.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

namespace Bellanor {
	public class CityEditorCardsControl : Control {
		public ListView listView;

		//  Events ==========
		public Action<object> onCardSelected;

		//  Properties ============
		public CityEditorControl editorControl { get; set; }

		/// <summary>
		/// editorControl has to be assigned before RefreshItems runs, because the filter is read
		/// through it.
		/// </summary>
		private string currentFilter {
			get {
				return editorControl.filters.currentFilter;
			}
		}

		protected override void Start() {
			base.Start();
			listView.onObjectSelected += OnSelectedObjectChange;
		}

		protected override void OnDestroy() {
			base.OnDestroy();
			listView.onObjectSelected -= OnSelectedObjectChange;
		}

		void OnSelectedObjectChange() {
			Utils.Fire(onCardSelected, listView.SelectedObject);
		}

		public void RefreshItems() {
			List<object> cardsDatas = new List<object>();
			Dictionary<string, bool> filters = new Dictionary<string, bool>();
			foreach (CityCustomizationData cityCustomizationData in Game.instance.data.cityCustomizationsData.Values) {
				if (Game.instance.user.City.improvements.ContainsFamily(cityCustomizationData.family)) {
					if (currentFilter != "all" && cityCustomizationData.kind != currentFilter) {
						continue;
					}

					// The family-keyed dictionary lets only the first qualifying entry of each
					// family through. An entry qualifies when it is not equipped, or when its
					// level equals the configured cityCustomizationLevels.
					if (!Game.instance.user.City.IsCustomizationEquiped(cityCustomizationData) && !filters.ContainsKey(cityCustomizationData.family) || (cityCustomizationData.level == Game.instance.data.Constants.cityCustomizationLevels && !filters.ContainsKey(cityCustomizationData.family))) {
						filters.Add(cityCustomizationData.family, true);
						cardsDatas.Add(cityCustomizationData);
					}
				}
			}

			listView.SelectedObject = null;
			editorControl.cardsInCategory = cardsDatas.Count;
			//  Sort 
			cardsDatas.Sort((x, y) => {
				CityCustomizationData dataA = x as CityCustomizationData;
				CityCustomizationData dataB = y as CityCustomizationData;
				return dataA.cost.CompareTo(dataB.cost);
			});

			listView.SwapData(cardsDatas, false);
		}
	}
}
