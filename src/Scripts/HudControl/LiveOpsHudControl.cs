/*
 * Shows a HUD button for the active live-ops bonus and opens its popup when clicked. The first
 * bonus whose value is not -1 is cached and shown until its value returns to -1, then another is
 * searched for. Clicks only set a flag; a small state machine driven by the game scheduler sees
 * the flag in Idle, opens the popup in OpenPopup, and returns to Idle on the next update. Until
 * the user can see live ops, level changes are watched so the HUD refreshes when access unlocks.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Bellanor
{
	public class LiveOpsHudControl : Control
	{
		private class LiveOpsHudMachine : Machine
		{
			public LiveOpsHudControl context;

			public LiveOpsHudMachine(string name, LiveOpsHudControl hud) : base(name)
			{
				context = hud;
				// The machine starts in Idle as soon as it is built.
				TransitionTo<Idle>();
			}
		}
		private class LiveOpsHudState : State
		{
			protected LiveOpsHudControl context { get { return ((LiveOpsHudMachine)Machine).context; } }
		}
		private class Idle : LiveOpsHudState
		{
			protected override Result Update()
			{
				if (context._showMenu)
				{
					return Result.TransitionTo<OpenPopup>();
				}
				return Result.Continue;
			}
		}

		private class OpenPopup : LiveOpsHudState
		{
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				// The flag is cleared on entry so the popup opens once per click.
				context._showMenu = false;

				var popup = Control.Clone<LiveopsPopupControl>(WindowManager.instance.PopupsControls.liveOpsPopupPrefab);
				// The popup is filled from the cached bonus: its key as the cookie name and its
				// local begin and end times.
				popup.data = new LiveopsPopupControl.Info
				{
					cookieName = context._activeBonus.Key,
					begin = context._activeBonus.Value.localBeginAt,
					end = context._activeBonus.Value.localEndAt,
				};
				WindowManager.instance.SetPopupWindow(popup, false);
			}
			protected override State.Result Update()
			{
				// OpenPopup lasts one update: the popup opens on entry and the next update returns
				// to Idle.
				return State.Result.TransitionTo<Idle>();
			}
		}

		public RectTransform content;
		public ImageLoader eventType;
		public ButtonController button;

		private bool _active;
		private KeyValuePair<string, LiveOpsBonus> _activeBonus;

		private LiveOpsHudMachine _machine;

		private bool _showMenu;

		#region Control Lifecycle
		protected override void Start()
		{
			base.Start();
			button.onClick.AddListener(OnClick);
			UpdateUI();

			Game.instance.user.LiveOps.bonuses.callbackContext.onChanges += OnBonusChange;
			if (!Game.instance.user.CanSeeLiveOps)
			{
				// This subscription exists only while live ops are hidden; OnLevelChange removes
				// it once access is granted.
				Game.instance.user.Level.onChange += OnLevelChange;
			}
			_machine = new LiveOpsHudMachine(
				"LiveOpsHudMachine",
				this);

			// The machine is advanced from the scheduler at Fsm priority, not from a Unity Update.
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			button.onClick.RemoveListener(OnClick);
			Game.instance.user.LiveOps.bonuses.callbackContext.onChanges -= OnBonusChange;
			if (!Game.instance.user.CanSeeLiveOps)
			{
				Game.instance.user.Level.onChange -= OnLevelChange;
			}
			Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
		}

		private void UpdateFsm()
		{
			if (_machine.started)
			{
				_machine.Update();
			}
		}
		#endregion

		#region Game Events
		private void OnLevelChange(object sender, CallbackArg e)
		{
			// The listener unsubscribes itself the first time live ops become visible, so later
			// level changes do nothing here.
			if (Game.instance.user.CanSeeLiveOps)
			{
				Game.instance.user.Level.onChange -= OnLevelChange;
				UpdateUI();
			}
		}
		private void OnBonusChange(object sender, CallbackArgs e)
		{
			UpdateUI();
		}


		private void OnClick()
		{
			_showMenu = true;
		}
		#endregion

		#region Private Functions
		private void UpdateUI()
		{
			// A new search runs only when no bonus is cached; while one is cached, other bonuses
			// are not considered.
			if (_activeBonus.Value == null)
			{
				foreach (var bonus in Game.instance.user.LiveOps.bonuses.Enumerable)
				{
					if (bonus.Value.value != -1)
					{
						_activeBonus = bonus;
						break;
					}
				}
			}

			// A value of -1 marks a bonus as inactive.
			_active = _activeBonus.Value != null && _activeBonus.Value.value != -1;

			if (_active)
			{
				eventType.LoadAsync(string.Format("icon_liveops_{0}", _activeBonus.Key));
				button.buttonText.text = Game.instance.text.GetText(string.Format("{0}_title", _activeBonus.Key));
			}
			else if (_activeBonus.Value != null)
			{
				// An inactive cached bonus is reset to the default pair so the next UpdateUI
				// searches again.
				_activeBonus = new KeyValuePair<string, LiveOpsBonus>();
			}
			content.gameObject.SetActive(_active);
		}
		#endregion
	}
}
