/*
 * Each time the view is shown, it opens a new card-mode hero description as a full-screen window
 * for the current hero.
 */
using UnityEngine.Events;

namespace Bellanor {
    public class ViewHeroDescription : View {
        public Customer hero { get; set; }

        public HeroDescriptionControl descriptionPrefab;

        /// <summary>
        /// Called when [Show].
        /// </summary>
        protected override void OnViewShow() {
            base.OnViewShow();

            // A fresh clone is made on every show, so hero must be set before the view is shown.
            HeroDescriptionControl descriptionControl = Control.Clone<HeroDescriptionControl>(descriptionPrefab);
            descriptionControl.mode = HeroDescriptionControl.Mode.Card;
            descriptionControl.hero = hero;
            WindowManager.instance.SetFullScreenWindow(descriptionControl);
        }

        protected override void OnViewShutdown() {
            base.OnViewShutdown();
        }
    }

}
