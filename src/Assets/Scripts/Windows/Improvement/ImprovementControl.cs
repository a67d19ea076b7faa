/*
 * Builds the improvement window by cloning a short cards list shell and placing the improvement
 * cards control inside that shell's cards panel. Both exit buttons close ViewImprovement, and card
 * selections are passed on through onImprovementCardSelected. OnDestroy closes the view if it is
 * still found and detaches every handler added in Start.
 */
using UnityEngine;
using System;

namespace Bellanor {
public class ImprovementControl : Control {

	#region Prefabs
	public CardsListShortControl cardsListPrefab;
	public ImprovementCardsControl improvementCardsPrefab;
	#endregion //Prefabs

	#region UI
	CardsListShortControl cardsList { get; set; }
	ImprovementCardsControl improvementCards { get; set; }
	#endregion //UI

	#region Public variables
	public Action<ImprovementData> onImprovementCardSelected;
	#endregion //Public variables

	#region Control lifecycle
	protected override void Start() {
		base.Start();
		cardsList = Clone(cardsListPrefab, false);
		cardsList.SetParent(this);
		cardsList.backgroundExitButton.onClick.AddListener(OnClose);
		cardsList.exitButton.onClick.AddListener(OnClose);

		improvementCards = Clone(improvementCardsPrefab, false);
		improvementCards.onImprovementCardSelected += onImprovementCardControl;
		// Parented to the shell's cards panel, not to this control, so the cards sit inside the
		// list frame.
		improvementCards.SetParent(cardsList.cardsPanel);		
	}

	protected override void OnDestroy() {
		base.OnDestroy();
		// The view is closed here too, so destroying this control also closes the improvement
		// view.
		View improvementCardsView = Game.instance.views.GetView<ViewImprovement>();
		if (improvementCardsView != null) {
			improvementCardsView.ViewClose();
		}
		cardsList.backgroundExitButton.onClick.RemoveListener(OnClose);
		cardsList.exitButton.onClick.RemoveListener(OnClose);
		improvementCards.onImprovementCardSelected -= onImprovementCardControl;
	}
	#endregion //Control lifecycle

	#region Private methods
	void OnClose() {
		Game.instance.views.GetView<ViewImprovement>().ViewClose();
	}

	private void onImprovementCardControl(ImprovementData improvementData)
	{
		if(onImprovementCardSelected != null)
		{
			Utils.Fire(onImprovementCardSelected, improvementData);
		}
	}
	#endregion //Private methods
}
}
