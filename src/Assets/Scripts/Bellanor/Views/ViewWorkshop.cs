using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Layout view of the shop: its hud (ShopHudControl) in workshopPanel.
	/// </summary>
	public class ViewWorkshop : View
	{
		public ShopHudControl shopHudPrefab;
		public RectTransform workshopPanel;

		ShopHudControl _control;

		protected override void OnViewInit()
		{
			_control = Control.Clone<ShopHudControl>(shopHudPrefab, false);
			_control.SetParent(workshopPanel != null ? workshopPanel : (Transform)transform);
		}

		protected override void OnViewShutdown()
		{
			Control.Destroy(_control);
			_control = null;
		}
	}
}
