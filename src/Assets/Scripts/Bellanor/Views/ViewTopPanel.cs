using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Layout view of the top bar: the player hud (gold, gems, energy, inventory, settings).
	/// </summary>
	public class ViewTopPanel : View
	{
		public PlayerHudControl playerHudPrefab;
		public RectTransform topPanel;

		PlayerHudControl _control;

		protected override void OnViewInit()
		{
			_control = Control.Clone<PlayerHudControl>(playerHudPrefab, false);
			_control.SetParent(topPanel != null ? topPanel : (Transform)transform);
		}

		protected override void OnViewShutdown()
		{
			Control.Destroy(_control);
			_control = null;
		}
	}
}
