using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Layout view of the navigation bar (NavigationControl), with the notifications and the tutorial hud.
	/// </summary>
	public class ViewNavigation : View
	{
		public NavigationControl navigationPrefab;
		public RectTransform navigationPanel;

		NavigationControl _control;

		public NotificationsControl notificationsControl;
		public TutorialController tutorialController;
		public LiveOpsHudControl liveOpsHud;
		public DailyHudControl dailyHud;

		/// <summary>
		/// Kept between layouts (NavigationControl updates its buttons on each new layout), and with it the tutorial its
		/// tutorialController follows.
		/// </summary>
		public override bool poolView
		{
			get { return true; }
		}

		public NavigationControl GetNavigationControl()
		{
			return _control;
		}

		protected override void OnViewInit()
		{
			_control = Control.Clone<NavigationControl>(navigationPrefab, false);
			_control.SetParent(navigationPanel != null ? navigationPanel : (Transform)transform);
		}

		protected override void OnViewShutdown()
		{
			Control.Destroy(_control);
			_control = null;
		}
	}
}
