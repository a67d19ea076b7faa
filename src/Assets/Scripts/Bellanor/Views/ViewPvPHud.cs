/*
 * Builds the PvP hud control once at view init, parents it under hudPanel or else the view's own
 * transform, exposes it through hudControl, and destroys it at shutdown.
 */
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Layout view of the PvP hud: PvPHudControl in hudPanel.
	/// </summary>
	public class ViewPvPHud : View
	{
		public PvPHudControl pvpHudPrefab;
		public RectTransform hudPanel;

		PvPHudControl _control;

		public PvPHudControl hudControl
		{
			get { return _control; }
		}

		protected override void OnViewInit()
		{
			_control = Control.Clone<PvPHudControl>(pvpHudPrefab, false);
			_control.SetParent(hudPanel != null ? hudPanel : (Transform)transform);
		}

		protected override void OnViewShutdown()
		{
			Control.Destroy(_control);
			_control = null;
		}
	}
}
