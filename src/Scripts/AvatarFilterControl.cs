/*
 * Binds one filter tab to a key taken from the second underscore-separated part of its GameObject
 * name.
 */
using UnityEngine.UI;

namespace Bellanor {

	public class AvatarFilterControl : Control {

		public ButtonToggleController selectionButton;
		public Image alertImage;

		#region Properties

		public string filter { get { return name.Split('_')[1]; } }

		#endregion

		#region Init/Destroy

		protected override void Awake()
		{
			base.Awake();

			// Stored on the toggle so AvatarFiltersControl.currentFilter can read the key of the
			// selected tab; for example, a GameObject named "Filter_hair" gives "hair".
			selectionButton.userData = filter;
		}

		#endregion
	}
}
