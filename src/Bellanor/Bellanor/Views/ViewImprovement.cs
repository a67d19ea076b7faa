/*
 * Shows the improvement cards full screen and, when one of the city's next improvements is picked,
 * closes this view and hands the pick to the city layout view.
 */
namespace Bellanor {
	public class ViewImprovement : View {
		public ImprovementControl improvementPrefab;
		private ImprovementControl improvementControl;

		protected override void OnViewInit() {
			improvementControl = Control.Clone<ImprovementControl>(improvementPrefab);
			improvementControl.onImprovementCardSelected += OnImprovementCardSelected;
			WindowManager.instance.SetFullScreenWindow(improvementControl);
		}

		protected override void OnViewShutdown() {
			improvementControl.onImprovementCardSelected -= OnImprovementCardSelected;
			// Removes whichever full-screen window is current.
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}

		protected override void OnViewShow() {
		}

		protected override void OnViewHide() {
		}

		private void OnImprovementCardSelected(ImprovementData improvementData) {
			// Cards whose uid is not in nextImprovementsUid are ignored. For a listed one, this
			// view closes before ViewCity handles it.
			if (Game.instance.user.City.nextImprovementsUid.Contains(improvementData.uid)) {
				ViewClose();
				Game.instance.views.GetLayoutView<ViewCity>().OnImprovementControlClick(improvementData);
			}
		}
	}
}
