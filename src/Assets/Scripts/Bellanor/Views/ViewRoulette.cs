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
		// the wheel in the scene, with one slot per roulette item (the view's prefab held twelve)
		public RouletteObjControl rouletteWheel;

		RouletteControl _control;

		public RouletteControl GetRouletteControl()
		{
			return _control;
		}

		protected override void OnViewInit()
		{
			_control = Control.Clone<RouletteControl>(roulettePrefab, false);
			_control.SetParent(roulettePanel != null ? roulettePanel : (Transform)transform);
			if (rouletteWheel.itemContent.Length == 0)
			{
				int count = Game.instance.user.Roulette.Items.Count;
				rouletteWheel.itemContent = new RectTransform[count];
				for (int i = 0; i < count; i++)
				{
					GameObject slot = new GameObject("item" + i, typeof(RectTransform));
					slot.transform.SetParent(rouletteWheel.transform, false);
					rouletteWheel.itemContent[i] = (RectTransform)slot.transform;
				}
			}
			_control.rouletteObjControl = rouletteWheel;
		}

		protected override void OnViewShutdown()
		{
			Control.Destroy(_control);
			_control = null;
		}
	}
}
