/*
 * Builds one dot button per list item and keeps the selected dot in step with the list's focused
 * item. Clicking a dot switches to Normal mode and focuses its item. In Cycle mode, Update
 * advances the focus every cycleTime seconds and wraps back to the first item. Each focus change
 * resets the cycle timer and index, so cycling carries on from whichever item is shown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	public class ListViewDots : Control
	{
		#region Variables

		// View
		public ListView listView;

		public ButtonsToggleController dotsGroup;
		public Control dotPrefab;
		public RectTransform dotsContent;

		// Cycling
		public enum Mode
		{
			Normal, Cycle
		}
		public Mode mode = Mode.Normal;
		public float cycleTime = 0;
		public int focusIndex = 0;
		private float _cycleTimer = 0;
		public int _cycleIndex = 0;
		#endregion

		#region Control Overrides

		protected override void Start()
		{
			base.Start();

			List<ButtonToggleController> toggles = new List<ButtonToggleController>();
			for (int i = 0; i < listView.ItemCount; i++)
			{
				var dot = Clone<Control>(dotPrefab, false);
				dot.SetParent(dotsContent);
				var button = dot.GetComponent<ButtonToggleController>();
				if (button != null)
				{
					toggles.Add(button);
					// The for loop variable is shared by every closure, so each listener captures
					// its own copy and focuses its own dot's item.
					int index = i;
					button.onClick.AddListener(() =>
						{
							mode = Mode.Normal;
							listView.FocusOnItemIndex(index);
						});
				}
			}
			dotsGroup.toggles = toggles.ToArray();
			dotsGroup.Init();

			if (focusIndex >= 0 && focusIndex < listView.ItemCount)
			{
				dotsGroup.OnToggle(dotsGroup.toggles[focusIndex]);
			}

			listView.onFocusItem += OnFocusItem;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Unsubscribes so the list no longer calls back into this destroyed component.
			listView.onFocusItem -= OnFocusItem;
		}

		// Cycling

		void Update()
		{
			if (mode == Mode.Cycle && listView.ItemCount > 1)
			{
				_cycleTimer += Time.deltaTime;
				if (_cycleTimer > cycleTime)
				{
					_cycleTimer = 0;
					// With three items, index 2 wraps to 0.
					_cycleIndex = (_cycleIndex + 1 < listView.ItemCount ? _cycleIndex + 1 : 0);
					listView.FocusOnItemIndex(_cycleIndex);
					OnFocusItem(_cycleIndex);
				}
			}
		}

		private void OnFocusItem(int index)
		{
			// Clones without a ButtonToggleController add no toggle, so the toggle array can be
			// shorter than the item count.
			if (index >= 0 && index < dotsGroup.toggles.Length)
			{
				_cycleTimer = 0;
				_cycleIndex = index;
				dotsGroup.OnToggle(dotsGroup.toggles[index]);
			}
		}
		#endregion
	}
}
