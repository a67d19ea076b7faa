/*
 * Hosts the achievement cards inside a cloned short cards-list frame. Start clones the frame,
 * routes both of its exit buttons to closing the achievements view, clones the card list into the
 * frame's cards panel and relays its card selection outward. OnDestroy closes the view if it is
 * still registered and removes the same listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace Bellanor {
	public class AchievementsControl : Control {
        public CardsListShortControl cardsListPrefab;
        private CardsListShortControl cardsList;

		public AchievementCardsControl achievementCardsPrefab;
		private AchievementCardsControl achievementCards;

		public Action<object> onAchievementCardSelected;

		protected override void Start() {
			base.Start();

			cardsList = Control.Clone(cardsListPrefab, false);
            cardsList.SetParent(this);
            cardsList.exitButton.onClick.AddListener(OnCloseClick);
            cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);

			achievementCards = Control.Clone(achievementCardsPrefab, false);
            // Parenting to cardsPanel, not to this control, places the cards inside the frame's
            // content area.
            achievementCards.SetParent(cardsList.cardsPanel);
			
			achievementCards.onAchievementCardSelected += OnAchievementCardSelected;
		}

		protected override void OnDestroy() {
			base.OnDestroy();

			// The lookup can return null here, so the view is closed only when it is still
			// present.
			var progressView = Game.instance.views.GetView<ViewAchievements>();
            if (progressView != null) {
                progressView.ViewClose();
            }

			cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
            cardsList.exitButton.onClick.RemoveListener(OnCloseClick);

			achievementCards.onAchievementCardSelected -= OnAchievementCardSelected;
		}

		void OnCloseClick() {
            Game.instance.views.GetView<ViewAchievements>().ViewClose();
        }

		/// <summary>
		/// Passes the selected card data on unchanged to whoever subscribed to this control.
		/// </summary>
		void OnAchievementCardSelected(object data) {
            if (onAchievementCardSelected != null) {
                Utils.Fire(onAchievementCardSelected, data);
            }
        }
	}
}
