/*
 * Shows inventory fill as a slider ratio and a "used/capacity" text, and opens the inventory view
 * on click. Updates from inventory count or modifier changes are tweened in. Updates are skipped
 * while isLocked is set; clearing the lock applies the latest values at once.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class InventoryHudControl : Control
	{
		public Button inventoryButton;
		public Slider inventoryBar;
		public TextMeshProUGUI inventoryText;

		private SliderTweener _inventorySliderTweener;
		private TextTweener _inventoryTextTweener;

		private bool _isLocked;
		/// <summary>
		/// While locked, change events are ignored; setting it to false runs UpdateUI so the
		/// display catches up with anything skipped.
		/// </summary>
		public bool isLocked
		{
			get
			{
				return _isLocked;
			}
			set
			{
				_isLocked = value;
				if (!_isLocked)
				{
					UpdateUI();
				}
			}
		}

		#region Control Lifecycle
		protected override void Start()
		{
			base.Start();
			Game.instance.user.InventoryCount.onChange += OnInventoryChange;
			Game.instance.user.Modifier.onChange += OnModifierChange;

			inventoryBar.minValue = 0;
			inventoryBar.maxValue = 1;

			long inventorySlots = (long)Game.instance.user.InventoryCount;
			long inventoryCapacity = Game.instance.user.StorageCapacity;

			// The initial ratio is slots over capacity, so 40 of 80 starts the bar at 0.5.
			_inventorySliderTweener = new SliderTweener(inventoryBar, (double)inventorySlots / (double)inventoryCapacity);
			_inventoryTextTweener = new TextTweener(inventoryText, inventorySlots, "{0}" + "<#B6B6B4><size=-10>/" + inventoryCapacity);

			inventoryButton.onClick.AddListener(OnInventory);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			Game.instance.user.InventoryCount.onChange -= OnInventoryChange;
			Game.instance.user.Modifier.onChange -= OnModifierChange;

			inventoryButton.onClick.RemoveListener(OnInventory);
		}
		#endregion

		#region Game Events
		private void OnInventoryChange(object sender, CallbackArg e)
		{
			UpdateUI();
		}

		private void OnModifierChange(object sender, CallbackArg e)
		{
			UpdateUI();
		}
		#endregion

		#region Private Functions
		private void UpdateUI()
		{
			if (!isLocked)
			{
				long inventorySlots = (long)Game.instance.user.InventoryCount;
				long inventoryCapacity = Game.instance.user.StorageCapacity;

				_inventorySliderTweener.TweenTo((float)inventorySlots / (float)inventoryCapacity, 0.5);
				// The format is rebuilt because a modifier change can alter the capacity shown
				// after the slash.
				_inventoryTextTweener.format = "{0}" + "<#B6B6B4><size=-10>/" + inventoryCapacity;
				_inventoryTextTweener.TweenTo(inventorySlots, 0.5);
			}
		}

		private void OnInventory()
		{
			ViewTrade viewTrade = Game.instance.views.GetView<ViewTrade>();
			// The inventory opens only if it is not already open, and only while the trade view is
			// open or no UI layer is active.
			if (Game.instance.views.GetView<ViewInventory>() == null)
			{
				if (viewTrade != null || WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
				{
					ViewInventory viewInventory = Game.instance.views.ViewCreate<ViewInventory>();
					viewInventory.ViewShow();
					Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
				}
			}
		}
		#endregion
	}
}
