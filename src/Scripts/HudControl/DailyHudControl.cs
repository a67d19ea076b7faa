/*
 * Shows the daily goal HUD button. The button is visible only when the user can see daily goals,
 * and an alert mark shows while a daily goal id is set. Clicking it opens the daily streak popup
 * and hides the alert. Daily goal changes re-evaluate both visibility flags.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class DailyHudControl : Control
	{
		public RectTransform content;
		public ButtonController button;
		public TextMeshProUGUI dailyGoal;
		public Image alert;

		public DailyStreakPopupControl dailyStreakPrefab;
		private DailyStreakPopupControl _dailyStreakControl;

		#region Control Lyfecycle
		protected override void Start()
		{
			base.Start();

			button.onClick.AddListener(OnClick);
			Game.instance.user.dailyGoal.callbackContext.onChanges += OnDailyChanges;

			dailyGoal.text = Game.instance.text.GetText("daily_goal");
			// At start, the alert needs a non-empty uid; the change handler checks only for null.
			alert.gameObject.SetActive(!string.IsNullOrEmpty(Game.instance.user.dailyGoal.uid));
			content.gameObject.SetActive(Game.instance.user.CanSeeDaily);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			button.onClick.RemoveListener(OnClick);
			Game.instance.user.dailyGoal.callbackContext.onChanges -= OnDailyChanges;
		}
		#endregion

		#region Game Event
		private void OnDailyChanges(object sender, CallbackArgs e)
		{
			content.gameObject.SetActive(Game.instance.user.CanSeeDaily);
			// Any change to the daily goal re-shows the alert while a uid exists, even after a
			// click hid it.
			alert.gameObject.SetActive(Game.instance.user.dailyGoal.uid != null);
		}

		private void OnClick()
		{
			// The popup is cloned fresh on each click; the alert hides only if cloning returned a
			// control.
			_dailyStreakControl = Control.Clone<DailyStreakPopupControl>(dailyStreakPrefab);
			if (_dailyStreakControl != null)
			{
				alert.gameObject.SetActive(false);
				WindowManager.instance.SetPopupWindow(_dailyStreakControl, false);
			}
		}

		private void OnDailyStreak()
		{
			_dailyStreakControl = Control.Clone<DailyStreakPopupControl>(dailyStreakPrefab);
			if (_dailyStreakControl != null)
			{
				WindowManager.instance.SetPopupWindow(_dailyStreakControl, false);
			}
		}
		#endregion

	}
}
