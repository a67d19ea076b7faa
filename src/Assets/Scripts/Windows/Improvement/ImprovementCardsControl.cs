/*
 * Fills a list view with improvement cards and reports which one is picked. Every next-improvement
 * uid gives a card, and a current improvement is added only when no card of its family is already
 * listed. The cards are sorted by the investment still missing. Start builds the list before
 * subscribing to selection changes, and OnDestroy unsubscribes.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using System.Linq;
using System.Collections.Generic;

namespace Bellanor {
public class ImprovementCardsControl : Control {

	#region UI
	public ListView listView;
	#endregion //UI

	#region Public variables
	public Action<ImprovementData> onImprovementCardSelected;
	#endregion //Public variables

	#region Control lifecycle
	protected override void Start() {
		base.Start();
		RefreshItems();
		listView.onObjectSelected += OnSelectedObjectChange;
	}

	protected override void OnDestroy() {
		base.OnDestroy();
		listView.onObjectSelected -= OnSelectedObjectChange;
	}

	public void RefreshItems() {
		listView.DeleteAll();
		List<ImprovementData> improvementsData = new List<ImprovementData>();
		//Add the next improvements
		foreach(string improvementUid in Game.instance.user.City.nextImprovementsUid) {
			improvementsData.Add(Game.instance.data.Improvements[improvementUid]);
		}
		//Add the improvements that the user has but they do not have a next level.
		foreach(string improvementUid in Game.instance.user.City.currentImprovementsUid) {
			ImprovementData currentImprovement = Game.instance.data.Improvements[improvementUid];
			//Only add it if the improvement didn't already exist
			if (improvementsData.SingleOrDefault(x => x.family == currentImprovement.family) == null) {
				improvementsData.Add(currentImprovement);
			}
		}

		// Ascending by amount minus investment: one needing 500 with 350 invested (150 left) comes
		// after one needing 100 with nothing invested (100 left).
		improvementsData.Sort((a, b) => {
			var dataA = a.amount - Game.instance.user.City.investments.GetInvestment(a.family);
			var dataB = b.amount - Game.instance.user.City.investments.GetInvestment(b.family);
			return dataA.CompareTo(dataB);
		});
		foreach (ImprovementData improvement in improvementsData) {
			listView.AddItem(improvement);
		}
	}
	#endregion //Control lifecycle

	#region Private methods
	void OnSelectedObjectChange() {
		if (onImprovementCardSelected != null) {
			// Passes null when the selected object is not an ImprovementData.
			Utils.Fire(onImprovementCardSelected, listView.SelectedObject as ImprovementData);
		}
	}
	#endregion //Private methods
}
}
