using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Layout view of the tavern: its hud (TavernHudControl) in contentPanel.
	/// </summary>
	public class ViewTavernHud : View
	{
		public TavernHudControl tavernHudPrefab;
		public RectTransform contentPanel;

		TavernHudControl _control;

		protected override void OnViewInit()
		{
			_control = Control.Clone<TavernHudControl>(tavernHudPrefab, false);
			_control.SetParent(contentPanel != null ? contentPanel : (Transform)transform);
		}

		protected override void OnViewShutdown()
		{
			Control.Destroy(_control);
			_control = null;
		}
	}
}
