/*
 * Hosts the workers screen. Initialize clones three children: a cards-list frame, a banner
 * parented to that frame and a worker card list parented to its cards panel. Attach wires both
 * exit buttons to close the current full-screen window, forwards card selection through
 * onWorkerSelected and attaches the children. When a player HUD exists, it also increments
 * shortMenu and fills the cards. Shutdown closes any open ViewWorkers view, undoes each of those
 * steps and decrements the counter under the same HUD check. Attach needs Initialize to have
 * created the children first.
 */
using UnityEngine;

namespace Bellanor
{
	public class WorkerControl : Control
	{
		public CardsListShortControl cardsListPrefab;
		private CardsListShortControl cardsList;

		public WorkerBannerControl workerBannerPrefab;
		private WorkerBannerControl workerBannerControl;

		public WorkerCardsControl workerCardsPrefab;
		public WorkerCardsControl workerCards
		{
			get;
			set;
		}

		public System.Action<object> onWorkerSelected;

		public Material normalMat;
		public Material positiveMat;
		public Material negativeMat;

		public override void Attach()
		{
			base.Attach();

			cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
			cardsList.exitButton.onClick.AddListener(OnCloseClick);
			cardsList.Attach();
			workerCards.onWorkerCardSelected += OnWorkerSelected;
			workerCards.Attach();
			workerBannerControl.Attach();

			if (Game.instance.playerHud != null)
			{
				Game.instance.playerHud.shortMenu++;
				// Cards are only filled here when a HUD exists; otherwise they stay empty until an
				// employee change triggers a refresh.
				workerCards.RefreshItems();
			}
		}
	
		protected override void Initialize()
		{
			base.Initialize();

			// The null checks keep repeated Initialize calls from cloning the children again.
			if (cardsList == null)
			{
				cardsList = Clone<CardsListShortControl>(cardsListPrefab);
				cardsList.SetParent(this);
			}

			if (workerBannerControl == null)
			{
				workerBannerControl = Clone<WorkerBannerControl>(workerBannerPrefab);
				// The banner sits under the cards-list frame, not under this control.
				workerBannerControl.SetParent(cardsList);
			}

			if (workerCards == null)
			{
				workerCards = Clone<WorkerCardsControl>(workerCardsPrefab);
				workerCards.SetParent(cardsList.cardsPanel);
			}
		}

		protected override void Shutdown()
		{
			View view = Game.instance.views.GetView<ViewWorkers>();

			if(view != null)
			{
				view.ViewClose();
			}
			
			cardsList.exitButton.onClick.RemoveListener(OnCloseClick);
			cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
			cardsList.Detach();
			workerCards.onWorkerCardSelected -= OnWorkerSelected;
			workerCards.Detach();
			workerBannerControl.Detach();

			if (Game.instance.playerHud != null)
			{
				// Mirrors the increment in Attach, so the counter stays balanced as long as the
				// HUD's presence doesn't change between the two calls.
				Game.instance.playerHud.shortMenu--;
			}

			base.Shutdown();
		}
		
		private void OnWorkerSelected(object worker)
		{
			Utils.Fire(onWorkerSelected, worker);
		}
		
		private void OnCloseClick()
		{
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}
	}
}
