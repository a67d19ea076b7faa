using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Layout view of the PvP arena: the ground the heroes fight on, and the arena's own UI that the player hud can hide.
	/// </summary>
	public class ViewPvP : View
	{
		public PvPGround ground;
		public RectTransform uiPanel;
		public PvPCamera pvpCamera;

		void Awake()
		{
			// the ground moves the arena's camera (setup, search, battle) from its first state on
			ground.pvpCamera = pvpCamera;
		}

		public void ActivateUI(bool value)
		{
			if (uiPanel != null)
			{
				uiPanel.gameObject.SetActive(value);
			}
		}
	}
}
