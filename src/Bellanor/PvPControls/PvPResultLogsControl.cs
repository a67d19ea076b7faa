/*
 * Fills the post-battle result list from log data, numbers each side's victories and alternates
 * row shading. Its exit button closes the popup, and its replay button also fires onReplay.
 */
using UnityEngine;

namespace Bellanor
{
	public class PvPResultLogsControl : Control
	{
		public RectTransform content;
		public ListView listView;
		public ButtonController exitButton;
		public ButtonController replayButton;
		public TMPro.TextMeshProUGUI topText;

		public System.Action onReplay { get; set; }
		int _userVictoryCounter = 0;
		int _targetVictoryCounter = 0;
		bool _isOdd = true;

		protected override void Start ()
		{
			base.Start ();
			topText.text = Game.instance.text.GetText ("pvp_battle_log");
			replayButton.text = Game.instance.text.GetText ("view_replay");
			replayButton.onClick.AddListener (OnReplay);
			exitButton.onClick.AddListener (OnExit);
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			replayButton.onClick.RemoveListener (OnReplay);
			exitButton.onClick.RemoveListener (OnExit);
		}

		/// <summary>
		/// For example, an ally win, then an enemy win, then an ally win give rows numbered 1, 1
		/// and 2. Rows without a victoryTarget get 0, and the counters stay unchanged.
		/// </summary>
		public void AddLog (PvPLogControl.PvPLogData logData)
		{
			bool hasVictory = false;
			bool userVictory = false;
			if (logData.victoryTarget != null) {
				hasVictory = true;
				if ((int)logData.victoryTarget.heroType == (int)HeroType.Ally) {
					_userVictoryCounter += 1;
					userVictory = true;
				} else
					_targetVictoryCounter += 1;
			}

			PvPResultLogControl.PvPResultLogData temp = new PvPResultLogControl.PvPResultLogData 
				(logData, _isOdd, hasVictory ? userVictory ? _userVictoryCounter : _targetVictoryCounter : 0, userVictory);

			listView.AddItem (temp);
			_isOdd = !_isOdd;
		}

		void OnExit ()
		{
			WindowManager.instance.RemovePopupWindow ();
		}

		void OnReplay ()
		{
			// Closes the popup before notifying listeners, so the replay starts with the window
			// already removed.
			OnExit ();
			Utils.Fire (onReplay);
		}
	}
}
