using System.Collections.Generic;
using TMPro;

namespace Bellanor
{
	/// <summary>
	/// Fusion window of a fusion slot: the player picks items from the inventory (ViewInventory in fusion mode) and fuses them:
	/// StartFusion {slot: slot index, items: [{u: item uid, q: quality}]}. The window closes when the fusion starts or on exit.
	/// </summary>
	public class FusionControl : Control
	{
		public ButtonController addButton;
		public ButtonController fuseButton;
		public ButtonController exitButton;
		public TextMeshProUGUI itemsText;

		public Slot slot { get; set; }

		readonly List<InventoryItemProxy> _items = new List<InventoryItemProxy>();

		protected override void Initialize()
		{
			base.Initialize();
			addButton.onClick.AddListener(OnAdd);
			fuseButton.onClick.AddListener(OnFuse);
			exitButton.onClick.AddListener(OnExit);
			UpdateUI();
		}

		protected override void Shutdown()
		{
			addButton.onClick.RemoveListener(OnAdd);
			fuseButton.onClick.RemoveListener(OnFuse);
			exitButton.onClick.RemoveListener(OnExit);

			ViewFusion view = Game.instance.views.GetView<ViewFusion>();
			if (view != null)
			{
				view.ViewClose();
			}
			base.Shutdown();
		}

		void OnAdd()
		{
			ViewInventory inventory = Game.instance.views.ViewCreate<ViewInventory>();
			inventory.isFusion = true;
			inventory.onInventoryItemProxySelected = OnItemSelected;
			inventory.ViewShow();
		}

		void OnItemSelected(InventoryItemProxy iip)
		{
			if (iip != null && iip.Quantity > 0)
			{
				_items.Add(iip);
				UpdateUI();
			}
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}

		void OnFuse()
		{
			if (slot == null || _items.Count == 0)
			{
				return;
			}

			List<object> items = new List<object>();
			foreach (InventoryItemProxy iip in _items)
			{
				Dictionary<string, object> item = new Dictionary<string, object>();
				item.Add("u", iip.Uid);
				item.Add("q", iip.Quality);
				items.Add(item);
			}

			Game.instance.ServerSend("command", "StartFusion", "slot", slot.Index, "items", items);
			_items.Clear();
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}

		void OnExit()
		{
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}

		void UpdateUI()
		{
			fuseButton.interactable = _items.Count > 0;
			if (itemsText != null)
			{
				List<string> names = new List<string>();
				foreach (InventoryItemProxy iip in _items)
				{
					names.Add(iip.ItemData.name);
				}
				itemsText.text = string.Join(", ", names.ToArray());
			}
		}
	}
}
