using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Layout view of the roulette: RouletteControl in roulettePanel.
	/// </summary>
	public class ViewRoulette : View
	{
		public RouletteControl roulettePrefab;
		public RectTransform roulettePanel;

		RouletteControl _control;

		public RouletteControl GetRouletteControl()
		{
			return _control;
		}

		protected override void OnViewInit()
		{
			_control = Control.Clone<RouletteControl>(roulettePrefab, false);
			_control.SetParent(roulettePanel != null ? roulettePanel : (Transform)transform);
		}

		protected override void OnViewShutdown()
		{
			Control.Destroy(_control);
			_control = null;
		}
	}
}
